namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// 例外終了時のコールバック定義
    /// </summary>
    /// <param name="e"></param>
    public delegate void ApplicationExitCallBackDelegate(VTExitEventArgs e);
}
