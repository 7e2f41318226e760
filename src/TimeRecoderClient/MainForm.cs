using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ReaderLibrary;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Resources;

namespace TimeRecoderClient
{
	public class MainForm : Form
	{
		public static  log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		HttpListener listener;
		/// <summary>
		/// Holds the most recently accepted browser socket; Reader_FindTag sends on it and the
		/// close methods shut it, and each new connection replaces it.
		/// </summary>
		WebSocket socket;

		private FeliCaReader reader;
		/// <summary>
		/// Both flags are read only by RefreshMessage, which picks label text, colour and help-link
		/// visibility from them.
		/// </summary>
		private bool wsConnected = false;
		private bool readerConnected = false;
		private IContainer components;
		private NotifyIcon notifyIcon1;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem 終了ToolStripMenuItem;
		private ToolStripMenuItem 状態ToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator1;
		private Label label1;
		private Label labelBrowserStatus;
		private Label label2;
		private Label labelReaderStatus;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem 設定ToolStripMenuItem;
		private ToolStripMenuItem ブラウザ接続設定ToolStripMenuItem;
		private LinkLabel linkLabelHelpReader;
		private LinkLabel linkLabelBrowserHelp;
		private ToolStripMenuItem バージョン情報ToolStripMenuItem;

		/// <summary>
		/// Cleared only by the exit menu item; OpenSocket checks it at the top of each outer
		/// iteration, before binding a listener.
		/// </summary>
		bool alive = true;

		public MainForm() {
			InitializeComponent();
		}

		private void Form1_Load(object sender, EventArgs e) {
			// Draws the disconnected state before any reader or socket event has arrived.
			RefreshMessage();

			//PaSoriやFeliCaリーダーと接続するためのインスタンスを生成
			reader = (FeliCaReader)FeliCaReader.GetReaderDefaultSetting(READER_PRODUCT.PASORI);
			reader.Connected += new TagEventHandler(Reader_Connected);
			reader.Disconnected += new TagEventHandler(Reader_Disconnected);
			reader.FindTag += new TagEventHandler(Reader_FindTag);
			reader.LostTag += new TagEventHandler(Reader_LostTag);
			// Handlers are attached before Start so every event the reader raises after starting
			// reaches them.
			reader.Start(new ReaderParameter());

			// Runs on its own thread because OpenSocket blocks with Thread.Sleep while no port is
			// set and loops until alive is cleared.
			new Thread(OpenSocket).Start();
			if (string.IsNullOrEmpty(Properties.Settings.Default.GroupID)) {
				WindowState = FormWindowState.Normal;
				ShowInTaskbar = true;
            }
		}

		/// <summary>
		/// Error on the close handshake is only logged, so the listener is still stopped
		/// afterwards.
		/// </summary>
		public async void CloseSocket() {
			if (socket != null) {
				try {
					await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
				} catch (Exception ex) {
					HandleError(ex);
				}
			}
			if (listener != null && listener.IsListening) {
				listener.Stop();
				listener.Close();
			}
		}

