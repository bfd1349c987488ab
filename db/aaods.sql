-- The database aaods of the exam client: the tables and views that DBClass names.
create table aexam_master (eid int primary key, e_name varchar(100));
create table amodule_master (mid int primary key, eid int, m_name varchar(100), no_question int);
create table aquestion_master (qid int primary key, mid int, question varchar(1000), q_answer varchar(200), q_Status int);
create table auser_master (um_id int primary key, UM_Name varchar(100), UM_EmailId varchar(100), UM_Contact_No varchar(20), reg_id varchar(20), login_id varchar(50), login_password varchar(50), login_status int);
create table AExam_Schedule (ES_ID int primary key, um_id int, eid int, exam_Date datetime, proctor_code varchar(20), es_status int, cs_proctored char(1), cs_proctor_approval char(1));
create table auser_exam_question (um_id int, es_id int, session_id varchar(50), qid int, q_answer varchar(200), u_answer varchar(200), ip_address varchar(50));
create table login_history (login_id varchar(50), login_status varchar(20), login_attempted datetime);
create table aprocess_log (login_id varchar(50), log_text varchar(1000));
create table error_log (Error_message varchar(4000), Error_Source varchar(200), Note varchar(200));
create table clappversion (cltext varchar(50));
GO
create view vwaexam_module as
select e.eid, e.e_name, m.mid, m.m_name, m.no_question from aexam_master e join amodule_master m on m.eid = e.eid;
GO
create view avwQuestion_UserAnswers as
select u.um_id, u.es_id, u.session_id, m.eid, e.e_name, m.mid, m.m_name, u.qid, u.q_answer, u.u_answer,
    case when u.u_answer = u.q_answer then 1 else 0 end Points
from auser_exam_question u join aquestion_master q on q.qid = u.qid
    join amodule_master m on m.mid = q.mid join aexam_master e on e.eid = m.eid;
GO
create view avw_candidate_final_result as
select um_id, es_id, session_id, e_name, count(qid) Total_Marks, sum(Points) Score
from avwQuestion_UserAnswers group by um_id, es_id, session_id, e_name;
