/*
 * The log of one method run: its message, start and end times, elapsed milliseconds and the
 * entries added on the way, in order. Dispose ends the run if ExitMethod was not called and writes
 * the whole log as JSON to log4net: at Error level when a warning or an error entry was added,
 * otherwise at Info level only when writeInfoLog is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace lorvovel.MobileServer.Log
{
    /// <summary>
    /// 方法日志
    /// </summary>
    public class MethodLog : IDisposable
    {
        static log4net.ILog logwriter = log4net.LogManager.GetLogger(typeof(MethodLog));
        private static JsonSerializerOptions jsonOptions = new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private string _message;
        private bool _writeInfoLog;
        private DateTime _startTime = DateTime.Now;
        private DateTime? _endTime;
        private Stopwatch _stopwatch = Stopwatch.StartNew();
        private List<SubLog> _subLogs = new List<SubLog>();

        /// <summary>
        /// Starts the log of one method run, written at Info level when nothing went wrong.
        /// </summary>
        public static MethodLog EntryMethod(string message)
        {
            return EntryMethod(message, true);
        }

        /// <summary>
        /// Starts the log of one method run.
        /// </summary>
        public static MethodLog EntryMethod(string message, bool writeInfoLog)
        {
            return new MethodLog() { _message = message, _writeInfoLog = writeInfoLog };
        }

        /// <summary>
        /// Adds a debug entry.
        /// </summary>
        public void AddDebugSubLog(string message)
        {
            AddSubLog("DEBUG", message, null);
        }

        /// <summary>
        /// Adds a warning entry for the exception.
        /// </summary>
        public void AddWarnSubLog(Exception ex)
        {
            AddSubLog("WARN", ex.Message, ex);
        }

        /// <summary>
        /// Adds an error entry with its message and exception.
        /// </summary>
        public void AddErrorSubLog(string message, Exception ex)
        {
            AddSubLog("ERROR", message, ex);
        }

        /// <summary>
        /// Adds an error entry for an exception the method caught.
        /// </summary>
        public void CatchException(Exception ex)
        {
            AddSubLog("ERROR", ex.Message, ex);
        }

        /// <summary>
        /// Adds an error entry with its message for an exception the method caught.
        /// </summary>
        public void CatchException(string message, Exception ex)
        {
            AddSubLog("ERROR", message, ex);
        }

        /// <summary>
        /// Records the end of the run and its elapsed milliseconds.
        /// </summary>
        public void ExitMethod()
        {
            _stopwatch.Stop();
            _endTime = DateTime.Now;
        }

        /// <summary>
        /// The whole log as JSON.
        /// </summary>
        public string ToJSON()
        {
            return JsonSerializer.Serialize(new
            {
                Message = _message,
                StartTime = _startTime,
                EndTime = _endTime,
                ElapsedMilliseconds = _stopwatch.ElapsedMilliseconds,
                SubLogs = _subLogs
            }, jsonOptions);
        }

        /// <summary>
        /// Ends the run if it was not ended and writes the log to log4net.
        /// </summary>
        public void Dispose()
        {
            if (_endTime == null)
            {
                ExitMethod();
            }
            if (_subLogs.Exists(subLog => subLog.Level != "DEBUG"))
            {
                logwriter.Error(ToJSON());
            }
            else if (_writeInfoLog)
            {
                logwriter.Info(ToJSON());
            }
        }

        private void AddSubLog(string level, string message, Exception ex)
        {
            _subLogs.Add(new SubLog() { Level = level, Message = message, Exception = ex == null ? null : ex.ToString() });
        }

        /// <summary>
        /// One entry of the log.
        /// </summary>
        private class SubLog
        {
            public string Level { get; set; }

            public string Message { get; set; }

            public string Exception { get; set; }
        }
    }
}
