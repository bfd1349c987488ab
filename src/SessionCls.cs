namespace AssessmentEngine
{
    // The client's session: what the student's login and the exam screens have chosen.
    class SessionCls
    {
        public static string um_id;
        public static string user_name;
        public static string email_id;
        public static string mb_no;
        public static string reg_id;
        public static string proctored;
        public static string es_id;
        public static string exam_id;
        public static string exam_codes;
        public static string ipaddress;
    }
}