		async void OpenSocket() {
			while (alive) {
				// Port 0 means not configured; poll once a second until settings hold a port.
				if (Properties.Settings.Default.PortNumber == 0) {
					Thread.Sleep(1000);
					continue;
				}
				logger.Debug("OpenSocket:" + Properties.Settings.Default.PortNumber);
				// Stops a listener left from an earlier iteration before a new one binds the same
				// prefix.
				if (listener != null && listener.IsListening) {
					listener.Stop();
					listener.Close();
				}
				try {
					logger.Debug("ListenerStart:" + Properties.Settings.Default.PortNumber);
					listener = new HttpListener();
					listener.Prefixes.Add("http://127.0.0.1:" + Properties.Settings.Default.PortNumber + "/");
					listener.Start();

					// The next GetContextAsync is awaited only after the current socket's receive
					// loop ends, so a second browser waits until the first disconnects.
					while (true) {
						logger.Debug("WaitContext");
						var context = await listener.GetContextAsync();

						// Plain HTTP requests get 400 and the loop waits for the next request.
						if (!context.Request.IsWebSocketRequest) {
							context.Response.StatusCode = 400;
							context.Response.Close();
							continue;
						}
						logger.Debug("WaitAccept");
						var webSocketContext = await context.AcceptWebSocketAsync(null);
						socket = webSocketContext.WebSocket;
						wsConnected = true;
						RefreshMessage();

						try {
							while (socket.State == WebSocketState.Open) {
								logger.Debug(string.Format("WaitReceive"));
								// Each read takes at most 1024 bytes and is decoded on its own, so
								// "inv" matches only when it arrives whole in one read.
								var buffer = new ArraySegment<byte>(new byte[1024]);
								var receiveResult = await socket.ReceiveAsync(buffer, CancellationToken.None);
								logger.Debug(string.Format("Receive:{0}", receiveResult.MessageType));
								if (receiveResult.MessageType == WebSocketMessageType.Text) {
									// ブラウザから送信先メッセージを受信
									string receiveMessage = Encoding.UTF8.GetString(buffer.ToArray(), 0, receiveResult.Count);
									logger.Debug(string.Format("{0}", receiveMessage));
									if (receiveMessage == "inv") {
										reader.Refresh();
									}
								}

							}
							// When the browser started the close, reply with a close frame to
							// finish the handshake.
							if (socket.State == WebSocketState.CloseReceived) {
								await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
							}
						} finally {
							// Runs even when a receive throws, so the status shows disconnected;
							// the exception then reaches the outer catch, which pauses and
							// rebuilds the listener.
							socket.Dispose();
							wsConnected = false;
							RefreshMessage();
						}
					}
				} catch(Exception ex) {
					// Socketが切れたときはブラウザ使用中でもアプリは終了フラグが立たないので（閉じられたWebSocket）エラーが目立たないようにログ出力だけ
					logger.Error(string.Format("{0}", ex));
					// Pauses one second before retrying so a listener that keeps failing does not
					// loop without delay.
					Thread.Sleep(1000);
				}
			}
		}

		//FeliCaリーダーからタグが離れたときのイベント
		private void Reader_LostTag(object sender, TagEventArgs e) {
			logger.Debug(string.Format("Reader_LostTag"));
		}

		//FeliCaリーダーからタグを読み取った時のイベント
		private async void Reader_FindTag(object sender, TagEventArgs e) {
			logger.Debug(string.Format("Reader_FindTag"));
			try {
				// If no browser has connected since start, the tag is dropped and only the debug
				// line is logged.
				if (socket != null) {
					// JSONデータ作成
					string json = "{ \"time\" : \"" + DateTime.Now.ToLongTimeString() + "\", \"tagid\" : \"" + e.TagID + "\"}";

					// JsonデータをbyteArrayに変換
					byte[] byteArray = Encoding.UTF8.GetBytes(json);
					var sendBuffer = new ArraySegment<byte>(byteArray);
					await socket.SendAsync(
						sendBuffer,
						WebSocketMessageType.Text,
						true, CancellationToken.None);
				}
			} catch(Exception ex) {
				HandleError(ex);
			}
		}

