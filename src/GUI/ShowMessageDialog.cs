namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// メッセージ表示処理
    /// </summary>
    /// <param name="e">メッセージ表示要求イベントパラメータ</param>
    public delegate void ShowMessageDialog(VTMessageDialogEventArgs e);
}
