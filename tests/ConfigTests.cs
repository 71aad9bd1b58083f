/*
 * Tests SqlConfigManager against the sqlconfig.xml copy in the test output folder: the shipped
 * value, an empty string for an unknown key, a reload after a half-written file, and two hundred
 * threads making the first read of a large file. The two tests that rewrite the file put the
 * original text back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace lorvovel.MobileServer.MySql.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void GetValueServesTheShippedValueAndEmptyForAMissingKey()
        {
            Assert.Contains("Database=backend", SqlConfigManager.GetValue("connstring"));
            // A missing key gives an empty string, not null.
            Assert.Equal("", SqlConfigManager.GetValue("no such key"));
        }

        [Fact]
        public void RewrittenFileIsServedAfterAHalfWrittenOne()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "sqlconfig", "sqlconfig.xml");
            string original = File.ReadAllText(path);
            // Reads once first, so the empty file written below replaces a configuration that is
            // already loaded.
            Assert.NotEqual("", SqlConfigManager.GetValue("connstring"));
            string value = Guid.NewGuid().ToString();
            try
            {
                // The half-written file is logged and keeps the values; the next write is loaded.
                MemoryAppender appender = new MemoryAppender();
                // An entry from the logger named SqlConfigManager, caught by this appender, shows
                // that the empty file was read and rejected.
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(SqlConfigManager).Assembly), appender);
                File.WriteAllText(path, "");
                Assert.True(Db.WaitUntil(() => appender.GetEvents().Any(e => e.LoggerName == "SqlConfigManager")));
                Assert.NotEqual("", SqlConfigManager.GetValue("connstring"));
                File.WriteAllText(path, original.Replace("</sqlconfig>", "<add key=\"reloaded\" value=\"" + value + "\" /></sqlconfig>"));
                // WaitUntil polls for up to thirty seconds while the added key is picked up.
                Assert.True(Db.WaitUntil(() => SqlConfigManager.GetValue("reloaded") == value));
            }
            finally
            {
                // Puts the shipped text back so that later tests read the original values.
                File.WriteAllText(path, original);
            }
        }

        [Fact]
        public void ThreadsReadingAtFirstUseSeeTheWholeFile()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "sqlconfig", "sqlconfig.xml");
            string original = File.ReadAllText(path);
            // This copy's cache, which the other tests read, is loaded before the file grows.
            Assert.NotEqual("", SqlConfigManager.GetValue("connstring"));
            try
            {
                // Fifty thousand extra keys make the first load slow enough that readers start
                // while it runs. k49999 is the last key added.
                File.WriteAllText(path, original.Replace("</sqlconfig>", string.Concat(Enumerable.Range(0, 50000).Select(i => "<add key=\"k" + i + "\" value=\"" + i + "\" />")) + "</sqlconfig>"));
                // A fresh copy of the library: its first load is under way while later readers start.
                MethodInfo getValue = new AssemblyLoadContext(null).LoadFromAssemblyPath(typeof(SqlConfigManager).Assembly.Location)
                    .GetType(typeof(SqlConfigManager).FullName).GetMethod("GetValue");
                string[] values = new string[200];
                Thread[] readers = new Thread[values.Length];
                for (int i = 0; i < readers.Length; i++)
                {
                    int reader = i;
                    readers[i] = new Thread(() => values[reader] = (string)getValue.Invoke(null, new object[] { "k49999" }));
                    readers[i].Start();
                    // The one-millisecond pause spreads the two hundred starts across the load.
                    Thread.Sleep(1);
                }
                foreach (Thread reader in readers)
                {
                    reader.Join();
                }
                // Each reader, early or late, must get the last key's value and never an empty or
                // partial result.
                Assert.All(values, value => Assert.Equal("49999", value));
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }
    }
}
