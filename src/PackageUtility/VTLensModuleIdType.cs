namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// imepro ブロック内のモジュールID
    /// </summary>
    enum VTLensModuleIdType
    {
        /// <summary>
        /// レンズファームウェア
        /// </summary>
        LensFirm = 1,
    }
}
