/*
 * Static helpers that run text or stored-procedure commands against MySQL and return a row count,
 * a single value, a DataTable or a DataSet. Each call builds a fresh connection and command, binds
 * parameters from a flat name/value array through SetParameters, and disposes both when done. All
 * four methods share one retry rule: an exception whose message mentions mysql_native_password is
 * retried up to three more times, and any other exception is rethrown unchanged.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using System.Configuration;

namespace AutoUploadAPI.DAL
{
    public static class MySqlDB
    {
        /// <summary>
        /// Read once when the class is first used, so a missing IDGDB entry makes that first use
        /// throw rather than each call. Passing connstring to a method overrides this value for
        /// that call.
        /// </summary>
        public static readonly string connectionString = ConfigurationManager.ConnectionStrings["IDGDB"].ConnectionString;

        /// <summary>
        /// Returns the affected-row count boxed as object. With commondtype true, sql must be a
        /// procedure name rather than a statement.
        /// </summary>
        public static object ExecuteNonQuery(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)
        {
            // Counts retries only; with the limit of 3 the command runs at most four times.
            int retryCount = 0;
            object ret;
            while (true)
            {
                try
                {

                    using (var conn = new MySqlConnection())
                    {
                        conn.ConnectionString = connstring ?? connectionString;
                        using (var command = conn.CreateCommand())
                        {
                            command.Connection = conn;
                            if (commondtype)
                            {
                                command.CommandType = CommandType.StoredProcedure;
                            }
                            command.CommandText = sql;
                            // Zero removes the time limit, so a long statement blocks the caller
                            // until it finishes.
                            command.CommandTimeout = 0;
                            command.SetParameters(parms);
                            conn.Open();
                            ret = command.ExecuteNonQuery();
                            // The loop is left only after ret is set, which is why ret needs no
                            // initial value.
                            break;
                        }

                    }
                }
                catch (Exception e)
                {
                    // Only this message text is retried, and the next pass rebuilds the connection
                    // and command from scratch; "throw;" keeps the original stack trace.
                    if (e.Message.Contains("mysql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same flow as ExecuteNonQuery, but returns the first column of the first row, or null
        /// when there is no row.
        /// </summary>
        public static object ExecuteScalar(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)
        {
            int retryCount = 0;
            object ret;
            while (true)
            {
                try
                {

                    using (var conn = new MySqlConnection())
                    {
                        conn.ConnectionString = connstring ?? connectionString;
                        using (var command = conn.CreateCommand())
                        {
                            command.Connection = conn;
                            if (commondtype)
                            {
                                command.CommandType = CommandType.StoredProcedure;
                            }
                            command.CommandText = sql;
                            command.CommandTimeout = 0;
                            command.SetParameters(parms);
                            conn.Open();
                            ret = command.ExecuteScalar();
                            break;
                        }

                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("mysql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Unlike the other methods, this one sets no CommandTimeout, so the provider default
        /// applies. It returns from inside the using blocks, so the connection is closed by the
        /// time the caller gets the table.
        /// </summary>
        public static DataTable ReadDataTable(string sql, object[] parms = null, string connstring = null, bool commontype = false, bool reportThreshold = false)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    using (var conn = new MySqlConnection())
                    {
                        var dt = new DataTable();
                        conn.ConnectionString = connstring ?? connectionString;
                        using (var command = conn.CreateCommand())
                        {
                            command.Connection = conn;
                            command.CommandText = sql;
                            if (commontype)
                            {
                                command.CommandType = CommandType.StoredProcedure;
                            }
                            command.SetParameters(parms);
                            conn.Open();
                            MySqlDataReader dr = command.ExecuteReader();
                            // Load reads the whole result set before the connection is disposed.
                            dt.Load(dr);
                            return dt;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("mysql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Fill adds one table to the DataSet for each result set the command returns.
        /// </summary>
        public static DataSet ReadDataSet(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    using (var conn = new MySqlConnection())
                    {
                        var ds = new DataSet();
                        conn.ConnectionString = connstring ?? connectionString;
                        using (var command = conn.CreateCommand())
                        {
                            command.CommandTimeout = 0;
                            command.Connection = conn;
                            if (commondtype)
                            {
                                command.CommandType = CommandType.StoredProcedure;
                            }
                            command.CommandText = sql;
                            command.SetParameters(parms);
                            conn.Open();
                            // The connection is already open, so the adapter leaves it open and
                            // the using block closes it.
                            var da = new MySqlDataAdapter(command);
                            da.Fill(ds);
                            return ds;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("mysql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }
        }

        static void SetParameters(this MySqlCommand command, object[] parms)
        {
            if (parms != null && parms.Length != 0)
            {
                for (int i = 0; i < parms.Length; i += 2)
                {
                    var parmName = parms[i].ToString();
                    var parmVal = parms[i + 1] ?? DBNull.Value;
                    var parm = command.CreateParameter();
                    parm.ParameterName = parmName;
                    parm.Value = parmVal;
                    command.Parameters.Add(parm);
                }
            }
        }
    }
}
