namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// エラー種別
    /// </summary>
    enum VTPackageErrorType
    {
        /// <summary>
        /// エラー不発生
        /// </summary>
        NoError = 0,

        /// <summary>
        /// パッケージファイルが存在しない
        /// </summary>
        EncryptoPackageNotFound = 1,

        /// <summary>
        /// パッケージのオープンエラー
        /// </summary>
        EncryptoPackageNotRead = 2,

        /// <summary>
        /// バイナリパッケージが2つ以上ある
        /// </summary>
        EncryptopackageCountOver = 3,

        /// <summary>
        /// サムチェック部読み込み失敗
        /// </summary>
        SumCheckNotRead = 4,

        /// <summary>
        /// サムチェック数値不一致
        /// </summary>
        SumCheckNoMatch = 5,

        /// <summary>
        /// B＆P版数部読み込み失敗
        /// </summary>
        BAndPVersionNotRead = 6,

        /// <summary>
        /// B＆P区分と対象機種の不一致
        /// </summary>
	    BAndPVersionFormatError = 7,

        /// <summary>
        /// バイナリ解読エラー
        /// </summary>
        DecreptoError = 8,

        /// <summary>
        /// バイナリ解凍エラー
        /// </summary>
        DecompressError,
    }
}
