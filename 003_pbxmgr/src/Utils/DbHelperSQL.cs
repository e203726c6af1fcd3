/*
 * Gives SQL Server helpers that work on the static connectionString. Each call opens and disposes
 * its own connection, except ExecuteReader, whose connection closes when its reader is closed.
 * Errors reach the caller, except in ExecuteSqlTran, which rolls back and logs.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace pbxmgr.Utils
{
    /// <summary>
    /// SQL Server access for RMS mode, the same calls as DbHelperSQLite.
    /// </summary>
    public static class DbHelperSQL
    {
        /// <summary>
        /// Must be set before the first call; each helper builds a new connection from it.
        /// </summary>
        public static string connectionString = "";

        public static int ExecuteSql(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public static SqlDataReader ExecuteReader(string sql)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                // CommandBehavior.CloseConnection ties the connection to the reader, so the caller
                // must close or dispose the reader to free it. If Open fails, the catch closes the
                // connection and rethrows.
                return new SqlCommand(sql, conn).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public static object GetSingle(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    object obj = cmd.ExecuteScalar();
                    // Both no row and a NULL value give null, so Exists is true only when the
                    // first column of the first row holds a non-NULL value.
                    return (obj == null || obj is DBNull) ? null : obj;
                }
            }
        }

        public static bool Exists(string sql, params SqlParameter[] parameters)
        {
            return GetSingle(sql, parameters) != null;
        }

        /// <summary>
        /// Runs each entry's ToString in list order in one transaction. The first failure rolls
        /// back the whole batch, is logged, and the method returns normally, so callers cannot
        /// tell. Blank entries are not skipped, so an empty statement fails and rolls back the
        /// batch.
        /// </summary>
        public static void ExecuteSqlTran(ArrayList sqlStringList)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (object sql in sqlStringList)
                        {
                            new SqlCommand(sql.ToString(), conn, tx).ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        tx.Rollback();
                        App.log.Warn("ExecuteSqlTran fail {0}", e.Message);
                    }
                }
            }
        }
    }
}
