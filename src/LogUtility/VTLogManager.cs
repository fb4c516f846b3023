/*
 * Writes the tool's log. One static switch, set by initialize, decides whether anything is
 * written. Per-class loggers tag each line with a class name, and method loggers write start and
 * end lines around a using block. Every line goes through write, which formats it and appends it
 * to vtlog.log under a process-wide lock. The switch is read on each write, so loggers created
 * before initialize still obey it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Jp.Co.Sony.VersionupTool.LogUtility
{
    /// <summary>
    /// ログ管理
    /// 有効時はカレントフォルダの vtlog.log へ 1 行ずつ追記する
    /// </summary>
    public class VTLogManager
    {
        /// <summary>
        /// ログファイル名
        /// </summary>
        private const string LOG_FILE = "vtlog.log";

        /// <summary>
        /// 書き込み排他用
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// ログ出力有無
        /// </summary>
        private static bool _isEnabled;

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="isEnabled">true=ログ出力する</param>
        public static void initialize(bool isEnabled)
        {
            // Until this is called the flag stays false, so nothing is logged.
            _isEnabled = isEnabled;
        }

        /// <summary>
        /// クラスのロガー取得
        /// </summary>
        /// <param name="type">出力元クラス</param>
        /// <returns>ロガー</returns>
        public static IVTLogger getLogger(Type type)
        {
            // Only the simple type name is used, so classes with equal names in different
            // namespaces log under the same label.
            return new VTLogger(type.Name);
        }

        /// <summary>
        /// メソッドの開始・終了ロガー取得
        /// </summary>
        /// <param name="log">出力元クラスのロガー</param>
        /// <returns>Dispose で終了を出力するオブジェクト</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IDisposable getMethodLogger(IVTLogger log)
        {
            // Frame 1 is the caller because NoInlining keeps this method in its own frame; the
            // stack walk is skipped when logging is off, since those lines would be discarded
            // anyway.
            string method = _isEnabled ? new StackFrame(1).GetMethod().Name : null;
            return new VTMethodLogger(log, method);
        }

        /// <summary>
        /// 1 行出力
        /// </summary>
        private static void write(string level, string name, string message, Exception e)
        {
            if (!_isEnabled)
            {
                return;
            }
            // Each line holds the time to the millisecond, then the level padded to five
            // characters ("INFO" becomes "INFO "), then the thread id in brackets, the class name
            // and the message. A space and the exception text follow only when an exception is
            // given, and a line break ends the line.
            string line = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1,-5} [{2}] {3} - {4}{5}{6}{7}",
                DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, name, message,
                (e == null) ? "" : " ", e, Environment.NewLine);
            // The lock keeps lines from the UI thread and worker threads from interleaving; the
            // relative file name resolves against the current directory, and each call opens,
            // appends and closes the file.
            lock (_lock)
            {
                File.AppendAllText(LOG_FILE, line);
            }
        }

        /// <summary>
        /// クラス毎のロガー
        /// </summary>
        private class VTLogger : IVTLogger
        {
            private string _name;

            public VTLogger(string name)
            {
                _name = name;
            }

            public void debug(string message) { write("DEBUG", _name, message, null); }
            public void debug(string message, Exception e) { write("DEBUG", _name, message, e); }
            public void info(string message) { write("INFO", _name, message, null); }
            public void info(string message, Exception e) { write("INFO", _name, message, e); }
            public void warn(string message) { write("WARN", _name, message, null); }
            public void warn(string message, Exception e) { write("WARN", _name, message, e); }
            public void fatal(string message) { write("FATAL", _name, message, null); }
            public void fatal(string message, Exception e) { write("FATAL", _name, message, e); }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// メソッドの開始・終了ロガー
        /// </summary>
        private class VTMethodLogger : IDisposable
        {
            private IVTLogger _log;
            private string _method;

            public VTMethodLogger(IVTLogger log, string method)
            {
                _log = log;
                _method = method;
                _log.debug(_method + " start");
            }

            public void Dispose()
            {
                _log.debug(_method + " end");
            }
        }
    }
}
