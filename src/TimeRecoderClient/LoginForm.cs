/*
 * On OK, checks that group, admin and password are filled in and posts them to ApiClientAuth. On
 * success it binds a loopback listener to port 0 to learn a free port, then posts that port with
 * the group and admin to ApiPortRegister. It then saves the IDs and port to the settings and has
 * MainForm close its socket. A null reply, an empty field or any exception shows a message and
 * leaves the dialog open with no settings written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using TimeRecoderClient.API;

namespace TimeRecoderClient
{
	/// <summary>
	/// ブラウザ接続設定：サービスにログインし、ブラウザと接続するポート番号を登録する
	/// </summary>
	public class LoginForm : Form
	{
		public static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private MainForm mainForm;
		private Label labelGroupID;
		private TextBox textBoxGroupID;
		private Label labelAdminID;
		private TextBox textBoxAdminID;
		private Label labelPassword;
		private TextBox textBoxPassword;
		private Button buttonOK;

		public LoginForm(MainForm mainForm) {
			this.mainForm = mainForm;
			InitializeComponent();
			textBoxGroupID.Text = Properties.Settings.Default.GroupID;
			textBoxAdminID.Text = Properties.Settings.Default.AdminID;
		}

		private async void buttonOK_Click(object sender, EventArgs e) {
			string groupID = textBoxGroupID.Text;
			string adminID = textBoxAdminID.Text;
			try {
				if (string.IsNullOrEmpty(groupID) || string.IsNullOrEmpty(adminID) || string.IsNullOrEmpty(textBoxPassword.Text)) {
					MessageBox.Show("グループID、管理者ID、パスワードを入力してください。");
					return;
				}
				var parameters = new Dictionary<string, string>();
				parameters["group_id"] = groupID;
				parameters["admin_id"] = adminID;
				parameters["password"] = textBoxPassword.Text;
				// A null result is the only failure signal checked; the reply itself is not used.
				if (await new ApiClientAuth().Post(parameters) == null) {
					MessageBox.Show("ログインできませんでした。グループID、管理者ID、パスワードを確認してください。");
					return;
				}

				// 空いているポートを探してサービスに登録する
				TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
				tcpListener.Start();
				// Port 0 makes the OS pick a free port, which is read back here.
				int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
				// Stopped at once so the port is released again, leaving it free for MainForm to
				// listen on.
				tcpListener.Stop();
				// The same dictionary is reused, so the password is dropped and is not sent with
				// the port registration.
				parameters.Remove("password");
				parameters["port"] = port.ToString();
				if (await new ApiPortRegister().Post(parameters) == null) {
					MessageBox.Show("ポート番号を登録できませんでした。");
					return;
				}

				Properties.Settings.Default.GroupID = groupID;
				Properties.Settings.Default.AdminID = adminID;
				Properties.Settings.Default.PortNumber = (uint)port;
				Properties.Settings.Default.Save();
				// 新しいポートで待ち受け直す
				mainForm.CloseSocket();
				// Setting DialogResult on a modal form closes it and reports OK to the caller.
				DialogResult = DialogResult.OK;
			} catch (Exception ex) {
				// The full exception, with its stack trace, goes to the log; the user only sees
				// the generic message.
				logger.Error(string.Format("{0}", ex));
				MessageBox.Show("サービスに接続できませんでした。");
			}
		}

		private void InitializeComponent() {
			this.labelGroupID = new Label();
			this.textBoxGroupID = new TextBox();
			this.labelAdminID = new Label();
			this.textBoxAdminID = new TextBox();
			this.labelPassword = new Label();
			this.textBoxPassword = new TextBox();
			this.buttonOK = new Button();
			this.SuspendLayout();
			// 
			// labelGroupID
			// 
			this.labelGroupID.AutoSize = true;
			this.labelGroupID.Location = new Point(16, 19);
			this.labelGroupID.Name = "labelGroupID";
			this.labelGroupID.Size = new Size(72, 15);
			this.labelGroupID.TabIndex = 0;
			this.labelGroupID.Text = "グループID";
			// 
			// textBoxGroupID
			// 
			this.textBoxGroupID.Location = new Point(120, 16);
			this.textBoxGroupID.Name = "textBoxGroupID";
			this.textBoxGroupID.Size = new Size(200, 22);
			this.textBoxGroupID.TabIndex = 1;
			// 
			// labelAdminID
			// 
			this.labelAdminID.AutoSize = true;
			this.labelAdminID.Location = new Point(16, 51);
			this.labelAdminID.Name = "labelAdminID";
			this.labelAdminID.Size = new Size(64, 15);
			this.labelAdminID.TabIndex = 2;
			this.labelAdminID.Text = "管理者ID";
			// 
			// textBoxAdminID
			// 
			this.textBoxAdminID.Location = new Point(120, 48);
			this.textBoxAdminID.Name = "textBoxAdminID";
			this.textBoxAdminID.Size = new Size(200, 22);
			this.textBoxAdminID.TabIndex = 3;
			// 
			// labelPassword
			// 
			this.labelPassword.AutoSize = true;
			this.labelPassword.Location = new Point(16, 83);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new Size(67, 15);
			this.labelPassword.TabIndex = 4;
			this.labelPassword.Text = "パスワード";
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Location = new Point(120, 80);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.Size = new Size(200, 22);
			this.textBoxPassword.TabIndex = 5;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new Point(220, 116);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new Size(100, 30);
			this.buttonOK.TabIndex = 6;
			this.buttonOK.Text = "ログイン";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
			// 
			// LoginForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleDimensions = new SizeF(8F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(340, 162);
			this.Controls.Add(this.labelGroupID);
			this.Controls.Add(this.textBoxGroupID);
			this.Controls.Add(this.labelAdminID);
			this.Controls.Add(this.textBoxAdminID);
			this.Controls.Add(this.labelPassword);
			this.Controls.Add(this.textBoxPassword);
			this.Controls.Add(this.buttonOK);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoginForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "ブラウザ接続設定";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
