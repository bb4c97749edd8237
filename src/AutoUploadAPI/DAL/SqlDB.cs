/*
 * Static helpers that run text or stored-procedure commands against SQL Server and return a row
 * count, a scalar, a DataTable or a DataSet; the lead controller calls ExecuteScalar. Every call
 * opens its own connection from the IDGDB connection string unless connstring is passed, binds
 * parameters through SetParameters, and disposes connection and command on exit. An exception
 * whose message contains Sql_native_password is retried up to three more times, and every other
 * exception is rethrown as it is.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace AutoUploadAPI.DAL
{
    public static class SqlDB
    {
        /// <summary>
        /// Initialized on first use of the class, so a missing IDGDB entry fails there rather than
        /// on each call.
        /// </summary>
        public static readonly string connectionString = ConfigurationManager.ConnectionStrings["IDGDB"].ConnectionString;

        /// <summary>
        /// Returns the affected-row count as an object. Setting commondtype makes sql a procedure
        /// name instead of a batch.
        /// </summary>
        public static object ExecuteNonQuery(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)
        {
            // With the limit of 3, one call makes at most four attempts.
            int retryCount = 0;
            object ret;
            while (true)
            {
                try
                {

                    using (var conn = new SqlConnection())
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
                            // Zero means no time limit, so the call waits as long as the database
                            // takes.
                            command.CommandTimeout = 0;
                            command.SetParameters(parms);
                            conn.Open();
                            ret = command.ExecuteNonQuery();
                            // Exits the retry loop only after ret is assigned, so the return below
                            // always has a value.
                            break;
                        }

                    }
                }
                catch (Exception e)
                {
                    // A retry builds a new connection and command; any other message, or a fourth
                    // failure, rethrows with the original stack trace.
                    if (e.Message.Contains("Sql_native_password") && retryCount < 3)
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
        /// Returns the first column of the first row, or null when the batch yields no rows;
        /// PostLead turns that null into 0.
        /// </summary>
        public static object ExecuteScalar(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)

        {
            int retryCount = 0;
            object ret;
            while (true)
            {
                try
                {

                    using (var conn = new SqlConnection())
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
                            // Exits the retry loop only after the scalar is stored in ret.
                            break;
                        }

                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("Sql_native_password") && retryCount < 3)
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
        /// No CommandTimeout is set here, so the provider default applies, unlike the other three
        /// methods. The table is filled before returning out of the using blocks, which closes the
        /// connection.
        /// </summary>
        public static DataTable ReadDataTable(string sql, object[] parms = null, string connstring = null, bool commontype = false, bool reportThreshold = false)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    using (var conn = new SqlConnection())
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
                            SqlDataReader dr = command.ExecuteReader();
                            // Load drains the reader into the table while the connection is still
                            // open.
                            dt.Load(dr);
                            return dt;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("Sql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }

        }

        /// <summary>
        /// Fill adds one table per result set, so a batch or procedure with several SELECTs gives
        /// several tables.
        /// </summary>
        public static DataSet ReadDataSet(string sql, object[] parms = null, string connstring = null, bool commondtype = false, bool reportThreshold = false)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    using (var conn = new SqlConnection())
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
                            // The adapter gets an already open connection, so it leaves it open
                            // and the using block closes it.
                            var da = new SqlDataAdapter(command);
                            da.Fill(ds);
                            return ds;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("Sql_native_password") && retryCount < 3)
                    {
                        retryCount++;
                        continue;
                    }
                    throw;
                }
            }
        }

        private static void SetParameters(this SqlCommand command, object[] parms)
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
