namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// 画面更新処理要求
    /// </summary>
    /// <param name="sender">イベント発生者</param>
    /// <param name="e">プログレスイベントパラメータ</param>
    public delegate void VTProgressUpdate(object sender
                                        , VTProgressEventArgs e);
}
