#define DEBUG
using System;
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using System.Linq.Expressions;

namespace EvveLor
{
    public class LogFileServer
    {

        private int MAX_LOGS = 5;
        private String currentFile = "";
        private String currentDate = "";
        private Thread thread = null;
        private Thread threadClearLogs = null;
        private bool bStop = false;
        private ConcurrentQueue<String> logQueue = new ConcurrentQueue<string>();
        private readonly object queuelock = new Object();
        private EventWaitHandle handleNotify = null;
        private EventWaitHandle handleNotifyClearLogs = null;
        /// <summary>
        /// Logs live under the application base directory, which is created when the first instance
        /// is built.
        /// </summary>
        private String logsdir = System.AppDomain.CurrentDomain.BaseDirectory + "\\logs\\";
        public LogFileServer()
        {
            // The file name carries the start time, on a 24-hour clock so names sort by time, and
            // the process id, so each run writes its own file.
            currentFile = System.IO.Path.GetFileNameWithoutExtension(System.AppDomain.CurrentDomain.FriendlyName) + "-" + System.DateTime.Now.ToString("[yyyy-MM-dd HH-mm-ss]") + "-" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + ".log";
            System.IO.Directory.CreateDirectory(logsdir);

            handleNotify = new EventWaitHandle(false, EventResetMode.ManualReset);
            handleNotifyClearLogs = new EventWaitHandle(false, EventResetMode.ManualReset);
            Start();
        }
        ~LogFileServer()
        {
            if (handleNotify != null)
            {
                handleNotify.Dispose();
                handleNotify = null;
            }
            if (handleNotifyClearLogs != null)
            {
                handleNotifyClearLogs.Dispose();
                handleNotifyClearLogs = null;
            }
        }

        private void LogThread()
        {
            // Drains the whole queue, then sleeps until AddLog signals. The event is manual-reset
            // and is reset only after the wait, so an entry queued between draining and resetting
            // waits until the next AddLog call, or until Stop, after which the queue is drained
            // once more before the thread ends.
            WaitHandle[] waitHandles = { handleNotify };
            while (true)
            {
                if (!logQueue.IsEmpty)
                {
                    using (StreamWriter logwriter = System.IO.File.AppendText(logsdir + currentFile))
                    {
                        while (!logQueue.IsEmpty)
                        {
                            string newlog = string.Empty;
                            if (logQueue.TryDequeue(out newlog))
                            {
                                logwriter.WriteLine(newlog);
                            }
                        }
                        logwriter.Flush();
                    }
                }
                if (bStop)
                    break;
                WaitHandle.WaitAll(waitHandles);
                handleNotify.Reset();
                continue;
            }
        }

        private void ClearLogsThread()
        {
            WaitHandle[] waitHandles = { handleNotifyClearLogs };
            while (!bStop)
            {
                // The key changes every hour, so old files are pruned at most hourly, and
                // otherwise at least every 12 hours through the wait timeout.
                var today = System.DateTime.Now.ToString("[yyyy-MM-dd HH]");
                if (today != currentDate)
                {
                    currentDate = today;
                    string[] filePaths = Directory.GetFiles(logsdir, System.IO.Path.GetFileNameWithoutExtension(System.AppDomain.CurrentDomain.FriendlyName) + "*.log");
                    List<string> _filePaths = new List<string>(filePaths);
                    // Names begin with the same prefix followed by the start time, so the reverse
                    // sort puts the newest first; the first MAX_LOGS files are kept and the rest
                    // deleted.
                    _filePaths.Sort();
                    _filePaths.Reverse();
                    if (_filePaths.Count > MAX_LOGS)
                    {
                        _filePaths.RemoveRange(0, MAX_LOGS);
                        for (int i = 0; i < _filePaths.Count; i++)
                        {
                            try
                            {
                                Console.Out.WriteLine("[ DELETING ] " + _filePaths[i]);
                                File.Delete(_filePaths[i]);
                            }
                            catch (Exception ex)
                            {
                                Console.Out.WriteLine(ex.ToString());
                            }
                        }
                    }
                }
                // The wait returns after 12 hours or when Stop sets the event.
                WaitHandle.WaitAll(waitHandles, 12 * 60 * 60 * 1000);
                handleNotifyClearLogs.Reset();
            }
        }

        public void Start()
        {
            if (threadClearLogs == null)
            {
                threadClearLogs = new Thread(new System.Threading.ThreadStart(ClearLogsThread));
                threadClearLogs.Start();
            }

            if (thread == null)
            {
                bStop = false;
                thread = new Thread(new System.Threading.ThreadStart(LogThread));
                thread.Start();
            }
        }

