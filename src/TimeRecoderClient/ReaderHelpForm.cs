/*
 * A fixed-size dialog showing reader connection help text; its single button, also the Enter key,
 * closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TimeRecoderClient
{
	/// <summary>
	/// リーダーの「？」から開く、カードリーダーの接続方法の説明
	/// </summary>
	public class ReaderHelpForm : Form
	{
		private Label labelHelp;
		private Button buttonClose;

		public ReaderHelpForm() {
			InitializeComponent();
		}

		private void buttonClose_Click(object sender, EventArgs e) {
			Close();
		}

		private void InitializeComponent() {
			this.labelHelp = new Label();
			this.buttonClose = new Button();
			this.SuspendLayout();
			// 
			// labelHelp
			// 
			this.labelHelp.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.labelHelp.Location = new Point(16, 16);
			this.labelHelp.Name = "labelHelp";
			this.labelHelp.Size = new Size(388, 150);
			this.labelHelp.TabIndex = 0;
			this.labelHelp.Text = "カードリーダー（PaSoRi）をパソコンのUSBポートに接続してください。\r\n" +
				"接続しても「接続していません」のままのときは、リーダーのドライバーをインストールしてから、USBケーブルを差し直してください。";
			// 
			// buttonClose
			// 
			this.buttonClose.Location = new Point(304, 174);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new Size(100, 30);
			this.buttonClose.TabIndex = 1;
			this.buttonClose.Text = "閉じる";
			this.buttonClose.UseVisualStyleBackColor = true;
			this.buttonClose.Click += new EventHandler(this.buttonClose_Click);
			// 
			// ReaderHelpForm
			// 
			this.AcceptButton = this.buttonClose;
			this.AutoScaleDimensions = new SizeF(8F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(420, 220);
			this.Controls.Add(this.labelHelp);
			this.Controls.Add(this.buttonClose);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ReaderHelpForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "リーダーの接続";
			this.ResumeLayout(false);
		}
	}
}
