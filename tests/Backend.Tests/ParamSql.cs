/*
 * Runs parameterized SQL against the App's MySQL database for the tests. Query fills a DataTable,
 * Exec runs a statement and returns the affected-row count, and Row and First narrow a query to
 * its first row or its first trimmed value. Each call opens its own connection from the App's
 * connection string and disposes it on return. Command binds the values by position, so values[0]
 * becomes @p0, values[1] becomes @p1, and so on.
 */
using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using MySql.Data.MySqlClient;

namespace Backend
{
    // The SQL of the tests and examples on the App's database, its values as command parameters @p0, @p1, ...
    internal static class ParamSql
    {
        public static DataTable Query(App app, string sql, params object[] values)
        {
            var dt = new DataTable();
            // No Open is needed here, because the data adapter opens a closed connection itself
            // for Fill and closes it afterwards.
            using (var conn = new MySqlConnection(app.DataConn.ConnectionString))
            using (var da = new MySqlDataAdapter(Command(conn, sql, values)))
                da.Fill(dt);
            return dt;
        }

        public static int Exec(App app, string sql, params object[] values)
        {
            using (var conn = new MySqlConnection(app.DataConn.ConnectionString))
            {
                conn.Open();
                return Command(conn, sql, values).ExecuteNonQuery();
            }
        }

        // the first row, or null
        public static DataRow Row(App app, string sql, params object[] values)
        {
            DataTable dt = Query(app, sql, values);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // the first value, trimmed ("" for none)
        public static string First(App app, string sql, params object[] values)
        {
            DataRow row = Row(app, sql, values);
            return row == null ? "" : DornenoGlobal.ConvertNullAndTrim(row[0]);
        }

        private static MySqlCommand Command(MySqlConnection conn, string sql, object[] values)
        {
            var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }
    }
}
