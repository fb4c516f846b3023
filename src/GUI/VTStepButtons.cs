namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// 画面ボタンの有効・無効状態
    /// </summary>
    public enum VTStepButtons
    {
        /// <summary>
        /// ボタンともに無効状態にする
        /// </summary>
        NoButtons = 0,
        /// <summary>
        /// OKのみ有効
        /// </summary>
        OK,
        /// <summary>
        /// Cancelのみ有効
        /// </summary>
        Cancel,
        /// <summary>
        /// OK&Cancelともに有効
        /// </summary>
        OKCancel,
        /// <summary>
        /// 変更しない
        /// </summary>
        NoChange
    }
}
