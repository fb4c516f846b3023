namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// 受信処理のコールバック定義
    /// </summary>
    /// <param name="responce"></param>
    public delegate void ReceiveCallBack(VTReceiveEventArgs responce);
}
