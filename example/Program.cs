/*
 * Builds a new database file in the temp folder, points DBClass at it through AAODS_CONNECTION,
 * loads the aaods.sql schema with sample rows, and then makes the client's calls one after
 * another, printing each result. The calls share state only through SessionCls's static fields.
 * Login fills the student's fields. Main then sets exam_id, exam_codes and ipaddress itself, so
 * they are ready before the paper is drawn and the answers are saved.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace AssessmentEngine
{
    // Runs the exam client's calls in the order its screens make them, on a fresh database with sample data.
    class Program
    {
        static void Main()
        {
            string file = Path.Combine(Path.GetTempPath(), "aaods-example.db");
            // The old file is removed first, so the sample rows are never added on top of an
            // earlier run's data.
            File.Delete(file);
            Environment.SetEnvironmentVariable("AAODS_CONNECTION", "Data Source=" + file);
            DBClass db = new DBClass();
            SqlConnection con = new SqlConnection(db.getsqlConnectionString());
            con.Open();
            // Each module asks for 2 questions. Question 6 is inactive, so the paper should hold 2
            // of Arithmetic's 3 questions and both of English's active ones, 4 in all.
            new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "aaods.sql")) + @"
                insert into aexam_master values (1, 'Aptitude');
                insert into amodule_master values (1, 1, 'Arithmetic', 2), (2, 1, 'English', 2);
                insert into aquestion_master values (1, 1, '2 + 3 = ?', '5', 1), (2, 1, '4 x 6 = ?', '24', 1), (3, 1, '9 - 4 = ?', '5', 1),
                    (4, 2, 'Plural of mouse?', 'mice', 1), (5, 2, 'Opposite of hot?', 'cold', 1), (6, 2, 'Past of go?', 'went', 0);
                insert into auser_master values (1, 'Asha Rao', 'asha@student.example', '555-0101', 'REG-001', 'asha', 'secret', 1);
                insert into AExam_Schedule values (1, 1, 1, dateadd(hh, 12, getdate()), 'PX42', 1, 'Y', 'Y');
                insert into clappversion values ('1.0.0');", con).ExecuteNonQuery();
            con.Close();

            show("getappversion(1.0.0)", db.getappversion("1.0.0"));
            bool login = db.validateStudentuser("asha", "secret");
            db.loginHistory(login ? "Success" : "Failed", "asha");
            Console.WriteLine("validateStudentuser(asha): " + login + ", um_id " + SessionCls.um_id + ", " + SessionCls.user_name + ", es_id " + SessionCls.es_id);
            DataTable courses = db.getExamCourses().Tables[0];
            show("getExamCourses", courses);
            // The exam is taken from the first course row.
            SessionCls.exam_id = courses.Rows[0]["eid"].ToString();
            Console.WriteLine("validateproctoercode(PX42): " + db.validateproctoercode(SessionCls.exam_id, "PX42"));
            show("getApprovalStatus", db.getApprovalStatus());
            // A new timestamp code each run keeps this sitting's drawn questions apart from any
            // other session's, and results are counted per session.
            SessionCls.exam_codes = "S" + DateTime.Now.ToString("yyyyMMddHHmmss");
            SessionCls.ipaddress = "127.0.0.1";
            db.processlogHistory("Exam started", "asha");
            DataTable paper = db.getExamPaper().Tables[0];
            show("getExamPaper", paper);
            foreach (DataRow row in paper.Rows)
            {
                // Question 1 is answered wrongly on purpose ("6" instead of "5"). If it was drawn
                // the score is 3 of 4, and otherwise 4 of 4.
                string answer = row["qid"].ToString() == "1" ? "6" : row["q_answer"].ToString();
                // The list holds the question id first and the answer second.
                Console.WriteLine("updateexamengine_master(" + row["qid"] + ", " + answer + "): " + db.updateexamengine_master(new ArrayList { row["qid"], answer }));
            }
            Console.WriteLine("updateexam_Schedule: " + db.updateexam_Schedule());
            DataTable result = db.getExamResult().Tables[0];
            show("getExamResult", result);
            show("getModuleExamResult", db.getModuleExamResult().Tables[0]);
            // Score and Total_Marks are read from the first result row. email_id was set at login.
            string body = "<p>" + SessionCls.user_name + ", your score: " + result.Rows[0]["Score"] + " of " + result.Rows[0]["Total_Marks"] + "</p>";
            Console.WriteLine("emailMessage(" + SessionCls.email_id + "): " + db.emailMessage(SessionCls.email_id, "Exam result", body));
        }

        /// <summary>
        /// Prints the row count even when it is zero, then one line per row with the values joined
        /// by " | ".
        /// </summary>
        static void show(string call, DataTable table)
        {
            Console.WriteLine(call + ": " + table.Rows.Count + " row(s)");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("    " + string.Join(" | ", row.ItemArray));
        }
    }
}
