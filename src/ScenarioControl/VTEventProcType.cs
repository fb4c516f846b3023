namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// イベント処理分岐
    /// </summary>
    public enum VTEventProcType
    {
        ScenarioInitialize = 0,
        /// <summary>
        /// デバイス削除
        /// </summary>
        DeviceRemove = 1,
        /// <summary>
        /// デバイス追加
        /// </summary>
        DeviceConnect,
        /// <summary>
        /// デバイスノードに変化
        /// </summary>
        DeviceNodeChanged,

        NoEvent = -1
    }
}
