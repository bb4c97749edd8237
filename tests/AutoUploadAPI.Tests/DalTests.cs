/*
 * Runs the same scenario through both data-access helpers, whose four static calls are passed in
 * as delegates: create a table, insert two rows, read a scalar, a table and a two-statement data
 * set. It also checks that a database error reaches the caller as a SqlException. Parameters
 * travel as flat arrays of alternating names and values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using AutoUploadAPI.DAL;
using Xunit;

namespace AutoUploadAPI.Tests
{
    // SqlDB through the SQL Server stand-in, MySqlDB straight to MariaDB: the same four calls.
    public class DalTests
    {
        static void RunsAllFourCalls(Func<string, object[], object> nonQuery, Func<string, object[], object> scalar,
            Func<string, object[], DataTable> table, Func<string, object[], DataSet> set)
        {
            nonQuery("CREATE TABLE IF NOT EXISTS dal_calls (batch VARCHAR(36), name VARCHAR(50), score INT)", null);
            // A fresh batch id per run keeps rows left by earlier runs, or by the other helper's
            // test on the same table, out of every count below.
            string batch = Guid.NewGuid().ToString();

            // One statement inserts two rows, the second with a NULL score, so the affected-row
            // count must be 2.
            Assert.Equal(2, Convert.ToInt32(nonQuery("INSERT INTO dal_calls VALUES (@b, @n1, @s), (@b, @n2, NULL)",
                new object[] { "@b", batch, "@n1", "first", "@n2", "second", "@s", 42 })));
            Assert.Equal(42, Convert.ToInt32(scalar("SELECT score FROM dal_calls WHERE batch = @b AND name = @n", new object[] { "@b", batch, "@n", "first" })));

            var rows = table("SELECT name, score FROM dal_calls WHERE batch = @b ORDER BY name", new object[] { "@b", batch }).Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal("second", rows[1]["name"]);
            // The NULL score must come back as DBNull.Value, not as null or 0, through either
            // path.
            Assert.Equal(DBNull.Value, rows[1]["score"]);

            // Two statements in one call must yield two tables: the count, which is 2, and the two
            // names.
            var tables = set("SELECT COUNT(*) FROM dal_calls WHERE batch = @b; SELECT name FROM dal_calls WHERE batch = @b", new object[] { "@b", batch }).Tables;
            Assert.Equal(2, tables.Count);
            // Convert.ToInt32 is used because the count may arrive as a long rather than an int.
            Assert.Equal(2, Convert.ToInt32(tables[0].Rows[0][0]));
            Assert.Equal(2, tables[1].Rows.Count);
        }

        [Fact]
        public void SqlDBRunsAllFourCallsThroughTheStandIn()
        {
            RunsAllFourCalls((s, p) => SqlDB.ExecuteNonQuery(s, p), (s, p) => SqlDB.ExecuteScalar(s, p),
                (s, p) => SqlDB.ReadDataTable(s, p), (s, p) => SqlDB.ReadDataSet(s, p));
        }

        [Fact]
        public void MySqlDBRunsAllFourCallsOnMariaDB()
        {
            RunsAllFourCalls((s, p) => MySqlDB.ExecuteNonQuery(s, p), (s, p) => MySqlDB.ExecuteScalar(s, p),
                (s, p) => MySqlDB.ReadDataTable(s, p), (s, p) => MySqlDB.ReadDataSet(s, p));
        }

        [Fact]
        public void SqlErrorSurfacesAsSqlException()
        {
            // No parameter array is passed here, so the helper must work without one.
            var error = Assert.Throws<SqlException>(() => SqlDB.ExecuteScalar("SELECT * FROM no_such_table"));
            Assert.Contains("no_such_table", error.Message);
        }
    }
}
