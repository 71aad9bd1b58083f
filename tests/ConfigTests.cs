using System;
using System.IO;
using System.Linq;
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
            Assert.Equal("", SqlConfigManager.GetValue("no such key"));
        }

        [Fact]
        public void RewrittenFileIsServedAfterAHalfWrittenOne()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "sqlconfig", "sqlconfig.xml");
            string original = File.ReadAllText(path);
            Assert.NotEqual("", SqlConfigManager.GetValue("connstring"));
            string value = Guid.NewGuid().ToString();
            try
            {
                // The half-written file is logged and keeps the values; the next write is loaded.
                MemoryAppender appender = new MemoryAppender();
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(SqlConfigManager).Assembly), appender);
                File.WriteAllText(path, "");
                Assert.True(Db.WaitUntil(() => appender.GetEvents().Any(e => e.LoggerName == "SqlConfigManager")));
                Assert.NotEqual("", SqlConfigManager.GetValue("connstring"));
                File.WriteAllText(path, original.Replace("</sqlconfig>", "<add key=\"reloaded\" value=\"" + value + "\" /></sqlconfig>"));
                Assert.True(Db.WaitUntil(() => SqlConfigManager.GetValue("reloaded") == value));
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }
    }
}
