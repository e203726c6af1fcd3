using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;

namespace pbxmgr.Utils
{
    /// <summary>
    /// SQLite access on the connection string set by MyDB. Every call opens its own connection;
    /// errors reach the caller, except in ExecuteSqlTran, which rolls back and logs.
    /// </summary>
    public static class DbHelperSQLite
    {
        public static string connectionString = "";

        static SQLiteCommand NewCommand(SQLiteConnection conn, string sql, SQLiteParameter[] parameters)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            return cmd;
        }

        public static DataSet Query(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                DataSet ds = new DataSet();
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(NewCommand(conn, sql, parameters)))
                {
                    adapter.Fill(ds, "ds");
                }
                return ds;
            }
        }

        public static int ExecuteSql(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = NewCommand(conn, sql, parameters))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The reader closes its connection when it is closed.
        /// </summary>
        public static SQLiteDataReader ExecuteReader(string sql, params SQLiteParameter[] parameters)
        {
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            try
            {
                conn.Open();
                return NewCommand(conn, sql, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        /// <summary>
        /// First column of the first row, or null when there is no row or the value is NULL.
        /// </summary>
        public static object GetSingle(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = NewCommand(conn, sql, parameters))
                {
                    object obj = cmd.ExecuteScalar();
                    return (obj == null || obj is DBNull) ? null : obj;
                }
            }
        }

        public static bool Exists(string sql, params SQLiteParameter[] parameters)
        {
            return GetSingle(sql, parameters) != null;
        }

        /// <summary>
        /// Runs the statements in one transaction; on an error the whole batch is rolled back and
        /// logged, and nothing is thrown.
        /// </summary>
        public static void ExecuteSqlTran(ArrayList sqlStringList)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    string current = "";
                    try
                    {
                        foreach (object sql in sqlStringList)
                        {
                            current = sql.ToString();
                            if (current.Trim().Length > 0)
                            {
                                new SQLiteCommand(current, conn, tx).ExecuteNonQuery();
                            }
                        }
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        tx.Rollback();
                        App.log.Warn("ExecuteSqlTran fail at {0}: {1}", current, e.Message);
                    }
                }
            }
        }
    }
}
