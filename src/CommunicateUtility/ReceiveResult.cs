namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// 受信結果
    /// </summary>
    public enum ReceiveResult
    {
        /// <summary>
        /// 正常終了
        /// </summary>
        success = 0,
        /// <summary>
        /// 受信エラー
        /// </summary>
        readError,
        /// <summary>
        /// ターゲット側でエラー発生
        /// </summary>
        tergetErrorSend,
        /// <summary>
        /// 返信フォーマット異常
        /// </summary>
        tergetSendFormatError,
        /// <summary>
        /// タイムアウト
        /// </summary>
        readTimeout,
        /// <summary>
        /// 想定外のエラー
        /// </summary>
        unexpectedError,
        /// <summary>
        /// アップデート完了
        /// </summary>
        updateEnd,
        /// <summary>
        /// 書き込みタイムアウト
        /// </summary>
        writeTimeout
    }
}
