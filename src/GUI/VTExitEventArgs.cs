namespace Jp.Co.Sony.VersionupTool.GUI {
    /// <summary>
    /// VERSION UP TOOL終了時に投げるイベント
    /// </summary>
    public class VTExitEventArgs {
        public VTExitEventArgs() {

        }
    }
}
