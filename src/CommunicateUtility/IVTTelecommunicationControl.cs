using System;
using Jp.Co.Sony.VersionupTool.DeviceUtility;

namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// 通信制御某インタフェース
    /// </summary>
    public interface IVTTelecommunicationControl : IDisposable
    {
        /// <summary>
        /// 受信処理コールバックハンドラ
        /// </summary>
        event ReceiveCallBack receiveHandler;

        /// <summary>
        /// 機器へコマンド送信
        /// </summary>
        /// <param name="command">コマンド文字列</param>
        /// <returns> true -- :正常終了、 false  --:異常終了</returns>
        bool send(string command);

        /// <summary>
        /// 接続
        /// </summary>
        /// <param name="portInfo">シリアルポート情報</param>
        /// <returns> true -- :正常終了、 false  --:異常終了</returns>
        bool open(VTDeviceInfo portInfo);

        /// <summary>
        /// 切断
        /// </summary>
        /// <returns> true -- :正常終了、 false  --:異常終了</returns>
        bool close();

        /// <summary>
        /// バイナリデータ送信処理
        /// </summary>
        /// <param name="data">送信データ</param>
        /// <returns> true -- :正常終了、 false  --:異常終了</returns>
        bool binarySend(byte[] data);

        /// <summary>
        /// コールバック取得
        /// </summary>
        string receiveDump { get;}

        /// <summary>
        /// アップデートモード判定
        /// </summary>
        bool isUpdateMode { get;}
    }
}