        public void Stop()
        {
            if (thread != null)
            {
                if (handleNotify != null)
                {
                    // Both threads share one bStop flag, so each thread is stopped and joined in
                    // turn before the flag is cleared again.
                    bStop = true;
                    handleNotify.Set();
                    thread.Join();
                    bStop = false;
                }
                else
                {
                    thread.Abort();
                }
            }
            if (threadClearLogs != null)
            {
                if (handleNotifyClearLogs != null)
                {
                    bStop = true;
                    handleNotifyClearLogs.Set();
                    threadClearLogs.Join();
                    bStop = false;
                }
                else
                {
                    threadClearLogs.Abort();
                }
            }
        }

        /// <summary>
        /// Only queues and signals; the write itself happens on the log thread. Once the handle is
        /// gone, messages are dropped.
        /// </summary>
        public void AddLog(string log)
        {
            if (handleNotify != null)
            {
                logQueue.Enqueue(log);
                handleNotify.Set();
            }
        }
    }

    public class Log
    {
        public static LogFileServer LogServer = new LogFileServer();

        /// <summary>
        /// Syslog severity: a message is kept only when its level is no higher than LogLevel, so
        /// the default of 6 drops Debug (7).
        /// </summary>
        public static int LogLevel { get; set; } = 6;

        static Log()
        {
            TextWriterTraceListener consoleListener = new TextWriterTraceListener(Console.Out);
            System.Diagnostics.Debug.Listeners.Add(consoleListener);
        }

        // Ref:
        // https://www.loggly.com/docs/syslog-log-levels/
        // Level	Severity       (Strictly use syslog "Severity" rather than syslog "Level")
        // 0	Emergency:	system is unusable <- logging项目里是无法 使用的Level
        // 1	Alert:	action must be taken immediately <- logging项目里是无法 使用的Level
        // 2	Critical:	critical conditions
        // 3	Error:	error conditions
        // 4	Warning:	warning conditions
        // 5	Notice:	normal, but significant, condition <- logging项目里是无法 使用的Level
        // 6	Informational:	informational message
        // 7	Debug:	debug-level message


        /// <summary>
        /// 记录线程同步信息,线程互斥信息等
        /// </summary>
        public static void Debug(string strLog)
        {


            // Console echo is driven by the config flag verbose=1 and is independent of LogLevel.
            if ((Service.Config.DebugOptions.ContainsKey("verbose") && (Service.Config.DebugOptions["verbose"] == "1")))
            {
                System.Diagnostics.Debug.WriteLine("[ DEBUG ] " + strLog);
            }

            if (LogLevel >= 7)
            {
                string sectime = System.DateTime.Now.ToString("[yyyy-MM-dd hh-mm-ss] ");
                LogServer.AddLog(sectime + "[ DEBUG ] " + strLog);
            }
        }

        /// <summary>
        /// 记录所有事物处理信息，如用户登录，数据指令等
        /// </summary>
        public static void Info(string strLog)
        {
            if (LogLevel >= 6)
            {
                Write(2, 6, strLog);
                string sectime = System.DateTime.Now.ToString("[yyyy-MM-dd hh-mm-ss] ");
                Console.Out.WriteLine(sectime + "[ INFO ] " + strLog);
            }
        }

        /// <summary>
        /// 警告事件,但不会产生错误
        /// </summary>
        public static void Warning(string strLog)
        {
            if (LogLevel >= 4)
            {
                Write(2, 4, strLog);
                string sectime = System.DateTime.Now.ToString("[yyyy-MM-dd hh-mm-ss] ");
                Console.Out.WriteLine(sectime + "[ WARNING ] " + strLog);
            }
        }

        /// <summary>
        /// 记录错误事件
        /// </summary>
        public static void Error(string strLog)
        {
            // Error bypasses the LogLevel check for console output, but Write still filters it by
            // level.
            Write(2, 3, strLog);
            string sectime = System.DateTime.Now.ToString("[yyyy-MM-dd hh-mm-ss] ");
            Console.Out.WriteLine(sectime + "[ ERROR ] " + strLog);
        }

        public static void Write(int src, int level, string str)
        {
            if (LogLevel < level) return;

            // Every call opens the main database to read the vdom list, then writes the message
            // into each domain's WELNEVIK_<name> database; domains whose database cannot be opened
            // are skipped.
            Database db_main = new Database();
            if ( db_main.Connect(Service.Config.DbName) == false) return;

            List<Dictionary<string, string>> db_domainList = db_main.ReadRecords("vdom");
            db_main.Dispose();
            foreach (Dictionary<string, string> g in db_domainList)
            {
                Database db = new Database();
                string subDbName = string.Format("WELNEVIK_{0}", g["name"]);

                if (db.Connect(subDbName))
                {
                    db.Log(src, level, str);
                    db.Dispose();
                }
            }
        }
       
    }

}
