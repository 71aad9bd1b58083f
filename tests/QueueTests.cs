/*
 * Queues six commands: four good inserts, and two that reference a missing table, one of them
 * parameterised. The test then waits until all four good rows exist and an entry naming
 * missing_table has been logged. Finally it checks the order the rows were written in and the
 * level of that entry.
 */
using System.Data;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using lorvovel.MobileServer.Log;
using MySql.Data.MySqlClient;
using Xunit;

namespace lorvovel.MobileServer.MySql.Tests
{
    public class QueueTests
    {
        private static MySqlParameter Kind(string kind)
        {
            return new MySqlParameter("@kind", MySqlDbType.VarChar) { Value = kind };
        }

        [Fact]
        public void QueuedCommandsRunInTheirGroupsAndAFailureIsLoggedWithoutStoppingTheOthers()
        {
            MemoryAppender appender = new MemoryAppender();
            // Attaches the appender to the repository of MethodLog's assembly, where the queue
            // writes its entries.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(MethodLog).Assembly), appender);
            string connString = Db.ConnString;

            // An insert with no columns leaves kind as NULL.
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO queued () VALUES ()");
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO missing_table (kind) VALUES (@kind)", Kind("broken"));
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO missing_table () VALUES ()");
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO queued (kind) VALUES (@kind)", Kind("parameterised"));
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.StoredProcedure, "add_queued", new MySqlParameter("p_kind", MySqlDbType.VarChar) { Value = "procedure" });
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO queued () VALUES ();");

            // Both conditions are polled together. Four rows despite the two failures show that a
            // failure does not stop the other commands.
            Assert.True(Db.WaitUntil(() => (long)MySqlExecutor.ExecuteScalar(connString, CommandType.Text, "SELECT COUNT(*) FROM queued") == 4
                && appender.GetEvents().Any(e => e.RenderedMessage.Contains("missing_table"))));
            DataTable rows = MySqlExecutor.ExecuteDataset(connString, "SELECT kind FROM queued ORDER BY id").Tables[0];
            // Although the commands were queued in a different order, the expected rows are the
            // procedure first, then the parameterised text, then the two inserts without
            // parameters.
            Assert.Equal(new object[] { "procedure", "parameterised", System.DBNull.Value, System.DBNull.Value }, rows.Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            LoggingEvent error = appender.GetEvents().First(e => e.RenderedMessage.Contains("missing_table"));
            Assert.Equal(Level.Error, error.Level);
            // The logged error must contain the connection string of the failed command.
            Assert.Contains(connString, error.RenderedMessage);
        }
    }
}
