namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// レンズバイナリのブロックID
    /// </summary>
    enum VTLensBlockIdType
    {
        /// <summary>
        /// imepro ブロック
        /// </summary>
        Imepro = 1,
    }
}
