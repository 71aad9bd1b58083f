/*
 * Runs MySQL commands either at once, against a connection string, a connection or a transaction,
 * or later through a static queue. AsyncExecuteNonQuery only wraps its arguments in a
 * NonQuerySqlRequest and enqueues it. The queue was built with NonQuerySqlDequeueAction as its
 * callback over arrays of requests; that callback groups the requests by connection string and
 * runs them through the ExecuteNonQuery overload that takes a connection. Every synchronous method
 * goes through PrepareCommand, which opens the connection, binds the command and rewrites string
 * parameter values. Each method clears the command's parameters after it runs, then returns the
 * count, scalar, reader or DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using lorvovel.MobileServer.Common;
using lorvovel.MobileServer.Log;

namespace lorvovel.MobileServer.MySql
{
    /// <summary>
    /// MySql执行类
    /// </summary>
    public class MySqlExecutor
    {
        /// <summary>
        /// Logger that receives NonQuerySqlDequeueAction1's method log as JSON, and only when some
        /// step in that batch threw.
        /// </summary>
        private static log4net.ILog _tracing = log4net.LogManager.GetLogger(typeof(MySqlExecutor));
        /// <summary>
        /// Shared by every caller in the process. AsyncExecuteNonQuery returns nothing, and
        /// NonQuerySqlDequeueAction catches and logs its own exceptions. Callers who queue work
        /// therefore never see a row count or an SQL error.
        /// </summary>
        private static LazyQueue<NonQuerySqlRequest> _queueNonQuerySql = new LazyQueue<NonQuerySqlRequest>("MySqlExecutor.NonQuerySqlQueue", 20, 1000, NonQuerySqlDequeueAction);



        /// <summary>
        /// Turns every request into SQL text and concatenates all text bound for the same
        /// connection string. Each group then runs in one MySqlHelper.ExecuteNonQuery call. Stored
        /// procedures become call statements with their parameter values written inline as
        /// literals.
        /// </summary>
        internal static void NonQuerySqlDequeueAction1(NonQuerySqlRequest[] nonQuerySqlRequests)
        {
            using (MethodLog mlog = MethodLog.EntryMethod("批量执行sql,请求数量:" + nonQuerySqlRequests.Length))
            {
                // Stays true only while nothing throws. The finally block writes the log to
                // _tracing only once this is false, so a batch that throws nothing produces no
                // entry.
                bool isInfoLog = true;
                try
                {
                    // Keyed by connection string; the value is the growing script of
                    // ';'-terminated statements for that connection.
                    Dictionary<string, string> dicSql = new Dictionary<string, string>();
                    foreach (NonQuerySqlRequest nonQuerySqlRequest in nonQuerySqlRequests)
                    {
                        try
                        {
                            // Every other command type is treated as plain text, and its
                            // Parameters are not read.
                            if (nonQuerySqlRequest.CommandType == CommandType.StoredProcedure)
                            {
                                //处理存储过程,直接拼成"call procname(param1,param2n);";
                                StringBuilder sb = new StringBuilder();
                                // Example: procedure p with a VarChar value x and an Int32 value 5
                                // builds call p('x',5); and with no parameters it builds call p();
                                sb.Append("call ");
                                sb.Append(nonQuerySqlRequest.CommandText);
                                sb.Append("(");
                                // Null or empty Parameters gives an empty argument list.
                                if (nonQuerySqlRequest.Parameters != null && nonQuerySqlRequest.Parameters.Length > 0)
                                {
                                    for (int i = 0; i < nonQuerySqlRequest.Parameters.Length; i++)
                                    {
                                        // These types are quoted and passed through
                                        // MySqlHelper.EscapeString after Convert.ToString.
                                        // DateTime and Timestamp are quoted here, though
                                        // PrepareCommand's string list leaves them out.
                                        if (nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.VarChar
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.String
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.Text
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.TinyText
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.VarString
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.Timestamp
                                            || nonQuerySqlRequest.Parameters[i].MySqlDbType == MySqlDbType.DateTime)
                                        {
                                            sb.Append("'");
                                            sb.Append(MySqlHelper.EscapeString(Convert.ToString(nonQuerySqlRequest.Parameters[i].Value)));
                                            // The comma is written together with the closing
                                            // quote, so the last quoted value gets only the quote.
                                            if (i < nonQuerySqlRequest.Parameters.Length - 1)
                                            {
                                                sb.Append("',");
                                            }
                                            else
                                            {
                                                sb.Append("'");
                                            }
                                        }
                                        else
                                        {
                                            // Other types go in unquoted via
                                            // StringBuilder.Append(object), which writes the
                                            // value's ToString text; a null value appends nothing.
                                            sb.Append(nonQuerySqlRequest.Parameters[i].Value);
                                            if (i < nonQuerySqlRequest.Parameters.Length - 1)
                                            {
                                                sb.Append(",");
                                            }
                                        }
                                    }
                                }
                                sb.Append(");");

                                // Each call statement already ends in ';', so appending keeps the
                                // group a valid multi-statement script.
                                if (dicSql.ContainsKey(nonQuerySqlRequest.ConnString))
                                {
                                    dicSql[nonQuerySqlRequest.ConnString] += sb.ToString();
                                }
                                else
                                {
                                    dicSql.Add(nonQuerySqlRequest.ConnString, sb.ToString());
                                }
                            }
                            else
                            {
                                //普通sql语句
                                if (dicSql.ContainsKey(nonQuerySqlRequest.ConnString))
                                {
                                    dicSql[nonQuerySqlRequest.ConnString] += nonQuerySqlRequest.CommandText.EndsWith(";") ? nonQuerySqlRequest.CommandText : (nonQuerySqlRequest.CommandText + ";");//确保sql语句以';'结束。避免在组合的时候语法错误
                                }
                                else
                                {
                                    dicSql.Add(nonQuerySqlRequest.ConnString, nonQuerySqlRequest.CommandText.EndsWith(";") ? nonQuerySqlRequest.CommandText : (nonQuerySqlRequest.CommandText + ";"));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A request that cannot be turned into text is dropped from the batch,
                            // and the other requests still run.
                            mlog.AddWarnSubLog(ex);
                            isInfoLog = false;
                        }
                    }
                    foreach (string connstring in dicSql.Keys)
                    {
                        string log = "";
                        try
                        {
                            log = dicSql[connstring];
                            // One round trip per connection string. If it fails, the warning is
                            // logged and the next group still runs.
                            MySqlHelper.ExecuteNonQuery(connstring, log);
                        }
                        catch (Exception ex)
                        {
                            mlog.AddWarnSubLog(ex);
                            isInfoLog = false;
                        }
                        finally
                        {
                            // Runs whether or not the group succeeded. log holds the script, or is
                            // empty if the dictionary lookup itself threw.
                            mlog.AddDebugSubLog("完成执行连接" + connstring + "上的sql:" + log);
                        }
                    }
                }
                catch (Exception ex)
                {
                    mlog.CatchException(ex);
                    isInfoLog = false;
                }
                finally
                {
                    if (!isInfoLog)
                    {
                        mlog.ExitMethod();
                        _tracing.Info(mlog.ToJSON());
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the requests into three per-connection-string groups and runs them in a fixed
        /// order: all stored procedures, then parameterized text, then plain text. As a result,
        /// requests of different kinds do not run in the order they were queued. Requests whose
        /// CommandType is neither StoredProcedure nor Text go into no group and never run. Each
        /// request has its own try block, so one failure is logged and the rest carry on.
        /// </summary>
        internal static void NonQuerySqlDequeueAction(NonQuerySqlRequest[] nonQuerySqlRequests)
        {
            using (MethodLog mlog = MethodLog.EntryMethod("批量执行命令,数量:" + nonQuerySqlRequests.Length, false))
            {
                //将相同连接字符串的sql语句归在一起,逐条执行
                //将相同连接字符串的带参数的execute执行命令拼在一起
                Dictionary<string, List<string>> dicSqls = new Dictionary<string, List<string>>();
                // Procedures and parameterized text keep one entry per request, so that their
                // MySqlParameter arrays can be bound as real command parameters.
                Dictionary<string, List<NonQuerySqlRequest>> dicSps = new Dictionary<string, List<NonQuerySqlRequest>>();
                Dictionary<string, List<NonQuerySqlRequest>> dicSqlsWithParams = new Dictionary<string, List<NonQuerySqlRequest>>();
                try
                {
                    foreach (NonQuerySqlRequest nonQuerySqlRequest in nonQuerySqlRequests)
                    {
                        try
                        {
                            if (nonQuerySqlRequest.CommandType == CommandType.StoredProcedure)
                            {
                                if (dicSps.ContainsKey(nonQuerySqlRequest.ConnString))
                                {
                                    dicSps[nonQuerySqlRequest.ConnString].Add(nonQuerySqlRequest);
                                }
                                else
                                {
                                    List<NonQuerySqlRequest> list = new List<NonQuerySqlRequest>();
                                    list.Add(nonQuerySqlRequest);
                                    dicSps.Add(nonQuerySqlRequest.ConnString, list);
                                }
                            }
                            else if (nonQuerySqlRequest.CommandType == CommandType.Text)
                            {
                                // Text with at least one parameter keeps its request, so that its
                                // parameters are bound; parameterless text keeps only its SQL.
                                if (nonQuerySqlRequest.Parameters != null && nonQuerySqlRequest.Parameters.Length > 0)
                                {
                                    if (dicSqlsWithParams.ContainsKey(nonQuerySqlRequest.ConnString))
                                    {
                                        dicSqlsWithParams[nonQuerySqlRequest.ConnString].Add(nonQuerySqlRequest);
                                    }
                                    else
                                    {
                                        List<NonQuerySqlRequest> list = new List<NonQuerySqlRequest>();
                                        list.Add(nonQuerySqlRequest);
                                        dicSqlsWithParams.Add(nonQuerySqlRequest.ConnString, list);
                                    }
                                }
                                else
                                {
                                    // Example: texts a and b; on the same connection string become
                                    // the list a; b;
                                    if (dicSqls.ContainsKey(nonQuerySqlRequest.ConnString))
                                    {
                                        dicSqls[nonQuerySqlRequest.ConnString].Add(nonQuerySqlRequest.CommandText.EndsWith(";") ? nonQuerySqlRequest.CommandText : nonQuerySqlRequest.CommandText + ";");//确保sql语句以';'结束
                                    }
                                    else
                                    {
                                        dicSqls.Add(nonQuerySqlRequest.ConnString, new List<string> { nonQuerySqlRequest.CommandText.EndsWith(";") ? nonQuerySqlRequest.CommandText : nonQuerySqlRequest.CommandText + ";" });
                                    }
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            // A request that fails to sort is logged with its connection string
                            // and text, and is left out of the batch.
                            mlog.AddErrorSubLog("整理执行命令时发生异常,connstring:" + nonQuerySqlRequest.ConnString + ",sql:" + nonQuerySqlRequest.CommandText, ex1);
                        }
                    }

                    //执行存储,避免在存储过程内部执行过长的sql语句，导致socket连接执行总超时的情况
                    foreach (string connstring in dicSps.Keys)
                    {
                        // One connection per connection string is reused for every procedure in
                        // its group. PrepareCommand opens it on the first call, later calls find
                        // it already open, and the using block closes it after the group.
                        using (MySqlConnection conn = new MySqlConnection(connstring))
                        {
                            foreach (NonQuerySqlRequest sp in dicSps[connstring])
                            {
                                //分析存储过程的处理
                                try
                                {
                                    // Goes through the public connection overload, so the
                                    // parameters pass through PrepareCommand's string rewriting.
                                    MySqlExecutor.ExecuteNonQuery(conn, CommandType.StoredProcedure, sp.CommandText, sp.Parameters);
                                }
                                catch (Exception ex1)
                                {
                                    // Only this procedure is logged as failed; the loop moves on
                                    // to the next procedure on the same connection object.
                                    mlog.CatchException(string.Format("执行命令队列中的存储过程时发生异常,connstring:{0},{1}", connstring, sp.CommandText), ex1);
                                }
                            }
                        }

                    }

                    //执行带参数的sql语句
                    foreach (string connstring in dicSqlsWithParams.Keys)
                    {
                        // Same connection reuse as the procedure group: opened on first use,
                        // closed when the group is done.
                        using (MySqlConnection conn = new MySqlConnection(connstring))
                        {
                            foreach (NonQuerySqlRequest sqlWithParams in dicSqlsWithParams[connstring])
                            {
                                try
                                {
                                    MySqlExecutor.ExecuteNonQuery(conn, CommandType.Text, sqlWithParams.CommandText, sqlWithParams.Parameters);
                                }
                                catch (Exception ex1)
                                {
                                    mlog.CatchException(string.Format("执行命令队列中的带命令参数的sql语句时发生异常,connstring:{0},{1}", connstring, sqlWithParams.CommandText), ex1);
                                }
                            }
                        }

                    }

                    //分别执行所有sql语句
                    foreach (string connstring in dicSqls.Keys)
                    {
                        // Same connection reuse as the other groups. Each statement runs as its
                        // own command, so one that fails does not stop the ones after it.
                        using (MySqlConnection conn = new MySqlConnection(connstring))
                        {
                            foreach (string sql in dicSqls[connstring])
                            {
                                try
                                {
                                    MySqlExecutor.ExecuteNonQuery(conn, CommandType.Text, sql);
                                }
                                catch (Exception ex1)
                                {
                                    mlog.CatchException(string.Format("执行命令队列中的不带命令参数的sql语句时发生异常,connstring:{0},{1}", connstring, sql)
                                        , ex1);
                                }
                            }

                        }
                    }

                }
                catch (Exception ex)
                {
                    // Catches whatever escapes the inner try blocks, such as an exception raised
                    // while logging a failed request, so the batch ends in a log entry rather than
                    // an exception.
                    mlog.CatchException(ex);

                }
            }
        }

        /// <summary>
        /// Shared setup for every synchronous method. It opens the connection if it is not already
        /// open, which is why callers may pass a closed connection. It then binds the command text,
        /// command type, optional transaction and parameters. For non-null values of the string
        /// types listed, the parameter's Value is replaced in place with CommonFunction.SQLString
        /// of its text before the parameter is added. This changes the caller's MySqlParameter
        /// objects, and passing the same objects to another call runs them through again.
        /// </summary>
        private static void PrepareCommand(MySqlConnection conn, MySqlTransaction trans, MySqlCommand cmd, CommandType commandType, string commandText, MySqlParameter[] commandParms)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = commandText;
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = commandType;
            // A null array means no parameters; any entries inside the array must be non-null,
            // because msp.Value is read.
            if (commandParms != null)
            {
                foreach (MySqlParameter msp in commandParms)
                {
                    if (msp.Value != null)
                    {
                        if (msp.MySqlDbType == MySqlDbType.VarChar
                            || msp.MySqlDbType == MySqlDbType.String
                            || msp.MySqlDbType == MySqlDbType.Text
                            || msp.MySqlDbType == MySqlDbType.TinyText
                            || msp.MySqlDbType == MySqlDbType.MediumText
                            || msp.MySqlDbType == MySqlDbType.VarString)
                        {
                            msp.Value = CommonFunction.SQLString(msp.Value.ToString());
                        }
                    }
                    cmd.Parameters.Add(msp);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but it also sets CommandTimeout. Only the ExecuteDataSet
        /// overload that takes a timeout uses it, and its string rewriting must stay in step with
        /// the other overload.
        /// </summary>
        private static void PrepareCommand(MySqlConnection conn, MySqlTransaction trans, MySqlCommand cmd, CommandType commandType, string commandText, int commandTimeout, MySqlParameter[] commandParms)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = commandText;
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = commandType;
            cmd.CommandTimeout = commandTimeout;
            if (commandParms != null)
            {
                foreach (MySqlParameter msp in commandParms)
                {
                    if (msp.Value != null)
                    {
                        if (msp.MySqlDbType == MySqlDbType.VarChar
                            || msp.MySqlDbType == MySqlDbType.String
                            || msp.MySqlDbType == MySqlDbType.Text
                            || msp.MySqlDbType == MySqlDbType.TinyText
                            || msp.MySqlDbType == MySqlDbType.MediumText
                            || msp.MySqlDbType == MySqlDbType.VarString)
                        {
                            msp.Value = CommonFunction.SQLString(msp.Value.ToString());
                        }
                    }
                    cmd.Parameters.Add(msp);
                }
            }
        }

        #region 异步 语句执行方法

        /// <summary> 
        /// 异步执行语句
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        public static void AsyncExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            // The parameter array is stored by reference, not copied, so changing it after this
            // call changes what the queue later runs. This method returns before anything
            // executes.
            NonQuerySqlRequest request = new NonQuerySqlRequest() { ConnString = connectionString, CommandType = commandType, CommandText = commandText, Parameters = commandParms };
            _queueNonQuerySql.Enqueue(request);
        }

        #endregion


        #region 语句执行方法

        /// <summary> 
        /// 执行SQL语句，返回影响的记录数
        /// </summary> 
        /// <param name="connectionString">数据库连接字符串</param> 
        /// <param name="commandText">SQL语句</param> 
        /// <param name="commandParms">SQL语句执行参数</param> 
        /// <returns>影响的记录数</returns> 
        public static int ExecuteNonQuery(string connectionString, string commandText, params MySqlParameter[] commandParms)
        {
            // Shortcut for plain SQL text.
            return ExecuteNonQuery(connectionString, CommandType.Text, commandText, commandParms);
        }


        /// <summary> 
        /// 执行语句，返回影响的记录数
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果影响的记录数</returns> 
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            // Opens and disposes its own connection, so each call uses one connection and one
            // command with no transaction.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    PrepareCommand(conn, null, cmd, commandType, commandText, commandParms);
                    int val = cmd.ExecuteNonQuery();
                    if (cmd.Parameters != null)
                    {
                        // Detaches the caller's parameter objects from the finished command before
                        // it is disposed.
                        cmd.Parameters.Clear();
                    }
                    return val;
                }
            }
        }


        /// <summary> 
        /// 执行语句，返回影响的记录数
        /// </summary> 
        /// <param name="conn">连接</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果影响的记录数</returns> 
        public static int ExecuteNonQuery(MySqlConnection conn, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            // Opens the connection if needed but never closes it, so the caller owns it.
            // NonQuerySqlDequeueAction relies on this to run several requests on one connection.
            using (MySqlCommand cmd = new MySqlCommand())
            {
                PrepareCommand(conn, null, cmd, commandType, commandText, commandParms);
                int val = cmd.ExecuteNonQuery();
                if (cmd.Parameters != null)
                {
                    cmd.Parameters.Clear();
                }
                return val;
            }
        }


        /// <summary> 
        /// 执行语句，返回影响的记录数
        /// </summary> 
        /// <param name="trans">SQL事务</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果影响的记录数</returns> 
        public static int ExecuteNonQuery(MySqlTransaction trans, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                // Runs on the transaction's connection and enlists the command in that
                // transaction; committing or rolling back is left to the caller.
                PrepareCommand(trans.Connection, trans, cmd, commandType, commandText, commandParms);
                int val = cmd.ExecuteNonQuery();
                if (cmd.Parameters != null)
                {
                    cmd.Parameters.Clear();
                }
                return val;
            }
        }

        /// <summary> 
        /// 执行语句，返回结果集中的第一行第一列
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>查询到的结果集中的第一行第一列</returns> 
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            // ExecuteScalar gives the first column of the first row, or null when there are no
            // rows.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    PrepareCommand(conn, null, cmd, commandType, commandText, commandParms);
                    object objValue = cmd.ExecuteScalar();
                    if (cmd.Parameters != null)
                    {
                        cmd.Parameters.Clear();
                    }
                    return objValue;
                }
            }
        }


        /// <summary> 
        /// 返回DataReader
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果集</returns> 
        public static MySqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            // Not in a using block, because the connection must outlive this method while the
            // returned reader still reads from it.
            MySqlConnection conn = new MySqlConnection(connectionString);
            try
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    PrepareCommand(conn, null, cmd, commandType, commandText, commandParms);
                    // CloseConnection makes closing the reader close the connection, so the caller
                    // must close or dispose the reader to release the connection.
                    MySqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    if (cmd.Parameters != null)
                    {
                        cmd.Parameters.Clear();
                    }
                    return reader;
                }
            }
            catch
            {
                // If opening, binding or executing fails, no reader exists to close the
                // connection, so it is closed here before the exception is rethrown.
                conn.Close();
                throw;
            }
        }


        /// <summary> 
        /// 返回DataSet
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandText">SQL语句</param> 
        /// <param name="commandParms">SQL语句执行参数</param> 
        /// <returns>结果集</returns> 
        public static DataSet ExecuteDataset(string connectionString, string commandText, params MySqlParameter[] commandParms)
        {
            // Forwards to ExecuteDataSet with CommandType.Text.
            return ExecuteDataSet(connectionString, CommandType.Text, commandText, commandParms);
        }


        /// <summary> 
        /// 返回DataSet
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果集</returns> 
        public static DataSet ExecuteDataSet(string connectionString, CommandType commandType, string commandText, params MySqlParameter[] commandParms)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    PrepareCommand(conn, null, cmd, commandType, commandText, commandParms);
                    // The connection is already open from PrepareCommand. Fill therefore runs on
                    // it, adds one DataTable per result set and leaves it open, which is why Close
                    // follows.
                    MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    conn.Close();
                    if (cmd.Parameters != null)
                    {
                        cmd.Parameters.Clear();
                    }
                    return ds;
                }
            }
        }

        /// <summary> 
        /// 返回DataSet
        /// </summary> 
        /// <param name="connectionString">连接字符串</param> 
        /// <param name="commandType">语句或存储过程</param> 
        /// <param name="commandText">语句</param> 
        /// <param name="commandTimeout">超时时间</param> 
        /// <param name="commandParms">执行参数</param> 
        /// <returns>结果集</returns> 
        public static DataSet ExecuteDataSet(string connectionString, CommandType commandType, string commandText, int commandTimeout, params MySqlParameter[] commandParms)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    // Same as the overload above, with commandTimeout, in seconds, set on the
                    // command.
                    PrepareCommand(conn, null, cmd, commandType, commandText, commandTimeout, commandParms);
                    MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    conn.Close();
                    if (cmd.Parameters != null)
                    {
                        cmd.Parameters.Clear();
                    }
                    return ds;
                }
            }
        }
        #endregion

        /// <summary>
        /// One queued call. ConnString is the grouping key in both batch actions, so connection
        /// strings that differ only in their text, such as option order, form separate groups even
        /// for the same database.
        /// </summary>
        internal class NonQuerySqlRequest
        {
            public string ConnString { get; set; }

            public CommandType CommandType { get; set; }

            public string CommandText { get; set; }

            public MySqlParameter[] Parameters { get; set; }
        }
    }
}
