namespace Jp.Co.Sony.VersionupTool.GUI
{
    partial class VTMainForm
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._applicationNameLabel = new System.Windows.Forms.Label();
            this._appVersionLabel = new System.Windows.Forms.Label();
            this._stepLabels = new System.Windows.Forms.Label[11];
            this._objectEquipmentLabel = new System.Windows.Forms.Label();
            this._objectEquipmentValue = new System.Windows.Forms.Label();
            this._connectedEquipmentLabel = new System.Windows.Forms.Label();
            this._connectedEquipmentValue = new System.Windows.Forms.Label();
            this._machineVersionLabel = new System.Windows.Forms.Label();
            this._machineVersionValue = new System.Windows.Forms.Label();
            this._nextVersionLabel = new System.Windows.Forms.Label();
            this._nextVersionValue = new System.Windows.Forms.Label();
            this._updateMachineCountLabel = new System.Windows.Forms.Label();
            this._updateMachineCountValue = new System.Windows.Forms.Label();
            this._messageText = new System.Windows.Forms.TextBox();
            this._numberOfFileLabel = new System.Windows.Forms.Label();
            this._numberOfFileProgress = new System.Windows.Forms.ProgressBar();
            this._transmissionDataLabel = new System.Windows.Forms.Label();
            this._transmissionDataProgress = new System.Windows.Forms.ProgressBar();
            this._okButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            //
            // _applicationNameLabel
            //
            this._applicationNameLabel.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 14F, System.Drawing.FontStyle.Bold);
            this._applicationNameLabel.Location = new System.Drawing.Point(12, 9);
            this._applicationNameLabel.Size = new System.Drawing.Size(420, 30);
            //
            // _appVersionLabel
            //
            this._appVersionLabel.Location = new System.Drawing.Point(440, 15);
            this._appVersionLabel.Size = new System.Drawing.Size(230, 20);
            this._appVersionLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            //
            // _stepLabels
            //
            for (int i = 0; i < this._stepLabels.Length; i++)
            {
                this._stepLabels[i] = new System.Windows.Forms.Label();
                this._stepLabels[i].Location = new System.Drawing.Point(12, 50 + 32 * i);
                this._stepLabels[i].Size = new System.Drawing.Size(190, 28);
                this._stepLabels[i].BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                this._stepLabels[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                this.Controls.Add(this._stepLabels[i]);
            }
            //
            // 機器情報
            //
            this._objectEquipmentLabel.Location = new System.Drawing.Point(215, 50);
            this._objectEquipmentLabel.Size = new System.Drawing.Size(170, 20);
            this._objectEquipmentValue.Location = new System.Drawing.Point(390, 50);
            this._objectEquipmentValue.Size = new System.Drawing.Size(280, 20);
            this._connectedEquipmentLabel.Location = new System.Drawing.Point(215, 72);
            this._connectedEquipmentLabel.Size = new System.Drawing.Size(170, 20);
            this._connectedEquipmentValue.Location = new System.Drawing.Point(390, 72);
            this._connectedEquipmentValue.Size = new System.Drawing.Size(280, 20);
            this._machineVersionLabel.Location = new System.Drawing.Point(215, 94);
            this._machineVersionLabel.Size = new System.Drawing.Size(170, 20);
            this._machineVersionValue.Location = new System.Drawing.Point(390, 94);
            this._machineVersionValue.Size = new System.Drawing.Size(280, 20);
            this._nextVersionLabel.Location = new System.Drawing.Point(215, 116);
            this._nextVersionLabel.Size = new System.Drawing.Size(170, 20);
            this._nextVersionValue.Location = new System.Drawing.Point(390, 116);
            this._nextVersionValue.Size = new System.Drawing.Size(280, 20);
            this._updateMachineCountLabel.Location = new System.Drawing.Point(215, 138);
            this._updateMachineCountLabel.Size = new System.Drawing.Size(170, 20);
            this._updateMachineCountValue.Location = new System.Drawing.Point(390, 138);
            this._updateMachineCountValue.Size = new System.Drawing.Size(280, 20);
            //
            // _messageText
            //
            this._messageText.Location = new System.Drawing.Point(215, 165);
            this._messageText.Size = new System.Drawing.Size(455, 170);
            this._messageText.Multiline = true;
            this._messageText.ReadOnly = true;
            this._messageText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            //
            // プログレスバー
            //
            this._numberOfFileLabel.Location = new System.Drawing.Point(215, 345);
            this._numberOfFileLabel.Size = new System.Drawing.Size(170, 20);
            this._numberOfFileProgress.Location = new System.Drawing.Point(390, 343);
            this._numberOfFileProgress.Size = new System.Drawing.Size(280, 20);
            this._transmissionDataLabel.Location = new System.Drawing.Point(215, 372);
            this._transmissionDataLabel.Size = new System.Drawing.Size(170, 20);
            this._transmissionDataProgress.Location = new System.Drawing.Point(390, 370);
            this._transmissionDataProgress.Size = new System.Drawing.Size(280, 20);
            //
            // ボタン
            //
            this._okButton.Location = new System.Drawing.Point(450, 403);
            this._okButton.Size = new System.Drawing.Size(105, 28);
            this._okButton.Enabled = false;
            this._okButton.Click += new System.EventHandler(this.okButtonClick);
            this._cancelButton.Location = new System.Drawing.Point(565, 403);
            this._cancelButton.Size = new System.Drawing.Size(105, 28);
            this._cancelButton.Enabled = false;
            this._cancelButton.Click += new System.EventHandler(this.cancelButtonClick);
            //
            // _timer
            //
            this._timer.Interval = 100;
            this._timer.Tick += new System.EventHandler(this.timerTick);
            //
            // VTMainForm
            //
            this.ClientSize = new System.Drawing.Size(684, 443);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this._applicationNameLabel, this._appVersionLabel,
                this._objectEquipmentLabel, this._objectEquipmentValue,
                this._connectedEquipmentLabel, this._connectedEquipmentValue,
                this._machineVersionLabel, this._machineVersionValue,
                this._nextVersionLabel, this._nextVersionValue,
                this._updateMachineCountLabel, this._updateMachineCountValue,
                this._messageText,
                this._numberOfFileLabel, this._numberOfFileProgress,
                this._transmissionDataLabel, this._transmissionDataProgress,
                this._okButton, this._cancelButton });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.formLoad);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.formClosed);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label _applicationNameLabel;
        private System.Windows.Forms.Label _appVersionLabel;
        private System.Windows.Forms.Label[] _stepLabels;
        private System.Windows.Forms.Label _objectEquipmentLabel;
        private System.Windows.Forms.Label _objectEquipmentValue;
        private System.Windows.Forms.Label _connectedEquipmentLabel;
        private System.Windows.Forms.Label _connectedEquipmentValue;
        private System.Windows.Forms.Label _machineVersionLabel;
        private System.Windows.Forms.Label _machineVersionValue;
        private System.Windows.Forms.Label _nextVersionLabel;
        private System.Windows.Forms.Label _nextVersionValue;
        private System.Windows.Forms.Label _updateMachineCountLabel;
        private System.Windows.Forms.Label _updateMachineCountValue;
        private System.Windows.Forms.TextBox _messageText;
        private System.Windows.Forms.Label _numberOfFileLabel;
        private System.Windows.Forms.ProgressBar _numberOfFileProgress;
        private System.Windows.Forms.Label _transmissionDataLabel;
        private System.Windows.Forms.ProgressBar _transmissionDataProgress;
        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Timer _timer;
    }
}
