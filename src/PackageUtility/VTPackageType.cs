namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// パッケージ種類
    /// </summary>
    enum VTPackageType
    {
        /// <summary>
        /// バージョンアップパッケージ
        /// </summary>
        normal = 0,

        /// <summary>
        /// 暗号化済みパッケージ
        /// </summary>
        encrypto = 1
    }
}
