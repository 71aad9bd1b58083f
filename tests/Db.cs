using System;
using System.Diagnostics;
using System.Threading;

namespace lorvovel.MobileServer.MySql.Tests
{
    /// <summary>
    /// The connection string that sqlconfig.xml names, and the tables and procedure of the tests,
    /// made anew once a run.
    /// </summary>
    internal static class Db
    {
        public static readonly string ConnString = SqlConfigManager.GetValue("connstring");

        static Db()
        {
            MySqlExecutor.ExecuteNonQuery(ConnString,
                "DROP TABLE IF EXISTS items, queued; DROP PROCEDURE IF EXISTS add_item; DROP PROCEDURE IF EXISTS add_queued;"
                + "CREATE TABLE items (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100), qty INT);"
                + "CREATE TABLE queued (id INT AUTO_INCREMENT PRIMARY KEY, kind VARCHAR(20));"
                + "CREATE PROCEDURE add_item(IN p_name VARCHAR(100), IN p_qty INT) INSERT INTO items (name, qty) VALUES (p_name, p_qty);"
                + "CREATE PROCEDURE add_queued(IN p_kind VARCHAR(20)) INSERT INTO queued (kind) VALUES (p_kind);");
        }

        /// <summary>
        /// Polls the condition until it holds or thirty seconds have passed, and returns it.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