		private void Reader_Disconnected(object sender, TagEventArgs e) {
			logger.Debug(string.Format("Reader_Disconnected"));
			try {
				readerConnected = false;
				RefreshMessage();
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		//FeliCaリーダーが接続されたときに行う処理
		private void Reader_Connected(object sender, TagEventArgs e) {
			logger.Debug(string.Format("Reader_Connected"));
			try {
				readerConnected = true;
				RefreshMessage();
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		/// <summary>
		/// Called from the listener thread and reader events as well as the UI, so it re-enters
		/// itself through Invoke before touching controls.
		/// </summary>
		void RefreshMessage() {
			if (InvokeRequired) {
				Invoke(new Action(RefreshMessage));
				return;
			}
			// Tooltip shows ○ for connected and ✕ for not, reader first, then browser.
			notifyIcon1.Text = string.Format("タイムレコーダー(Pasori:{0} ブラウザ:{1})",(readerConnected? "○": "✕"), (wsConnected ? "○" : "✕"));
			if (readerConnected) {
				labelReaderStatus.Text = "接続しています";
				labelReaderStatus.ForeColor = Color.Blue;
				linkLabelHelpReader.Visible = false;
			} else {
				labelReaderStatus.Text = "接続していません";
				labelReaderStatus.ForeColor = Color.Red;
				linkLabelHelpReader.Visible = true;
			}

			if (wsConnected) {
				labelBrowserStatus.Text = "接続しています";
				labelBrowserStatus.ForeColor = Color.Blue;
				linkLabelBrowserHelp.Visible = false;
			} else {
				// Tells apart a missing port setting from a set port with no browser page open
				// yet.
				if(Properties.Settings.Default.PortNumber==0) {
					labelBrowserStatus.Text = "設定を行ってください";
				} else {
					labelBrowserStatus.Text = "ブラウザを開いてください";
				}
				labelBrowserStatus.ForeColor = Color.Red;
				linkLabelBrowserHelp.Visible = true;
			}
		}

		private void HandleError(Exception ex) {
			logger.Error(string.Format("{0}", ex));
		}

        /// <summary>
        /// A close by the window's close button is cancelled and the form is hidden to the tray;
        /// other close reasons let the form close.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
			try {
				// 閉じるボタンで閉じる時にアプリケーションを終了せずにトレイアイコンに格納する
				if (e.CloseReason == CloseReason.UserClosing) {
					e.Cancel = true;
					WindowState = FormWindowState.Minimized;
					ShowInTaskbar = false;
				}
			} catch (Exception ex) {
				System.Console.WriteLine(ex.ToString());
			}
		}

		private void buttonOK_Click(object sender, EventArgs e) {
			try {
				Close();
			} catch (Exception ex) {
				System.Console.WriteLine(ex.ToString());
			}
		}

		private async void 終了ToolStripMenuItem_Click(object sender, EventArgs e) {
			// Unhooked first so the final Close is not turned back into hiding in the tray.
			FormClosing -= MainForm_FormClosing;
			alive = false;
			if (reader != null) {
				reader.Stop();
			}
			if (socket != null) {
				try {
					await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
				} catch (Exception ex) {
					HandleError(ex);
				}
			}
			// Runs after the awaited close handshake has finished or failed.
			Close();
		}

		private void 状態ToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				WindowState = FormWindowState.Normal;
				ShowInTaskbar = true;
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void MainForm_Resize(object sender, EventArgs e) {
			try {
				if (WindowState == FormWindowState.Normal) {
					Activate();
				}
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void contextMenuStrip1_Click(object sender, EventArgs e) {
		}

		private void notifyIcon1_MouseClick(object sender, MouseEventArgs e) {
			try {
				if(e.Button == MouseButtons.Left) {
					WindowState = FormWindowState.Normal;
					ShowInTaskbar = true;
				}
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void MainForm_Deactivate(object sender, EventArgs e) {
		}

		private void ブラウザ接続設定ToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				// LoginForm receives this form; when it returns OK, this form is closed.
				LoginForm form = new LoginForm(this);
				if (form.ShowDialog() == DialogResult.OK) {
					Close();
				}
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			try {
				string msg;
				// Same port test as RefreshMessage, so the help text matches the status label
				// shown.
				if (Properties.Settings.Default.PortNumber == 0) {
					msg = "「設定」→「ブラウザ接続設定」をクリックして設定を行ってください。";
				} else {
					msg = "ChromeまたはEdgeでタイムレコーダーのページを開いてください";
				}
				MessageBox.Show(msg);
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			try {
				ReaderHelpForm form = new ReaderHelpForm();
				form.ShowDialog();
			} catch (Exception ex) {
				HandleError(ex);
			}
		}

		private void バージョン情報ToolStripMenuItem_Click(object sender, EventArgs e) {
			System.Reflection.AssemblyName assembly = System.Reflection.Assembly.GetExecutingAssembly().GetName();
			MessageBox.Show(string.Format("Ver{0}", assembly.Version)) ;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Starts minimized and hidden from the taskbar, so only the tray icon shows unless Load
		/// restores the window.
		/// </summary>
		private void InitializeComponent() {
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
			this.notifyIcon1 = new NotifyIcon(this.components);
			this.contextMenuStrip1 = new ContextMenuStrip(this.components);
			this.状態ToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator1 = new ToolStripSeparator();
			this.終了ToolStripMenuItem = new ToolStripMenuItem();
			this.label1 = new Label();
			this.labelBrowserStatus = new Label();
			this.label2 = new Label();
			this.labelReaderStatus = new Label();
			this.menuStrip1 = new MenuStrip();
			this.設定ToolStripMenuItem = new ToolStripMenuItem();
			this.ブラウザ接続設定ToolStripMenuItem = new ToolStripMenuItem();
			this.バージョン情報ToolStripMenuItem = new ToolStripMenuItem();
			this.linkLabelHelpReader = new LinkLabel();
			this.linkLabelBrowserHelp = new LinkLabel();
			this.contextMenuStrip1.SuspendLayout();
			this.menuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			this.notifyIcon1.Icon = ((Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "タイムレコーダー";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseClick += new MouseEventHandler(this.notifyIcon1_MouseClick);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.ImageScalingSize = new Size(20, 20);
			this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
			this.状態ToolStripMenuItem,
			this.toolStripSeparator1,
			this.終了ToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new Size(109, 58);
			this.contextMenuStrip1.Click += new EventHandler(this.contextMenuStrip1_Click);
			// 
			// 状態ToolStripMenuItem
			// 
			this.状態ToolStripMenuItem.Font = new Font("Yu Gothic UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.状態ToolStripMenuItem.Name = "状態ToolStripMenuItem";
			this.状態ToolStripMenuItem.Size = new Size(108, 24);
			this.状態ToolStripMenuItem.Text = "状態";
			this.状態ToolStripMenuItem.Click += new EventHandler(this.状態ToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new Size(105, 6);
			// 
			// 終了ToolStripMenuItem
			// 
			this.終了ToolStripMenuItem.Name = "終了ToolStripMenuItem";
			this.終了ToolStripMenuItem.Size = new Size(108, 24);
			this.終了ToolStripMenuItem.Text = "終了";
			this.終了ToolStripMenuItem.Click += new EventHandler(this.終了ToolStripMenuItem_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.label1.Location = new Point(16, 50);
			this.label1.Name = "label1";
			this.label1.Size = new Size(80, 20);
			this.label1.TabIndex = 18;
			this.label1.Text = "ブラウザ：";
			// 
			// labelBrowserStatus
			// 
			this.labelBrowserStatus.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.labelBrowserStatus.ForeColor = Color.Blue;
			this.labelBrowserStatus.Location = new Point(101, 50);
			this.labelBrowserStatus.Name = "labelBrowserStatus";
			this.labelBrowserStatus.Size = new Size(271, 30);
			this.labelBrowserStatus.TabIndex = 17;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.label2.Location = new Point(16, 96);
			this.label2.Name = "label2";
			this.label2.Size = new Size(77, 20);
			this.label2.TabIndex = 19;
			this.label2.Text = "リーダー：";
			// 
			// labelReaderStatus
			// 
			this.labelReaderStatus.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.labelReaderStatus.ForeColor = Color.Blue;
			this.labelReaderStatus.Location = new Point(101, 96);
			this.labelReaderStatus.Name = "labelReaderStatus";
			this.labelReaderStatus.Size = new Size(271, 30);
			this.labelReaderStatus.TabIndex = 16;
			// 
			// menuStrip1
			// 
			this.menuStrip1.ImageScalingSize = new Size(20, 20);
			this.menuStrip1.Items.AddRange(new ToolStripItem[] {
			this.設定ToolStripMenuItem,
			this.バージョン情報ToolStripMenuItem});
			this.menuStrip1.Location = new Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Padding = new Padding(8, 2, 0, 2);
			this.menuStrip1.Size = new Size(420, 28);
			this.menuStrip1.TabIndex = 21;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// 設定ToolStripMenuItem
			// 
			this.設定ToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
			this.ブラウザ接続設定ToolStripMenuItem});
			this.設定ToolStripMenuItem.Name = "設定ToolStripMenuItem";
			this.設定ToolStripMenuItem.Size = new Size(51, 24);
			this.設定ToolStripMenuItem.Text = "設定";
			// 
			// ブラウザ接続設定ToolStripMenuItem
			// 
			this.ブラウザ接続設定ToolStripMenuItem.Name = "ブラウザ接続設定ToolStripMenuItem";
			this.ブラウザ接続設定ToolStripMenuItem.Size = new Size(188, 26);
			this.ブラウザ接続設定ToolStripMenuItem.Text = "ブラウザ接続設定";
			this.ブラウザ接続設定ToolStripMenuItem.Click += new EventHandler(this.ブラウザ接続設定ToolStripMenuItem_Click);
			// 
			// バージョン情報ToolStripMenuItem
			// 
			this.バージョン情報ToolStripMenuItem.Name = "バージョン情報ToolStripMenuItem";
			this.バージョン情報ToolStripMenuItem.Size = new Size(75, 24);
			this.バージョン情報ToolStripMenuItem.Text = "バージョン";
			this.バージョン情報ToolStripMenuItem.Click += new EventHandler(this.バージョン情報ToolStripMenuItem_Click);
			// 
			// linkLabelHelpReader
			// 
			this.linkLabelHelpReader.AutoSize = true;
			this.linkLabelHelpReader.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.linkLabelHelpReader.Location = new Point(379, 96);
			this.linkLabelHelpReader.Name = "linkLabelHelpReader";
			this.linkLabelHelpReader.Size = new Size(29, 20);
			this.linkLabelHelpReader.TabIndex = 22;
			this.linkLabelHelpReader.TabStop = true;
			this.linkLabelHelpReader.Text = "？";
			this.linkLabelHelpReader.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// linkLabelBrowserHelp
			// 
			this.linkLabelBrowserHelp.AutoSize = true;
			this.linkLabelBrowserHelp.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.linkLabelBrowserHelp.Location = new Point(379, 50);
			this.linkLabelBrowserHelp.Name = "linkLabelBrowserHelp";
			this.linkLabelBrowserHelp.Size = new Size(29, 20);
			this.linkLabelBrowserHelp.TabIndex = 23;
			this.linkLabelBrowserHelp.TabStop = true;
			this.linkLabelBrowserHelp.Text = "？";
			this.linkLabelBrowserHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new SizeF(8F, 15F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(420, 145);
			this.Controls.Add(this.linkLabelBrowserHelp);
			this.Controls.Add(this.linkLabelHelpReader);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.labelBrowserStatus);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.labelReaderStatus);
			this.Controls.Add(this.menuStrip1);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.Margin = new Padding(3, 2, 3, 2);
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.Text = "たっちなうコンポーネント2（アプリ版）";
			this.WindowState = FormWindowState.Minimized;
			this.Deactivate += new EventHandler(this.MainForm_Deactivate);
			this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
			this.Load += new EventHandler(this.Form1_Load);
			this.Resize += new EventHandler(this.MainForm_Resize);
			this.contextMenuStrip1.ResumeLayout(false);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

	}
}
