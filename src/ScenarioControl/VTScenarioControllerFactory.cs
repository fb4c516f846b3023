/*
 * Creates the two scenario controllers and returns each one through IVTScenarioController, so
 * callers choose the preparation or main scenario without naming a concrete class. Each call
 * builds a new instance.
 */
namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// シナリオコントローラークラスファクトリークラス
    /// </summary>
    public class VTScenarioControllerFactory
    {

        /// <summary>
        /// 更新準備コントローラの生成
        /// </summary>
        /// <returns>VTUpdatePreparationController インスタンス</returns>
        static public IVTScenarioController createPreparationControl()
        {
            IVTScenarioController obj = new VTUpdatePreparationController();
            return obj;
        }

        /// <summary>
        /// メインシナリオコントローラの生成
        /// </summary>
        /// <returns></returns>
        static public IVTScenarioController createMain()
        {
            IVTScenarioController obj = new VTMainUpdateController();
            return obj;
        }
    }
}
