namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// プログレスステップ
    /// </summary>
    public enum VTStepProgressType
    {
        /// <summary>
        /// 二重起動確認
        /// </summary>
        DoubleStartCheck = 0,
        /// <summary>
        /// バイナリパッケージ検査
        /// </summary>
        BinaryPackageCheck,
        /// <summary>
        /// 使用許諾
        /// </summary>
        LisenceAgreement,
        /// <summary>
        /// デバイスドライバー確認
        /// </summary>
        DeviceDriverCheck,
        /// <summary>
        /// USB接続チェック
        /// </summary>
        USBConnectCheck,
        /// <summary>
        /// シリアル疎通確認
        /// </summary>
        SerialConnectCheck,
        /// <summary>
        /// 電池種別選択・電源ケーブル警告
        /// </summary>
        ACTypeCheck,
        /// <summary>
        /// 機種情報確認
        /// </summary>
        MachineCheck,
        /// <summary>
        /// バージョンアップ実行開始
        /// </summary>
        ExecuteCheck,
        /// <summary>
        /// バージョンアップ実行中
        /// </summary>
        ExecuteUpdate,
        /// <summary>
        /// 機種再起動
        /// </summary>
        RebootConnection,
        /// <summary>
        /// バージョンアップ終了
        /// </summary>
        ExitUpdate,

        /// <summary>
        /// 状態遷移のないステップ
        /// </summary>
        NonStepUp = 9999,
    }
}
