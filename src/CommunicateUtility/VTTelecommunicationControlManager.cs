/*
 * Supplies the communication controller: each call returns a new VTApiSerialController, which
 * callers see only through IVTTelecommunicationControl.
 */
namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// 通信制御クラスファクトリークラス
    /// </summary>
    public class VTTelecommunicationControlManager
    {
        /// <summary>
        /// 通信制御の生成
        /// </summary>
        /// <returns>VTApiSerialController インスタンス</returns>
        static public IVTTelecommunicationControl createController()
        {
            return new VTApiSerialController();
        }
    }
}
