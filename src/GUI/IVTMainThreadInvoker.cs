namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// メインスレッド呼出し用インタフェース定義
    /// </summary>
    public interface IVTMainThreadInvoker
    {
        /// <summary>
        /// メインスレッドに例外を飛ばす
        /// </summary>
        /// <param name="e">例外メッセージ</param>
        void applicationExitInvoke(VTExitEventArgs e);
    }
}
