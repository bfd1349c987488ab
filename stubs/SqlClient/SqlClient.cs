// Stand-in for SQL Server, which can't be had here: the few System.Data.SqlClient members that DBClass
// calls, handing the work to SQLite (Microsoft.Data.Sqlite; connection string "Data Source=<file>").
// The T-SQL stays as written: the forms that DBClass and db/aaods.sql use are turned into SQLite's.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal SqliteConnection con;

        public SqlConnection(string connectionString)
        {
            con = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            con.Open();
        }

        public void Close()
        {
            con.Close();
        }

        public void Dispose()
        {
            con.Dispose();
        }
    }

    public class SqlCommand
    {
        internal SqliteCommand cmd;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            cmd = new SqliteCommand(toSqlite(cmdText), connection.con);
        }

        public SqliteParameterCollection Parameters
        {
            get { return cmd.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return cmd.ExecuteNonQuery();
        }

        static string toSqlite(string sql)
        {
            RegexOptions opt = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"^\s*GO\s*$", "", opt | RegexOptions.Multiline);
            sql = Regex.Replace(sql, @"convert\(varchar\(10\),\s*(.+?),\s*103\)", "strftime('%d/%m/%Y', $1)", opt);
            sql = Regex.Replace(sql, @"convert\(money,\s*([^()]*(\([^()]*\))?)\)", "cast($1 as real)", opt);
            sql = Regex.Replace(sql, @"dateadd\((day|hh),\s*(-?\d+),\s*getdate\(\)\)",
                m => "datetime('now', 'localtime', '" + m.Groups[2].Value + (m.Groups[1].Value.ToLower() == "day" ? " days')" : " hours')"), opt);
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now', 'localtime')", opt);
            sql = Regex.Replace(sql, @"isnull\(", "ifnull(", opt);
            sql = Regex.Replace(sql, @"newid\(\)", "random()", opt);
            return Regex.Replace(sql, @"select\s+top\s*\((@\w+)\)(.*)", "select$2 limit $1", opt | RegexOptions.Singleline);
        }
    }

    public class SqlDataAdapter
    {
        SqlCommand selectCommand;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        // Like the real one: opens and closes a closed connection itself, and adds the table with its
        // columns even when no row comes back, with no keys or constraints.
        public int Fill(DataSet dataSet, string srcTable)
        {
            SqliteConnection con = selectCommand.cmd.Connection;
            bool wasClosed = con.State == ConnectionState.Closed;
            if (wasClosed)
                con.Open();
            try
            {
                using (SqliteDataReader reader = selectCommand.cmd.ExecuteReader())
                {
                    DataTable table = dataSet.Tables.Add(srcTable);
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    return table.Rows.Count;
                }
            }
            finally
            {
                if (wasClosed)
                    con.Close();
            }
        }
    }
}
