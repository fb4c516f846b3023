using System;

namespace Jp.Co.Sony.VersionupTool.LogUtility
{
    /// <summary>
    /// ロガー定義
    /// </summary>
    public interface IVTLogger : IDisposable
    {
        /// <summary>
        /// ロガー定義
        /// </summary>
        /// <param name="message">出力メッセージ</param>
        void debug(string message);
        void debug(string message, Exception e);

        /// <summary>
        /// ロガー定義
        /// </summary>
        /// <param name="message">出力メッセージ</param>
        void info(string message);
        void info(string message, Exception e);

        /// <summary>
        /// ロガー定義
        /// </summary>
        /// <param name="message">出力メッセージ</param>
        void warn(string message);
        void warn(string message, Exception e);

        /// <summary>
        /// ロガー定義
        /// </summary>
        /// <param name="message">出力メッセージ</param>
        void fatal(string message);
        void fatal(string message, Exception e);
    }
}
