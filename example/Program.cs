/*
 * The library's short example: against the local MariaDB that sqlconfig.xml names, it calls each
 * job of MySqlExecutor once and prints what it returns, then queues a few commands, one of them
 * broken, and prints the rows they wrote after the queue's log entry has come.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using MySql.Data.MySqlClient;

namespace lorvovel.MobileServer.MySql.Example
{
    /// <summary>
    /// Runs each MySqlExecutor call in turn against one table and one procedure, printing what each
    /// returns. Every value printed after the rollback depends on the rows that the earlier calls
    /// left behind.
    /// </summary>
    class Program
    {
        private const string Insert = "INSERT INTO example (name) VALUES (@name)";

        static MySqlParameter Name(string name)
        {
            return new MySqlParameter("@name", MySqlDbType.VarChar) { Value = name };
        }

        /// <summary>
        /// Reads every row in id order. The using block disposes the reader when the loop ends.
        /// ExecutorTests checks that closing a reader frees its connection, and this method runs
        /// twice on the same connection string.
        /// </summary>
        static void PrintRows(string connString, string label)
        {
            using (MySqlDataReader reader = MySqlExecutor.ExecuteReader(connString, CommandType.Text, "SELECT id, name FROM example ORDER BY id"))
            {
                while (reader.Read())
                {
                    Console.WriteLine(label + ": " + reader.GetInt32(0) + " " + reader.GetString(1));
                }
            }
        }

        static void Main(string[] args)
        {
            // The console shows every log entry; the memory appender tells when the queue has logged.
            MemoryAppender logged = new MemoryAppender();
            // Adds a console appender to the entry assembly's repository.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            // Adds the memory appender alongside the console one, so each entry reaches both.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), logged);

            string connString = SqlConfigManager.GetValue("connstring");
            Console.WriteLine("GetValue(\"connstring\"): " + connString);
            // Drops and recreates the table and the procedure in one call with several statements,
            // so every run starts from an empty table.
            MySqlExecutor.ExecuteNonQuery(connString, "DROP TABLE IF EXISTS example; DROP PROCEDURE IF EXISTS example_add;"
                + "CREATE TABLE example (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100));"
                + "CREATE PROCEDURE example_add(IN p_name VARCHAR(100)) INSERT INTO example (name) VALUES (p_name);");

            // The apostrophe needs no escaping because the name is bound as a parameter.
            Console.WriteLine("ExecuteNonQuery text: " + MySqlExecutor.ExecuteNonQuery(connString, Insert, Name("O'Brien")));
            // The procedure's parameter is p_name, without @, matching the name declared by CREATE
            // PROCEDURE above.
            Console.WriteLine("ExecuteNonQuery procedure: " + MySqlExecutor.ExecuteNonQuery(connString, CommandType.StoredProcedure, "example_add",
                new MySqlParameter("p_name", MySqlDbType.VarChar) { Value = "procedure" }));
            using (MySqlConnection conn = new MySqlConnection(connString))
            {
                // The connection is never opened here. The printed state shows whether the call
                // left it open.
                Console.WriteLine("ExecuteNonQuery on a closed connection: " + MySqlExecutor.ExecuteNonQuery(conn, CommandType.Text, Insert, Name("connection"))
                    + ", the connection is now " + conn.State);
                // BeginTransaction needs an open connection, so this line relies on the call above
                // having left it open.
                MySqlTransaction trans = conn.BeginTransaction();
                Console.WriteLine("ExecuteNonQuery in a transaction: " + MySqlExecutor.ExecuteNonQuery(trans, CommandType.Text, Insert, Name("rolled back")));
                // After the rollback, the count below is 3: O'Brien, procedure and connection.
                trans.Rollback();
            }
            Console.WriteLine("ExecuteScalar, rows after the rollback: " + MySqlExecutor.ExecuteScalar(connString, CommandType.Text, "SELECT COUNT(*) FROM example"));
            PrintRows(connString, "ExecuteReader");
            // Two statements give two tables: the three names, then one row holding the count.
            DataSet ds = MySqlExecutor.ExecuteDataset(connString, "SELECT name FROM example; SELECT COUNT(*) FROM example");
            Console.WriteLine("ExecuteDataset: " + ds.Tables.Count + " tables, of " + ds.Tables[0].Rows.Count + " and " + ds.Tables[1].Rows.Count + " rows");
            // The 30 is the timeout argument. The first table holds the single row named
            // "procedure". The second holds MAX(id), which is 3 here because the rolled-back row
            // is not kept.
            ds = MySqlExecutor.ExecuteDataSet(connString, CommandType.Text, "SELECT name FROM example WHERE name = @name; SELECT MAX(id) FROM example", 30, Name("procedure"));
            Console.WriteLine("ExecuteDataSet with a timeout: " + ds.Tables.Count + " tables, first value " + ds.Tables[0].Rows[0][0] + ", then " + ds.Tables[1].Rows[0][0]);

            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, Insert, Name("queued text"));
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.StoredProcedure, "example_add", new MySqlParameter("p_name", MySqlDbType.VarChar) { Value = "queued procedure" });
            // The table is missing, so this command fails on the queue's thread and not here.
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "INSERT INTO example_missing (name) VALUES (@name)", Name("broken"));
            // This command has no parameters, so it is passed with no parameter arguments.
            MySqlExecutor.AsyncExecuteNonQuery(connString, CommandType.Text, "UPDATE example SET name = UPPER(name)");
            Console.WriteLine("AsyncExecuteNonQuery: four commands queued");
            Stopwatch watch = Stopwatch.StartNew();
            // The loop stops at the first logged entry or after 30 seconds, whichever comes first.
            // After a timeout the rows are printed anyway.
            while (logged.GetEvents().Length == 0 && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            // The printed names show which queued commands had run by then. The broken insert adds
            // no row.
            PrintRows(connString, "after the queue");
        }
    }
}
