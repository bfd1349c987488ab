/*
 * Checks DBClass call by call. Each test builds its own database from aaods.sql plus the rows it
 * needs, resets the session fields, makes one call and compares the result or the rows read back.
 * Rows are flattened to space-joined strings, so expected values such as "1 0" are a row's columns
 * in order. The session is static, so fresh resets it at the start of every test, and each test
 * then overwrites only what it needs.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace AssessmentEngine
{
    // Each test runs the client's calls on its own fresh database from db/aaods.sql.
    public class DBClassTests
    {
        // Module 1 asks for 4 questions but has 3 active ones; module 2 asks for 1 of 2.
        const string exam = @"
            insert into aexam_master values (1, 'Aptitude');
            insert into amodule_master values (1, 1, 'Arithmetic', 4), (2, 1, 'English', 1);
            insert into aquestion_master values (1, 1, 'q1', 'a', 1), (2, 1, 'q2', 'b', 1), (3, 1, 'q3', 'c', 1), (4, 1, 'q4', 'd', 0),
                (5, 2, 'q5', 'e', 1), (6, 2, 'q6', 'f', 1);
            insert into auser_master values (1, 'Asha', 'asha@student.example', '555', 'R1', 'asha', 'pw', 1);
            insert into AExam_Schedule values (1, 1, 1, dateadd(hh, 12, getdate()), 'PX', 1, 'N', 'Y');";

        /// <summary>
        /// xUnit builds a new instance for each test, so this object is never shared between tests.
        /// </summary>
        DBClass db = new DBClass();

        static void fresh(string rows)
        {
            // A GUID file name gives each test an empty database of its own.
            Environment.SetEnvironmentVariable("AAODS_CONNECTION", "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            SqlConnection con = new SqlConnection(new DBClass().getsqlConnectionString());
            con.Open();
            new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "aaods.sql")) + rows, con).ExecuteNonQuery();
            con.Close();
            // These defaults point at user 1, schedule 1, exam 1 and session "S1", the ids used by
            // the exam rows.
            SessionCls.um_id = "1";
            SessionCls.es_id = "1";
            SessionCls.exam_id = "1";
            SessionCls.exam_codes = "S1";
            SessionCls.ipaddress = "127.0.0.1";
        }

        static string[] query(string sql)
        {
            DataSet ds = new DataSet();
            new SqlDataAdapter(new SqlCommand(sql, new SqlConnection(new DBClass().getsqlConnectionString()))).Fill(ds, "t");
            return rows(ds.Tables[0]);
        }

        static string[] rows(DataTable table)
        {
            // Each row's values are joined with single spaces. A null value becomes an empty
            // string.
            return table.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)).ToArray();
        }

        [Fact]
        public void LoginFillsSessionFromLatestSchedule()
        {
            // Schedule 2 is inserted after schedule 1, and the test expects login to take es_id 2
            // and proctored "N" from it.
            fresh(exam + "insert into AExam_Schedule values (2, 1, 1, getdate(), 'PY', 1, null, 'N');");
            // Cleared so the asserted values can only have come from the login.
            SessionCls.um_id = SessionCls.es_id = null;
            Assert.True(db.validateStudentuser("asha", "pw"));
            Assert.Equal("1 Asha asha@student.example 555 R1 N 2", string.Join(" ", SessionCls.um_id, SessionCls.user_name,
                SessionCls.email_id, SessionCls.mb_no, SessionCls.reg_id, SessionCls.proctored, SessionCls.es_id));
        }

        [Fact]
        public void LoginRefusesWrongPasswordAndExpiredSchedule()
        {
            fresh(exam + @"insert into auser_master values (2, 'Ben', 'ben@student.example', '556', 'R2', 'ben', 'pw', 1);
                insert into AExam_Schedule values (2, 2, 1, dateadd(day, -2, getdate()), 'PX', 1, 'N', 'N');");
            // Expected to fail because "PW" differs from "pw" only in case.
            Assert.False(db.validateStudentuser("asha", "PW"));
            // Ben's only schedule ended two days ago.
            Assert.False(db.validateStudentuser("ben", "pw"));
        }

        [Fact]
        public void LoginAndStepsAreLogged()
        {
            fresh("");
            db.loginHistory("Failed", "asha");
            db.processlogHistory("Exam started", "asha");
            Assert.Equal(new[] { "asha Exam started" }, query("select * from aprocess_log"));
            // Splitting at most 3 ways keeps the time's inner space within the third part.
            string[] login = query("select * from login_history")[0].Split(' ', 3);
            Assert.Equal("asha Failed", login[0] + " " + login[1]);
            Assert.InRange(DateTime.Parse(login[2]), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void TodaysOpenExamsOnly()
        {
            fresh(exam + @"insert into aexam_master values (2, 'Later'), (3, 'Closed');
                insert into amodule_master values (3, 2, 'Logic', 1), (4, 3, 'Physics', 1);
                insert into AExam_Schedule values (2, 1, 2, dateadd(day, 3, getdate()), 'PX', 1, 'N', 'N'),
                    (3, 1, 3, dateadd(hh, 12, getdate()), 'PX', 0, 'N', 'N');");
            // Exam 2 starts in three days and exam 3 has status 0, so only exam 1 is listed, with
            // one row per module.
            Assert.Equal(new[] { "1 Aptitude 1 Arithmetic 4", "1 Aptitude 2 English 1" }, rows(db.getExamCourses().Tables[0]));
        }

        [Fact]
        public void ProctorCodeSetsSchedule()
        {
            fresh(exam);
            SessionCls.es_id = null;
            // A wrong code must leave es_id untouched, here still null.
            Assert.False(db.validateproctoercode("1", "PY"));
            Assert.Null(SessionCls.es_id);
            Assert.True(db.validateproctoercode("1", "PX"));
            Assert.Equal("1", SessionCls.es_id);
        }

        [Fact]
        public void PaperDrawsActiveQuestionsPerModule()
        {
            fresh(exam);
            // Sorted because the draw order is random.
            string[] paper = rows(db.getExamPaper().Tables[0]).Order().ToArray();
            // Module 1 asks for 4 but has only 3 active questions, so all three appear and
            // inactive q4 never does.
            Assert.Equal(new[] { "1 1 q1 a 1", "2 1 q2 b 1", "3 1 q3 c 1" }, paper.Take(3));
            Assert.Single(paper.Skip(3), q => q.StartsWith("5 2") || q.StartsWith("6 2"));
            // The draw is recorded as 4 rows (3 + 1) under user 1, schedule 1 and session S1.
            Assert.Equal(new[] { "1 1 S1 4" }, query("select um_id, es_id, session_id, count(*) from auser_exam_question group by um_id, es_id, session_id"));
        }

        [Fact]
        public void AnswerIsSavedWithAddress()
        {
            fresh(exam + "insert into auser_exam_question values (1, 1, 'S1', 2, 'b', null, null);");
            // The id is an Int64, the type SQLite returns for integer columns such as the paper's
            // qid.
            Assert.True(db.updateexamengine_master(new ArrayList { 2L, "b" }));
            Assert.Equal(new[] { "b 127.0.0.1" }, query("select u_answer, ip_address from auser_exam_question"));
        }

        [Fact]
        public void ApprovalStatus()
        {
            fresh(exam);
            Assert.Equal(new[] { "Y" }, rows(db.getApprovalStatus()));
        }

        [Fact]
        public void SubmitAndCloseSchedules()
        {
            fresh(exam + "insert into AExam_Schedule values (2, 1, 1, getdate(), 'PX', 1, 'N', 'N');");
            Assert.True(db.updateexam_Schedule());
            Assert.False(db.setExamSchedule(new ArrayList { "2", "2" }));
            Assert.True(db.setExamSchedule(new ArrayList { "1", "2" }));
            // Both schedules end with status 0.
            Assert.Equal(new[] { "1 0", "2 0" }, query("select ES_ID, es_status from AExam_Schedule"));
        }

        [Fact]
        public void ResultsTotalAndPerModule()
        {
            fresh(exam + @"insert into auser_exam_question values (1, 1, 'S1', 1, 'a', 'a', null), (1, 1, 'S1', 2, 'b', 'x', null),
                (1, 1, 'S1', 5, 'e', 'e', null), (1, 1, 'S2', 3, 'c', 'c', null);");
            // Session S1 has 3 questions and q2 was answered "x", so the total is 3 and the score
            // 2. The S2 row is not counted.
            Assert.Equal(new[] { "1 1 S1 Aptitude 3 2" }, rows(db.getExamResult().Tables[0]));
            // Arithmetic has 2 questions with 1 right, so 50. English has 1 with 1 right, so 100.
            Assert.Equal(new[] { "Arithmetic 2 1 50", "English 1 1 100" }, rows(db.getModuleExamResult().Tables[0]));
        }

        [Fact]
        public void VersionCheck()
        {
            fresh("insert into clappversion values ('1.0.0');");
            Assert.Single(db.getappversion("1.0.0").Rows);
            // Only an exact version string matches.
            Assert.Empty(db.getappversion("0.9").Rows);
        }

        [Fact]
        public void FailingCallIsLoggedAndThrown()
        {
            fresh("");
            // An empty list has no question id at index 0. The exception is thrown out to the
            // caller, and the call's name is also written to error_log.
            Assert.Throws<ArgumentOutOfRangeException>(() => db.updateexamengine_master(new ArrayList()));
            Assert.Equal(new[] { "updateexamengine_master : 1" }, query("select Note from error_log"));
        }

        // Runs under stubs/mailserver, which sets SMTP_HOST, SMTP_PORT, SMTP_USER, SMTP_PASSWORD and MAIL_DIR.
        [Fact]
        public void ResultIsMailed()
        {
            fresh("");
            string subject = "Exam result " + Guid.NewGuid();
            Assert.Equal("Email Sent!", db.emailMessage("asha@student.example", subject, "<p>Score 3 of 4</p>"));
            // The mail is found in the Maildir "new" folder by its GUID subject, so mail left by
            // other tests is ignored.
            string mail = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("MAIL_DIR"), "new")).Select(File.ReadAllText).Single(m => m.Contains(subject));
            Assert.Contains("To: asha@student.example", mail);
            Assert.Contains("<p>Score 3 of 4</p>", mail);
        }

        [Fact]
        public void FailedMailIsLoggedAndReturnsEmpty()
        {
            fresh("");
            // An empty recipient makes sending fail. The method then returns "" instead of
            // throwing and logs its own name.
            Assert.Equal("", db.emailMessage("", "Exam result", "<p>Score</p>"));
            Assert.Equal(new[] { "emailMessage" }, query("select Note from error_log"));
        }
    }
}
