/*
 * Carries the outcome of a finished data receive to event handlers. It holds a ReceiveResult and
 * the response message text, both set once in the constructor and exposed through read-only
 * properties.
 */
using System;

namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// データ受信完了イベントの情報を格納するクラス
    /// </summary>
    public class VTReceiveEventArgs : EventArgs
    {
        /// <summary>受信結果</summary>
        private ReceiveResult _result;
        /// <summary>レスポンスメッセージ</summary>
        private string _responseMessage;

        /// <summary>受信結果</summary>
        public ReceiveResult result { get { return this._result; } }
        /// <summary>レスポンスメッセージ</summary>
        public string responseMessage { get { return this._responseMessage; } }

        /// <summary>コンストラクタ</summary>
        /// <param name="result">応答結果</param>
        /// <param name="message">応答メッセージ</param>
        public VTReceiveEventArgs(ReceiveResult result, string message)
        {
            // Both values are stored exactly as passed, so a null message is later returned as
            // null by responseMessage.
            this._result = result;
            this._responseMessage = message;
        }
    }
}
