namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// 画面更新種別
    /// </summary>
    public enum VTProgressType
    {
        /// <summary>
        /// 全体プログレスバー上限値変更のみ
        /// </summary>
        DataInitialize = 0,

        /// <summary>
        /// 転送プログレスバー上限値変更のみ
        /// </summary>
        FileInitialize,

        /// <summary>
        /// プログレス・ステップバー移動(移動量指定)
        /// </summary>
        progress,

        /// <summary>
        /// 全体プログレスバー上限値変更 + プログレスバー移動
        /// </summary>
        DataProgress,

        /// <summary>
        /// 転送プログレスバー上限値変更 + プログレスバー移動
        /// </summary>
        FileProgress,

        /// <summary>
        /// ステップバー進める
        /// </summary>
        step,

        /// <summary>
        /// GUI終了
        /// </summary>
        Exit,

        /// <summary>
        /// GUI終了(再起動ボタン選択済み)
        /// </summary>
        Restart,

        /// <summary>
        /// プログレス強制移動
        /// </summary>
        Update,
    }
}
