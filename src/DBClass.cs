/*
 * Data access and mail for an exam engine. Each method opens its own SqlConnection from
 * getsqlConnectionString and runs one parameterized SQL statement, either filling a DataSet or
 * executing a non-query. State is shared through the static SessionCls fields: validateStudentuser
 * fills the user identity and es_id, validateproctoercode may replace es_id, and the exam, answer
 * and result methods then read um_id, es_id, exam_codes, exam_id and ipaddress from it, so a
 * successful login must come first. Failures are written to error_log through errorLog and
 * rethrown, except in emailMessage, which returns an empty string instead.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Net.Mail;
using System.Data.SqlClient;
namespace AssessmentEngine
{
    /// <summary>
    /// Stateless apart from SessionCls; every call builds a fresh connection, so instances can be
    /// created freely.
    /// </summary>
    class DBClass
    {
        /// <summary>
        /// AAODS_CONNECTION, when set, is used unchanged; otherwise the string is built from a
        /// default server with AAODS_USER and AAODS_PASSWORD, and an unset variable concatenates as
        /// empty text, leaving an empty user id or password.
        /// </summary>
        public string getsqlConnectionString()
        {
            return Environment.GetEnvironmentVariable("AAODS_CONNECTION") ?? "server=dbserver.example; database=aaods;user id=" + Environment.GetEnvironmentVariable("AAODS_USER") + ";password=" + Environment.GetEnvironmentVariable("AAODS_PASSWORD");
        }

        /// <summary>
        /// Returns true when the login matches an active user with at least one exam scheduled no
        /// earlier than one day before now, and copies that user's details into SessionCls; a miss
        /// returns false and leaves SessionCls unchanged.
        /// </summary>
        public bool validateStudentuser(string loginid, string pwd)
        {
            bool retValue = false;
            DataSet ds = new DataSet();
            try
            {
                // The ordinal reads below depend on this column order. Ordering by es_id
                // descending makes row 0 the highest schedule id, so with qualifying schedules 12
                // and 15, es_id becomes 15. A null cs_proctored is reported as 'N'.
                String strsql = "select auser_master.um_id, UM_Name, UM_EmailId,UM_Contact_No, reg_id, isnull(cs_proctored,'N') cs_proctored,AExam_Schedule.ES_ID  from auser_master join AExam_Schedule on AExam_Schedule.um_id= auser_master.um_id where login_id = @loginid and login_password=@pwd and login_status=1 and exam_Date>=dateadd(day,-1,getdate()) order by es_id desc";

                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@loginid", loginid);
                adoCmd.Parameters.AddWithValue("@pwd", pwd);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                // Fill opens and closes the connection itself, so no explicit Open is needed here.
                sda.Fill(ds, "auser_master");
                // Fill creates the table even when no row matches, so Tables[0] exists and the
                // count decides the result.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    SessionCls.um_id = ds.Tables[0].Rows[0][0].ToString();
                    SessionCls.user_name = ds.Tables[0].Rows[0][1].ToString();
                    SessionCls.email_id = ds.Tables[0].Rows[0][2].ToString();
                    SessionCls.mb_no = ds.Tables[0].Rows[0][3].ToString();
                    SessionCls.reg_id = ds.Tables[0].Rows[0][4].ToString();
                    SessionCls.proctored = ds.Tables[0].Rows[0][5].ToString();
                    SessionCls.es_id= ds.Tables[0].Rows[0][6].ToString();
                    retValue = true;
                }




            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown, so callers see an exception rather
                // than a false return on database errors.
                errorLog(ex.Message, ex.Source, "validateStudentuser");
                throw ex;
            }
            return retValue;
        }


        /// <summary>
        /// Lists module rows for every active schedule of the logged-in user whose date matches the
        /// day twelve hours from now. Style 103 reduces both sides to a dd/mm/yyyy string, so only
        /// the calendar day is compared: at 14:00 the target is 02:00 next day, so tomorrow's exams
        /// are returned, while at 09:00 the target is 21:00 and today's are.
        /// </summary>
        public DataSet getExamCourses()
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                 String strsql = "select * from vwaexam_module where eid in (select eid from aexam_schedule where convert(varchar(10),exam_Date,103)=convert(varchar(10),dateadd(hh,12,getdate()),103) and um_id=@um_id and es_status=1)";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "vwaexam_module");
                

            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getExamCourses");
                throw ex;
            }
            return dsResult;
        }

        /// <summary>
        /// Checks the proctor code for the given exam against the current user's active schedules;
        /// on a match it overwrites SessionCls.es_id with the first returned row, which the query
        /// does not order.
        /// </summary>
        public bool validateproctoercode(string eid, string proctorcode)
        {
            bool retvalue = false;
            DataSet dsResult = new DataSet();
            try
            {
                string strsql = "select es_id from aexam_Schedule where eid=@eid and proctor_code=@proctor_code and  um_id=@um_id and es_status=1";
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@eid", eid);
                adoCmd.Parameters.AddWithValue("@proctor_code", proctorcode);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "aexam_Schedule");

                if (dsResult.Tables[0].Rows.Count > 0)
                {
                    SessionCls.es_id = dsResult.Tables[0].Rows[0][0].ToString();
                    retvalue = true;
                }



            }
            catch (Exception ex)
            {

                errorLog(ex.Message, ex.Source, "validateproctoercode");
                throw ex;
            }
            return retvalue;
        }

       

        /// <summary>
        /// Returns the module ids and question counts for SessionCls.exam_id; generateExam uses one
        /// row per module.
        /// </summary>
        public DataSet getExamModules()
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "select mid,no_question from amodule_master where eid=@eid";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@eid", SessionCls.exam_id);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "module_master");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getExamModules");
                throw ex;
            }
            return dsResult;
        }

        /// <summary>
        /// For each module, copies a random selection of active questions into auser_exam_question
        /// under the current um_id, es_id and exam_codes session. The returned DataSet is always
        /// empty; the effect is the inserted rows. Each call inserts another set, and nothing here
        /// deletes earlier ones.
        /// </summary>
        public DataSet generateExam()
        {
            DataSet dsResult = new DataSet();
            try {
                DataSet ds = getExamModules();

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                    // TOP (@no_question) with ORDER BY newid() picks random rows: a module with
                    // no_question 10 and 25 active questions gets 10 of them, and one with only 6
                    // active questions gets all 6.
                    String strsql = "insert into auser_exam_question (um_id, es_id, session_id, qid, q_answer) select top (@no_question) @um_id, @es_id, @session_id, qid,q_answer from aquestion_master where mid=@mid and q_Status=1 order by  newid() desc";
                    SqlCommand adocmd = new SqlCommand(strsql, adoCon);
                    // A null no_question makes Convert.ToInt32 throw, which ends the loop and is
                    // logged and rethrown below; modules inserted before that point keep their
                    // rows.
                    adocmd.Parameters.AddWithValue("@no_question", Convert.ToInt32(ds.Tables[0].Rows[i]["no_question"]));
                    adocmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                    adocmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                    adocmd.Parameters.AddWithValue("@session_id", SessionCls.exam_codes);
                    adocmd.Parameters.AddWithValue("@mid", ds.Tables[0].Rows[i]["mid"]);
                    
                    // ExecuteNonQuery needs an open connection, unlike Fill; the using declaration
                    // disposes it at the end of each iteration.
                    adoCon.Open();
                    adocmd.ExecuteNonQuery();
                    adoCon.Close();
                }
            }
            catch ( Exception ex)
            {
                errorLog(ex.Message, ex.Source, "generateExam :" + SessionCls.um_id);
                throw ex;
            }
            return dsResult;
        }

        /// <summary>
        /// Generates the question set and then reads it back. Because generateExam runs on every
        /// call, the session gains new rows each time; the IN subquery still returns each question
        /// row once.
        /// </summary>
        public DataSet getExamPaper()
        {
           var dsResult = new DataSet();
            try
            {
                generateExam();

                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                // Returns full question rows from aquestion_master, including q_answer and any
                // other columns, filtered only by the user, schedule and session.
                string strsql = "select * from aquestion_master where qid in (select qid from auser_Exam_Question where um_id=@um_id and es_id=@es_id and session_id=@session_id)";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                adoCmd.Parameters.AddWithValue("@session_id", SessionCls.exam_codes);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "aquestion_master");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getExamPaper : " + SessionCls.um_id);
                throw ex;
            }
            return dsResult;
        }


        /// <summary>
        /// Sets the current schedule's es_status to 0, which removes it from getExamCourses and
        /// validateproctoercode, since both require es_status=1. Returns true if any row changed.
        /// </summary>
        public bool updateexam_Schedule()
        {
            bool retVal = false;
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "update aexam_schedule set es_status=0 where es_id=@es_id";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                adoCon.Open();
                int ln = adoCmd.ExecuteNonQuery();
                adoCon.Close();
                if (ln > 0)
                    retVal = true;

            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "updateexam_Schedule : " + SessionCls.um_id);
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// arr[0] is the question id and arr[1] the chosen answer. The list needs at least two
        /// items, otherwise indexing throws, and the exception is logged and rethrown. Returns
        /// false when no question row of the current user, schedule and session matches.
        /// </summary>
        public bool updateexamengine_master(ArrayList arr)
        {
            bool retVal = false;
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "update auser_exam_question set u_answer=@user_answer, ip_address=@ip_address where qid=@qid and es_id=@es_id and um_id=@um_id and Session_id=@session_id";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@qid", arr[0]);
                adoCmd.Parameters.AddWithValue("@user_answer", arr[1]);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                adoCmd.Parameters.AddWithValue("@session_id", SessionCls.exam_codes);
                adoCmd.Parameters.AddWithValue("@ip_address", SessionCls.ipaddress);
                adoCon.Open();
                int ln = adoCmd.ExecuteNonQuery();
                if (ln > 0)
                    retVal = true;
                adoCon.Close();
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "updateexamengine_master : " + SessionCls.um_id);
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// Reads the candidate's overall result rows for the current user, schedule and session;
        /// how scores are totalled is decided by the view.
        /// </summary>
        public DataSet getExamResult()
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                String strsql = "select * from avw_candidate_final_result where um_id=@um_id and es_id=@es_id and Session_id=@session_id";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                adoCmd.Parameters.AddWithValue("@session_id", SessionCls.exam_codes);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "avw_candidate_final_result");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getExamResult : " + SessionCls.um_id);
                throw ex;
            }
            return dsResult;
        }


        /// <summary>
        /// Per module, Total_Marks is the question count, Score the summed points and Per their
        /// percentage. Converting to money before dividing avoids integer division: 7 points over
        /// 10 questions gives 0.7 × 100 = 70, where integer arithmetic would give 0.
        /// </summary>
        public DataSet getModuleExamResult()
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                // Grouping includes um_id, es_id and e_name, which are fixed or per-exam here, so
                // effectively one row per module, ordered by mid.
                String strsql = "select m_name, count(qid) 'Total_Marks',sum(Points) 'Score', convert(money,sum(Points))/convert(money,count(qid))*100 'Per'  from avwQuestion_UserAnswers where um_id=@um_id and es_id=@es_id and session_id=@session_id   group by um_id, es_id,e_name, m_name,mid  order by mid asc";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                adoCmd.Parameters.AddWithValue("@session_id", SessionCls.exam_codes);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "avw_candidate_Result");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getModuleExamResult : " + SessionCls.um_id);
                throw ex;
            }
            return dsResult;
        }

        /// <summary>
        /// Same status change as updateexam_Schedule, but the user and schedule come from arr[0]
        /// and arr[1] rather than SessionCls, and both must match.
        /// </summary>
        public bool setExamSchedule(ArrayList arr)
        {
            bool retVal = false;
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "update aexam_Schedule set es_Status=0 where um_id=@um_id and es_id=@es_id";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", arr[0]);
                adoCmd.Parameters.AddWithValue("@es_id", arr[1]);
                adoCon.Open();
                int ln = adoCmd.ExecuteNonQuery();
                if (ln > 0)
                    retVal = true;
                adoCon.Close();
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "setExamSchedule : " + SessionCls.um_id);
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// Sends an HTML mail over SSL using SMTP settings from environment variables, with a
        /// default host and port 587 when they are unset. A non-numeric SMTP_PORT makes
        /// Convert.ToInt32 throw inside the try. Every failure is logged and swallowed, and an
        /// empty string is returned instead of "Email Sent!".
        /// </summary>
        public string emailMessage(string To, string subject, string Body)
        {
            string msg = "";
            try
            {
                SmtpClient client = new SmtpClient(Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.gmail.com", Convert.ToInt32(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587"));
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.EnableSsl = true;
                client.Credentials = new System.Net.NetworkCredential(Environment.GetEnvironmentVariable("SMTP_USER"), Environment.GetEnvironmentVariable("SMTP_PASSWORD"));
               
                MailMessage mailMessage = new MailMessage("support@exams.example", To, subject, Body);
                mailMessage.IsBodyHtml = true;
                client.Send(mailMessage);
                msg = "Email Sent!";
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "emailMessage");
            }
            return msg;
        }

        /// <summary>
        /// Appends one login attempt with the database server's current time; the returned DataSet
        /// is always empty.
        /// </summary>
        public DataSet loginHistory(string status,string loginid)
        {
            DataSet ds = new DataSet();
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                String strsql = "insert into login_history (login_id, login_status, login_attempted) values(@login_id, @login_status, getdate())";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@login_id", loginid);
                adoCmd.Parameters.AddWithValue("@login_status", status);
                adoCon.Open();
                adoCmd.ExecuteNonQuery();
                adoCon.Close();

            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "loginHistory : " + loginid);
                throw ex;
            }
            return ds;
        }
        /// <summary>
        /// Appends a free-text process entry for the login id; any timestamp is left to the table's
        /// defaults. The returned DataSet is always empty.
        /// </summary>
        public DataSet processlogHistory(string process, string loginid)
        {
            DataSet ds = new DataSet();
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                String strsql = "insert into aprocess_log (login_id, log_text) values(@login_id, @log_text)";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@login_id", loginid);
                adoCmd.Parameters.AddWithValue("@log_text", process);
                adoCon.Open();
                adoCmd.ExecuteNonQuery();
                adoCon.Close();

            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "processlogHistory : " + loginid);
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Returns the proctor approval column for the current user and schedule; the table has
        /// zero rows when no schedule matches, so callers must check the count before reading row
        /// 0.
        /// </summary>
        public DataTable getApprovalStatus()
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "select cs_proctor_approval from AExam_Schedule  where um_id=@um_id and es_id=@es_id";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@um_id", SessionCls.um_id);
                adoCmd.Parameters.AddWithValue("@es_id", SessionCls.es_id);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "AExam_Schedule");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getApprovalStatus : " + SessionCls.um_id);
                throw ex;
            }
            return dsResult.Tables[0];
        }
        /// <summary>
        /// Writes one row to error_log. Its own failures are swallowed, so a logging error never
        /// replaces the exception the calling method is about to rethrow.
        /// </summary>
        public void errorLog(string err_msg, string err_source, string note)
        {
            try
            {
                using SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "insert into error_log (Error_message,Error_Source,Note) values(@error_msg, @error_source, @note)";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@error_msg", err_msg);
                adoCmd.Parameters.AddWithValue("@error_source", err_source);
                adoCmd.Parameters.AddWithValue("@note", note);
                adoCon.Open();
                adoCmd.ExecuteNonQuery();
                adoCon.Close();
            }
            catch (Exception)
            {
            }
        
        }

        /// <summary>
        /// Returns the rows of clappversion whose text equals the given version exactly, giving an
        /// empty table when the version is not listed.
        /// </summary>
        public DataTable getappversion(string version)
        {
            DataSet dsResult = new DataSet();
            try
            {
                SqlConnection adoCon = new SqlConnection(getsqlConnectionString());
                string strsql = "select cltext from clappversion  where cltext=@cltext";
                SqlCommand adoCmd = new SqlCommand(strsql, adoCon);
                adoCmd.Parameters.AddWithValue("@cltext", version);
                SqlDataAdapter sda = new SqlDataAdapter(adoCmd);
                sda.Fill(dsResult, "clappversion");
            }
            catch (Exception ex)
            {
                errorLog(ex.Message, ex.Source, "getappversion : ");
                throw ex;
            }
            return dsResult.Tables[0];
        }
    }


}
