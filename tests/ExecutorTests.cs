/*
 * Runs each MySqlExecutor call against the items table and the add_item procedure, both created by
 * Db's static constructor. Every test inserts rows under its own name and reads them back through
 * Count or ExecuteScalar. Because of this, tests that share the table do not change one another's
 * counts.
 */
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using Xunit;

namespace lorvovel.MobileServer.MySql.Tests
{
    public class ExecutorTests
    {
        /// <summary>
        /// The two placeholders are filled by the Name and Qty helpers.
        /// </summary>
        private const string Insert = "INSERT INTO items (name, qty) VALUES (@name, @qty)";

        private static MySqlParameter Name(string name)
        {
            return new MySqlParameter("@name", MySqlDbType.VarChar) { Value = name };
        }

        private static MySqlParameter Qty(int qty)
        {
            return new MySqlParameter("@qty", MySqlDbType.Int32) { Value = qty };
        }

        /// <summary>
        /// COUNT(*) is a BIGINT in MySQL, which comes back as a boxed long, hence the cast.
        /// </summary>
        private static long Count(string name)
        {
            return (long)MySqlExecutor.ExecuteScalar(Db.ConnString, CommandType.Text, "SELECT COUNT(*) FROM items WHERE name = @name", Name(name));
        }

        [Fact]
        public void ExecuteNonQueryRunsTextAndProcedures()
        {
            // This overload takes no CommandType. The 1 is the number of rows affected.
            Assert.Equal(1, MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("text"), Qty(1)));
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, CommandType.StoredProcedure, "add_item",
                new MySqlParameter("p_name", MySqlDbType.VarChar) { Value = "procedure" }, new MySqlParameter("p_qty", MySqlDbType.Int32) { Value = 2 });
            // Each name is inserted once in a run, and the table is recreated once a run, so each
            // count is 1.
            Assert.Equal(1, Count("text"));
            Assert.Equal(1, Count("procedure"));
        }

        [Fact]
        public void ExecuteNonQueryOpensTheCallersConnectionAndLeavesItOpen()
        {
            using (MySqlConnection conn = new MySqlConnection(Db.ConnString))
            {
                // The connection has not been opened by the test before this call.
                Assert.Equal(1, MySqlExecutor.ExecuteNonQuery(conn, CommandType.Text, Insert, Name("connection"), Qty(1)));
                Assert.Equal(ConnectionState.Open, conn.State);
            }
        }

        [Fact]
        public void ExecuteNonQueryInATransactionStandsOrGoesWithIt()
        {
            using (MySqlConnection conn = new MySqlConnection(Db.ConnString))
            {
                // Opened explicitly because BeginTransaction needs an open connection.
                conn.Open();
                MySqlTransaction rolledBack = conn.BeginTransaction();
                MySqlExecutor.ExecuteNonQuery(rolledBack, CommandType.Text, Insert, Name("rolled back"), Qty(1));
                rolledBack.Rollback();
                MySqlTransaction committed = conn.BeginTransaction();
                MySqlExecutor.ExecuteNonQuery(committed, CommandType.Text, Insert, Name("committed"), Qty(1));
                committed.Commit();
            }
            // Both counts are read on new connections after this one is disposed, so they see only
            // committed rows.
            Assert.Equal(0, Count("rolled back"));
            Assert.Equal(1, Count("committed"));
        }

        [Fact]
        public void ExecuteScalarGivesTheFirstValueOrNull()
        {
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("scalar"), Qty(7));
            // The qty column is INT, so the boxed value equals the int 7.
            Assert.Equal(7, MySqlExecutor.ExecuteScalar(Db.ConnString, CommandType.Text, "SELECT qty FROM items WHERE name = @name", Name("scalar")));
            // A query with no row gives null, not DBNull.
            Assert.Null(MySqlExecutor.ExecuteScalar(Db.ConnString, CommandType.Text, "SELECT qty FROM items WHERE name = @name", Name("no such row")));
        }

        [Fact]
        public void ExecuteReaderReadsRowsAndClosingItFreesTheConnection()
        {
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("reader"), Qty(1));
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("reader"), Qty(2));
            // With a pool of one connection, the second reader waits for the first one's connection.
            string onePooled = new MySqlConnectionStringBuilder(Db.ConnString) { MaximumPoolSize = 1, ConnectionTimeout = 5 }.ConnectionString;
            for (int i = 0; i < 2; i++)
            {
                List<int> qtys = new List<int>();
                using (MySqlDataReader reader = MySqlExecutor.ExecuteReader(onePooled, CommandType.Text, "SELECT qty FROM items WHERE name = @name ORDER BY qty", Name("reader")))
                {
                    while (reader.Read())
                    {
                        qtys.Add(reader.GetInt32(0));
                    }
                }
                // ORDER BY qty fixes the order as 1 then 2, on both passes.
                Assert.Equal(new[] { 1, 2 }, qtys);
            }
        }

        [Fact]
        public void ExecuteDatasetFillsOneTablePerResultSet()
        {
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("dataset"), Qty(5));
            // The one @name parameter serves both statements. Each statement gives its own table.
            DataSet ds = MySqlExecutor.ExecuteDataset(Db.ConnString, "SELECT qty FROM items WHERE name = @name; SELECT COUNT(*) FROM items WHERE name = @name", Name("dataset"));
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(5, ds.Tables[0].Rows[0][0]);
            // The second table's COUNT(*) is a long, hence 1L.
            Assert.Equal(1L, ds.Tables[1].Rows[0][0]);
        }

        [Fact]
        public void StringParametersKeepQuotesAndDropCharactersOutsideTheBmp()
        {
            // U+1F600 is a surrogate pair, so it is dropped, while the apostrophe stays. Qty 11 is
            // used only here, so it finds the row again.
            MySqlExecutor.ExecuteNonQuery(Db.ConnString, Insert, Name("O'Brien a\U0001F600b"), Qty(11));
            Assert.Equal("O'Brien ab", MySqlExecutor.ExecuteScalar(Db.ConnString, CommandType.Text, "SELECT name FROM items WHERE qty = @qty", Qty(11)));
            // The overload with a timeout prepares its command through a copy of the same rule.
            DataSet ds = MySqlExecutor.ExecuteDataSet(Db.ConnString, CommandType.Text, "SELECT @name", 30, Name("x'\U0001F600"));
            Assert.Equal("x'", ds.Tables[0].Rows[0][0]);
        }
    }
}
