using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ATPE83SS
{
	public partial class Form1 : Form
	{
		private void InitializeComponent()
		{
			this.components = new global::System.ComponentModel.Container();
			global::System.ComponentModel.ComponentResourceManager componentResourceManager = new global::System.ComponentModel.ComponentResourceManager(typeof(global::ATPE83SS.Form1));
			this.rtb_main = new global::System.Windows.Forms.RichTextBox();
			this.lb_msg = new global::System.Windows.Forms.Label();
			this.btn_send = new global::System.Windows.Forms.Button();
			this.bt_leer_eep = new global::System.Windows.Forms.Button();
			this.bt_erase_all = new global::System.Windows.Forms.Button();
			this.bt_pg_eep = new global::System.Windows.Forms.Button();
			this.bt_pg_fs = new global::System.Windows.Forms.Button();
			this.bt_dados = new global::System.Windows.Forms.Button();
			this.openFileDialog1 = new global::System.Windows.Forms.OpenFileDialog();
			this.button1 = new global::System.Windows.Forms.Button();
			this.tabControl1 = new global::System.Windows.Forms.TabControl();
			this.tabPage1 = new global::System.Windows.Forms.TabPage();
			this.cbx_extra = new global::System.Windows.Forms.ComboBox();
			this.lb_mon = new global::System.Windows.Forms.Label();
			this.comboBox2 = new global::System.Windows.Forms.ComboBox();
			this.mon = new global::System.Windows.Forms.Button();
			this.teste = new global::System.Windows.Forms.Button();
			this.lb_arquivo = new global::System.Windows.Forms.Label();
			this.lb_file = new global::System.Windows.Forms.Label();
			this.tabPage2 = new global::System.Windows.Forms.TabPage();
			this.rtb_extra = new global::System.Windows.Forms.RichTextBox();
			this.cbx_ano = new global::System.Windows.Forms.ComboBox();
			this.lb_qrcode = new global::System.Windows.Forms.Label();
			this.tbx_qrcode = new global::System.Windows.Forms.TextBox();
			this.lb_bemvindo = new global::System.Windows.Forms.Label();
			this.cbx_language = new global::System.Windows.Forms.ComboBox();
			this.label1 = new global::System.Windows.Forms.Label();
			this.tbx_uid = new global::System.Windows.Forms.TextBox();
			this.serialPort1 = new global::System.IO.Ports.SerialPort(this.components);
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			this.rtb_main.Location = new global::System.Drawing.Point(210, 104);
			this.rtb_main.Margin = new global::System.Windows.Forms.Padding(4);
			this.rtb_main.Name = "rtb_main";
			this.rtb_main.Size = new global::System.Drawing.Size(400, 359);
			this.rtb_main.TabIndex = 0;
			this.rtb_main.Text = "";
			this.lb_msg.AutoSize = true;
			this.lb_msg.Location = new global::System.Drawing.Point(7, 481);
			this.lb_msg.Margin = new global::System.Windows.Forms.Padding(4, 0, 4, 0);
			this.lb_msg.Name = "lb_msg";
			this.lb_msg.Size = new global::System.Drawing.Size(39, 18);
			this.lb_msg.TabIndex = 1;
			this.lb_msg.Text = "USB";
			this.btn_send.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 12f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, 0);
			this.btn_send.Location = new global::System.Drawing.Point(11, 216);
			this.btn_send.Margin = new global::System.Windows.Forms.Padding(4);
			this.btn_send.Name = "btn_send";
			this.btn_send.Size = new global::System.Drawing.Size(180, 44);
			this.btn_send.TabIndex = 2;
			this.btn_send.Text = "Conectar";
			this.btn_send.UseVisualStyleBackColor = true;
			this.btn_send.Click += new global::System.EventHandler(this.btn_send_Click);
			this.bt_leer_eep.Location = new global::System.Drawing.Point(11, 104);
			this.bt_leer_eep.Margin = new global::System.Windows.Forms.Padding(4);
			this.bt_leer_eep.Name = "bt_leer_eep";
			this.bt_leer_eep.Size = new global::System.Drawing.Size(180, 44);
			this.bt_leer_eep.TabIndex = 3;
			this.bt_leer_eep.Text = "Ler- EEprom";
			this.bt_leer_eep.UseVisualStyleBackColor = true;
			this.bt_leer_eep.Click += new global::System.EventHandler(this.read_msgs_Click);
			this.bt_erase_all.Location = new global::System.Drawing.Point(11, 382);
			this.bt_erase_all.Margin = new global::System.Windows.Forms.Padding(4);
			this.bt_erase_all.Name = "bt_erase_all";
			this.bt_erase_all.Size = new global::System.Drawing.Size(166, 31);
			this.bt_erase_all.TabIndex = 5;
			this.bt_erase_all.Text = "E84";
			this.bt_erase_all.UseVisualStyleBackColor = true;
			this.bt_erase_all.Visible = false;
			this.bt_erase_all.Click += new global::System.EventHandler(this.bt_erase_all_Click);
			this.bt_pg_eep.Location = new global::System.Drawing.Point(11, 157);
			this.bt_pg_eep.Margin = new global::System.Windows.Forms.Padding(4);
			this.bt_pg_eep.Name = "bt_pg_eep";
			this.bt_pg_eep.Size = new global::System.Drawing.Size(180, 44);
			this.bt_pg_eep.TabIndex = 6;
			this.bt_pg_eep.Text = "Prog-EEprom";
			this.bt_pg_eep.UseVisualStyleBackColor = true;
			this.bt_pg_eep.Click += new global::System.EventHandler(this.bt_pg_eep_Click);
			this.bt_pg_fs.Location = new global::System.Drawing.Point(11, 275);
			this.bt_pg_fs.Margin = new global::System.Windows.Forms.Padding(4);
			this.bt_pg_fs.Name = "bt_pg_fs";
			this.bt_pg_fs.Size = new global::System.Drawing.Size(180, 44);
			this.bt_pg_fs.TabIndex = 7;
			this.bt_pg_fs.Text = "Ler-Flash";
			this.bt_pg_fs.UseVisualStyleBackColor = true;
			this.bt_pg_fs.Click += new global::System.EventHandler(this.bt_pg_fs_Click);
			this.bt_dados.Location = new global::System.Drawing.Point(10, 37);
			this.bt_dados.Margin = new global::System.Windows.Forms.Padding(4);
			this.bt_dados.Name = "bt_dados";
			this.bt_dados.Size = new global::System.Drawing.Size(180, 44);
			this.bt_dados.TabIndex = 8;
			this.bt_dados.Text = "Dados";
			this.bt_dados.UseVisualStyleBackColor = true;
			this.bt_dados.Click += new global::System.EventHandler(this.bt_dados_Click);
			this.openFileDialog1.FileName = "openFileDialog1";
			this.button1.Location = new global::System.Drawing.Point(11, 328);
			this.button1.Margin = new global::System.Windows.Forms.Padding(4);
			this.button1.Name = "button1";
			this.button1.Size = new global::System.Drawing.Size(180, 44);
			this.button1.TabIndex = 14;
			this.button1.Text = "Prog-Flash";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new global::System.EventHandler(this.button1_Click);
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new global::System.Drawing.Point(2, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new global::System.Drawing.Size(632, 540);
			this.tabControl1.TabIndex = 15;
			this.tabPage1.BackColor = global::System.Drawing.Color.LightSalmon;
			this.tabPage1.Controls.Add(this.cbx_extra);
			this.tabPage1.Controls.Add(this.lb_mon);
			this.tabPage1.Controls.Add(this.comboBox2);
			this.tabPage1.Controls.Add(this.mon);
			this.tabPage1.Controls.Add(this.teste);
			this.tabPage1.Controls.Add(this.lb_arquivo);
			this.tabPage1.Controls.Add(this.lb_file);
			this.tabPage1.Controls.Add(this.bt_dados);
			this.tabPage1.Controls.Add(this.button1);
			this.tabPage1.Controls.Add(this.bt_pg_fs);
			this.tabPage1.Controls.Add(this.rtb_main);
			this.tabPage1.Controls.Add(this.lb_msg);
			this.tabPage1.Controls.Add(this.bt_leer_eep);
			this.tabPage1.Controls.Add(this.bt_erase_all);
			this.tabPage1.Controls.Add(this.bt_pg_eep);
			this.tabPage1.Controls.Add(this.btn_send);
			this.tabPage1.Location = new global::System.Drawing.Point(4, 27);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new global::System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new global::System.Drawing.Size(624, 509);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Programador";
			this.cbx_extra.AutoCompleteCustomSource.AddRange(new string[]
			{
				"SELECIONE - INTERFACE"
			});
			this.cbx_extra.FormattingEnabled = true;
			this.cbx_extra.Location = new global::System.Drawing.Point(210, 37);
			this.cbx_extra.Name = "cbx_extra";
			this.cbx_extra.Size = new global::System.Drawing.Size(400, 26);
			this.cbx_extra.TabIndex = 24;
			this.cbx_extra.Text = "SELECIONE INTERFACE - J2534";
			this.cbx_extra.SelectedIndexChanged += new global::System.EventHandler(this.cbx_extra_SelectedIndexChanged);
			this.lb_mon.AutoSize = true;
			this.lb_mon.Font = new global::System.Drawing.Font("Times New Roman", 9.75f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
			this.lb_mon.Location = new global::System.Drawing.Point(520, 481);
			this.lb_mon.Name = "lb_mon";
			this.lb_mon.Size = new global::System.Drawing.Size(33, 15);
			this.lb_mon.TabIndex = 23;
			this.lb_mon.Text = "Mon";
			this.comboBox2.FormattingEnabled = true;
			this.comboBox2.Items.AddRange(new object[]
			{
				"ECU GM - E83  [ 2MB ]",
				"ECU GM - E84  [ 6MB ]"
			});
			this.comboBox2.Location = new global::System.Drawing.Point(210, 69);
			this.comboBox2.Name = "comboBox2";
			this.comboBox2.Size = new global::System.Drawing.Size(400, 26);
			this.comboBox2.TabIndex = 22;
			this.comboBox2.Text = "Selecione ECU";
			this.comboBox2.SelectedIndexChanged += new global::System.EventHandler(this.comboBox2_SelectedIndexChanged);
			this.mon.Location = new global::System.Drawing.Point(559, 477);
			this.mon.Name = "mon";
			this.mon.Size = new global::System.Drawing.Size(51, 26);
			this.mon.TabIndex = 20;
			this.mon.UseVisualStyleBackColor = true;
			this.teste.Location = new global::System.Drawing.Point(11, 419);
			this.teste.Name = "teste";
			this.teste.Size = new global::System.Drawing.Size(180, 26);
			this.teste.TabIndex = 19;
			this.teste.Text = "Teste";
			this.teste.UseVisualStyleBackColor = true;
			this.teste.Visible = false;
			this.teste.Click += new global::System.EventHandler(this.teste_Click);
			this.lb_arquivo.AutoSize = true;
			this.lb_arquivo.Location = new global::System.Drawing.Point(104, 11);
			this.lb_arquivo.Name = "lb_arquivo";
			this.lb_arquivo.Size = new global::System.Drawing.Size(12, 18);
			this.lb_arquivo.TabIndex = 16;
			this.lb_arquivo.Text = ":";
			this.lb_file.AutoSize = true;
			this.lb_file.Location = new global::System.Drawing.Point(17, 11);
			this.lb_file.Name = "lb_file";
			this.lb_file.Size = new global::System.Drawing.Size(57, 18);
			this.lb_file.TabIndex = 15;
			this.lb_file.Text = "Arquivo";
			this.lb_file.Click += new global::System.EventHandler(this.lb_file_Click);
			this.tabPage2.BackColor = global::System.Drawing.Color.LightSalmon;
			this.tabPage2.Controls.Add(this.rtb_extra);
			this.tabPage2.Controls.Add(this.cbx_ano);
			this.tabPage2.Controls.Add(this.lb_qrcode);
			this.tabPage2.Controls.Add(this.tbx_qrcode);
			this.tabPage2.Controls.Add(this.lb_bemvindo);
			this.tabPage2.Controls.Add(this.cbx_language);
			this.tabPage2.Controls.Add(this.label1);
			this.tabPage2.Controls.Add(this.tbx_uid);
			this.tabPage2.Location = new global::System.Drawing.Point(4, 27);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new global::System.Windows.Forms.Padding(3);
			this.tabPage2.Size = new global::System.Drawing.Size(624, 509);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "CFG";
			this.rtb_extra.Location = new global::System.Drawing.Point(33, 140);
			this.rtb_extra.Margin = new global::System.Windows.Forms.Padding(4);
			this.rtb_extra.Name = "rtb_extra";
			this.rtb_extra.Size = new global::System.Drawing.Size(339, 362);
			this.rtb_extra.TabIndex = 16;
			this.rtb_extra.Text = "";
			this.rtb_extra.Visible = false;
			this.cbx_ano.FormattingEnabled = true;
			this.cbx_ano.Items.AddRange(new object[]
			{
				"00",
				"16",
				"17",
				"18",
				"19",
				"20"
			});
			this.cbx_ano.Location = new global::System.Drawing.Point(560, 109);
			this.cbx_ano.Name = "cbx_ano";
			this.cbx_ano.Size = new global::System.Drawing.Size(51, 26);
			this.cbx_ano.TabIndex = 24;
			this.cbx_ano.Text = "00";
			this.lb_qrcode.AutoSize = true;
			this.lb_qrcode.Location = new global::System.Drawing.Point(31, 88);
			this.lb_qrcode.Name = "lb_qrcode";
			this.lb_qrcode.Size = new global::System.Drawing.Size(112, 18);
			this.lb_qrcode.TabIndex = 23;
			this.lb_qrcode.Text = "QR-Code/SHW";
			this.tbx_qrcode.Location = new global::System.Drawing.Point(33, 109);
			this.tbx_qrcode.Name = "tbx_qrcode";
			this.tbx_qrcode.Size = new global::System.Drawing.Size(521, 24);
			this.tbx_qrcode.TabIndex = 22;
			this.lb_bemvindo.AutoSize = true;
			this.lb_bemvindo.Location = new global::System.Drawing.Point(454, 20);
			this.lb_bemvindo.Name = "lb_bemvindo";
			this.lb_bemvindo.Size = new global::System.Drawing.Size(78, 18);
			this.lb_bemvindo.TabIndex = 21;
			this.lb_bemvindo.Text = "Bem vindo";
			this.cbx_language.FormattingEnabled = true;
			this.cbx_language.Items.AddRange(new object[]
			{
				"Português-BRA",
				"English-USA",
				"Español - ESP"
			});
			this.cbx_language.Location = new global::System.Drawing.Point(457, 41);
			this.cbx_language.Name = "cbx_language";
			this.cbx_language.Size = new global::System.Drawing.Size(142, 26);
			this.cbx_language.TabIndex = 20;
			this.cbx_language.Text = "Language";
			this.cbx_language.SelectedIndexChanged += new global::System.EventHandler(this.cbx_language_SelectedIndexChanged);
			this.label1.AutoSize = true;
			this.label1.Location = new global::System.Drawing.Point(30, 20);
			this.label1.Name = "label1";
			this.label1.Size = new global::System.Drawing.Size(64, 18);
			this.label1.TabIndex = 18;
			this.label1.Text = "HW-UID";
			this.tbx_uid.Location = new global::System.Drawing.Point(33, 43);
			this.tbx_uid.Name = "tbx_uid";
			this.tbx_uid.Size = new global::System.Drawing.Size(189, 24);
			this.tbx_uid.TabIndex = 17;
			this.serialPort1.ReadTimeout = 1000;
			this.serialPort1.WriteTimeout = 1000;
			this.AutoScaleDimensions = new global::System.Drawing.SizeF(9f, 18f);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.BackColor = global::System.Drawing.Color.Tomato;
			base.ClientSize = new global::System.Drawing.Size(637, 550);
			base.Controls.Add(this.tabControl1);
			this.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11.25f, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, 0);
			base.Icon = (global::System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.KeyPreview = true;
			base.Margin = new global::System.Windows.Forms.Padding(4);
			base.MaximizeBox = false;
			base.Name = "Form1";
			base.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AUTOProg [ E83 + E84 ] [  VCI - J2534 ] ";
			base.FormClosing += new global::System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			base.Load += new global::System.EventHandler(this.Form1_Load);
			base.KeyPress += new global::System.Windows.Forms.KeyPressEventHandler(this.Form1_KeyPress);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.ResumeLayout(false);
		}

		public uint get_uid_due()
		{
			uint uid = 0U;
			uint espera = 0U;
			this.lb_text(" Start", 2);
			this.lb_text("", 3);
			Thread.Sleep(500);
			this.rdBuffer_out[0] = Convert.ToByte('i');
			this.ret_simple = false;
			this.escape = false;
			this.usb_write(this.rdBuffer_out, 0);
			while (!this.ret_simple && !this.escape)
			{
				Thread.Sleep(1);
				if ((espera += 1U) > 2000U)
				{
					this.lb_text("send: get ID " + espera.ToString("d4") + " ESC = Cansel, + ou Pulse USB", 1);
					Thread.Sleep(1000);
				}
			}
			if (this.escape)
			{
				this.lb_text("ERRO:  Re-plug USB", 1);
				return 0U;
			}
			Thread.Sleep(20);
			this.app_status = false;
			if (this.rdBuffer_int[64] == 85 && this.rdBuffer_int[66] == 67)
			{
				this.app_status = true;
			}
			uint pos = 28U;
			this._id = 0U;
			this._id |= this.rdBuffer_int[pos++];
			this._id <<= 8;
			this._id |= this.rdBuffer_int[pos++];
			this._id <<= 8;
			this._id |= this.rdBuffer_int[pos++];
			this._id <<= 8;
			this._id |= this.rdBuffer_int[pos++];
			this.lb_text("ID= " + this._id.ToString("X8"), 91);
			pos = 35U;
			uid |= this.rdBuffer_int[pos++];
			uid <<= 8;
			uid |= this.rdBuffer_int[pos++];
			uid <<= 8;
			uid |= this.rdBuffer_int[pos++];
			uid <<= 8;
			uid |= this.rdBuffer_int[pos++];
			this.lb_text("ID= " + uid.ToString("X8"), 92);
			return uid;
		}

		public bool ThreadTask_NETID()
		{
			bool flag = false;
			int num = 0;
			this.net_conectada = false;
			this.lb_text("SERVER...", 1);
			while (!flag)
			{
				flag = Form1.IsConnectedToInternet;
				Thread.Sleep(1000);
				this.lb_text(" LAN NET: Desconected " + num.ToString(), 2);
				if ((num += 1) > 20)
				{
					return false;
				}
			}
			this.lb_text("SERVER...LINK OK", 1);
			this.lb_text("", 2);
			this.lb_text("SERVER...LINK OK", 3);
			this.lb_text("Por favor aguarde autenticar a comunicação", 3);
			Thread.Sleep(1000);
			num = 0;
			while (!this.get_net_lisence_netid())
			{
				this.lb_text("Autenticando por favor aguarde.... " + num.ToString(), 3);
				if ((num += 1) > 40)
				{
					return false;
				}
				Thread.Sleep(1000);
			}
			return true;
		}

		private bool get_net_lisence_netid()
		{
			string[] array = new string[10];
			string text = "";
			int num = 8240;
			string text2 = "";
			this.str_idnet[0] = "";
			this.str_idnet[1] = "";
			text = "http://licenses.example/atplicid/ATPIDNET" + num.ToString("X4") + ".atp";
			if (!Form1.isValidURL(text))
			{
				this.lb_text(" ~ Licença", 3);
				this.net_conectada = false;
				return false;
			}
			text2 = new global::System.Net.WebClient
			{
				UseDefaultCredentials = true
			}.DownloadString(text);
			int num2 = 1;
			global::System.IO.StringReader reader = new global::System.IO.StringReader(text2);
			text2 = reader.ReadLine();
			if (text2 == "IDNET:12345678")
			{
				while (text2 != "[END]")
				{
					text2 = reader.ReadLine();
					if (text2 == null)
					{
						break;
					}
					if (text2 != "[END]")
					{
						array[num2++] = text2;
					}
				}
			}
			if (num2 == 1)
			{
				return false;
			}
			this.str_idnet[0] = num2.ToString();
			for (int i = 1; i < num2; i++)
			{
				this.str_idnet[i] = array[i].Substring(6, 8);
			}
			return true;
		}

		private void ThreadTask_NET()
		{
			bool flag = false;
			int num = 0;
			this.net_conectada = false;
			this.lb_text("SERVER...", 1);
			while (!flag)
			{
				flag = Form1.IsConnectedToInternet;
				Thread.Sleep(1000);
				this.lb_text(" LAN NET: Desconected " + num.ToString(), 2);
				num++;
			}
			this.lb_text("SERVER...LINK OK", 1);
			this.lb_text("", 2);
			this.lb_text("SERVER...LINK OK", 3);
			this.lb_text("Por favor aguarde autenticar a comunicação", 3);
			Thread.Sleep(1000);
			num = 0;
			while (!this.get_net_lisence())
			{
				Thread.Sleep(100);
				this.lb_text("Autenticando por favor aguarde....verifique NET LAN " + num.ToString(), 2);
				num++;
			}
		}

		private bool get_net_lisence()
		{
			string text = "";
			string text2 = "";
			text = "http://licenses.example/atplicid/ATPE83E84N1.atp";
			if (!Form1.isValidURL(text))
			{
				this.lb_text(" ~ Licença", 3);
				this.net_conectada = false;
				return false;
			}
			if (File.Exists("driver_usb\\swnet.dll"))
			{
				return true;
			}
			global::System.IO.StringReader stringReader = new global::System.IO.StringReader(new global::System.Net.WebClient
			{
				UseDefaultCredentials = true
			}.DownloadString(text));
			text2 = stringReader.ReadLine();
			int num = 0;
			if (text2 == "KEY:CONTINUE")
			{
				this.lb_text("", 2);
				text2 = stringReader.ReadLine();
				if (text2 == "[SHOW]")
				{
					text2 = "";
					while (text2 != "[FIM]")
					{
						text2 = stringReader.ReadLine();
						if (text2 != "[FIM]")
						{
							this.lb_text(text2, 3);
						}
						if (text2 == null)
						{
							this.lb_text(" Lic corrupted", 3);
							this.net_conectada = false;
							return false;
						}
						if ((num += 1) > 10000)
						{
							this.lb_text("  ERROR: CONTATE O SUPORTE !!!", 2);
							this.lb_text("  ERROR: CONTATE O SUPORTE !!!", 1);
							while (this.Terminar)
							{
								Thread.Sleep(2);
							}
						}
					}
				}
				this.net_conectada = true;
				this.lb_text("NET: ok", 1);
			}
			else
			{
				this.lb_text(" Lonking program, contacte support", 3);
				this.lb_text(" or Do new downloads software", 3);
				this.net_conectada = false;
				return false;
			}
			return true;
		}

		public static bool IsConnectedToInternet
		{
			get
			{
				try
				{
					global::System.Net.HttpWebRequest httpWebRequest = (global::System.Net.HttpWebRequest)global::System.Net.WebRequest.Create("http://www.globo.com");
					httpWebRequest.Timeout = 10000;
					return ((global::System.Net.HttpWebResponse)httpWebRequest.GetResponse()).StatusCode == global::System.Net.HttpStatusCode.OK;
				}
				catch
				{
				}
				return false;
			}
		}

		public static bool isValidURL(string url)
		{
			global::System.Net.WebRequest request = global::System.Net.WebRequest.Create(url);
			try
			{
				request.GetResponse().Close();
			}
			catch
			{
				return false;
			}
			return true;
		}

		public static string DownloadFile(string FtpUrl, string FileNameToDownload, string userName, string password, string tempDirPath)
		{
			string result = "";
			string name = new FileInfo(FileNameToDownload).Name;
			string path = tempDirPath + "/" + name;
			global::System.Net.FtpWebRequest ftpWebRequest = (global::System.Net.FtpWebRequest)global::System.Net.WebRequest.Create(string.Format("{0}/{1}", FtpUrl, FileNameToDownload));
			ftpWebRequest.Method = "RETR";
			ftpWebRequest.Credentials = new global::System.Net.NetworkCredential(userName, password);
			ftpWebRequest.UseBinary = true;
			ftpWebRequest.Proxy = null;
			try
			{
				using (global::System.Net.FtpWebResponse ftpWebResponse = (global::System.Net.FtpWebResponse)ftpWebRequest.GetResponse())
				{
					using (global::System.IO.Stream responseStream = ftpWebResponse.GetResponseStream())
					{
						byte[] buffer = new byte[2048];
						using (FileStream fileStream = new FileStream(path, FileMode.Create))
						{
							int count = responseStream.Read(buffer, 0, buffer.Length);
							while (count > 0)
							{
								fileStream.Write(buffer, 0, count);
								count = responseStream.Read(buffer, 0, buffer.Length);
							}
							result = ftpWebResponse.StatusDescription;
						}
					}
				}
			}
			catch (Exception ex)
			{
				global::System.Console.WriteLine(ex.Message);
			}
			return result;
		}

		private void mydownloadFile(string userName, string password, string ftpSourceFilePath, string localDestinationFilePath)
		{
			global::System.Net.FtpWebRequest ftpWebRequest = (global::System.Net.FtpWebRequest)global::System.Net.WebRequest.Create(ftpSourceFilePath);
			ftpWebRequest.Credentials = new global::System.Net.NetworkCredential(userName, password);
			ftpWebRequest.Method = "RETR";
			using (global::System.IO.Stream responseStream = ftpWebRequest.GetResponse().GetResponseStream())
			{
				using (global::System.IO.Stream stream = File.Create(localDestinationFilePath))
				{
					byte[] buffer = new byte[10240];
					int count;
					while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						stream.Write(buffer, 0, count);
						global::System.Console.WriteLine("Downloaded {0} bytes", stream.Position);
					}
				}
			}
		}

		public static DateTime GetDateTime()
		{
			DateTime result = DateTime.MinValue;
			global::System.Net.HttpWebRequest httpWebRequest = (global::System.Net.HttpWebRequest)global::System.Net.WebRequest.Create("http://www.microsoft.com");
			httpWebRequest.Method = "GET";
			httpWebRequest.Accept = "text/html, application/xhtml+xml, */*";
			httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)";
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			httpWebRequest.CachePolicy = new global::System.Net.Cache.RequestCachePolicy(global::System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			using (global::System.Net.HttpWebResponse httpWebResponse = (global::System.Net.HttpWebResponse)httpWebRequest.GetResponse())
			{
				if (httpWebResponse.StatusCode == global::System.Net.HttpStatusCode.OK)
				{
					result = DateTime.ParseExact(httpWebResponse.Headers["date"], "ddd, dd MMM yyyy HH:mm:ss 'GMT'", global::System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, global::System.Globalization.DateTimeStyles.AssumeUniversal);
				}
			}
			return result;
		}

		public static DateTime GetNistTime()
		{
			global::System.Net.HttpWebRequest httpWebRequest = (global::System.Net.HttpWebRequest)global::System.Net.WebRequest.Create("http://www.microsoft.com");
			using (global::System.Net.HttpWebResponse httpWebResponse = (global::System.Net.HttpWebResponse)httpWebRequest.GetResponse())
			{
				return DateTime.ParseExact(httpWebResponse.Headers["date"], "ddd, dd MMM yyyy HH:mm:ss 'GMT'", global::System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, global::System.Globalization.DateTimeStyles.AssumeUniversal);
			}
		}

		public static bool HasConnection()
		{
			try
			{
				global::System.Net.Dns.GetHostEntry("www.google.com");
				return true;
			}
			catch
			{
			}
			return false;
		}

		public bool loader_app()
		{
			int pos = 0;
			int paginas = 0;
			int indice = 0;
			int tamanho = 0;
			byte verificacao = 0;
			int espera = 0;
			this.mpc_prog_dir = "C:\\\\Users\\\\evvorio\\\\Documents\\\\PlatformIO\\\\Projects\\\\ATPE8384V2\\\\.pio\\\\build\\\\due\\\\firmware1.bin";
			if (File.Exists(this.mpc_prog_dir))
			{
				this.lb_text(" Modo dev: Load", 3);
				global::System.IO.FileStream fileStream = new FileStream(this.mpc_prog_dir, FileMode.Open, FileAccess.Read);
				tamanho = (int)fileStream.Length;
				fileStream.Read(this.mpc_buffer, 0, tamanho);
				fileStream.Close();
			}
			else
			{
				this._assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
				using (global::System.IO.Stream stream = this._assembly.GetManifestResourceStream("ATPE83SS.firmware.bin"))
				{
					if (stream == null)
					{
						this.lb_text("file error", 3);
						return false;
					}
					tamanho = (int)stream.Length;
					stream.Read(this.mpc_buffer, 0, tamanho);
				}
			}
			this.length_rom = tamanho;
			this.rdBuffer_out[0] = Convert.ToByte('L');
			this.pb_lpage = 0U;
			while (pos < this.length_rom)
			{
				indice = 12;
				for (int i = 0; i < 256; i++)
				{
					this.rdBuffer_out[indice++] = this.mpc_buffer[pos++];
				}
				indice = 0;
				this.rdBuffer_out[indice++] = Convert.ToByte('L');
				this.rdBuffer_out[indice++] = 1;
				this.rdBuffer_out[indice++] = 0;
				this.rdBuffer_out[indice++] = (byte)(this.pb_lpage >> 24);
				this.rdBuffer_out[indice++] = (byte)(this.pb_lpage >> 16);
				this.rdBuffer_out[indice++] = (byte)(this.pb_lpage >> 8);
				this.rdBuffer_out[indice++] = (byte)this.pb_lpage;
				this.pb_lpage += 256U;
				this.lb_text("Load: " + pos.ToString("X4") + " <- Integridade", 1);
				this.received_serial = false;
				this.usb_write(this.rdBuffer_out, 0);
				espera = 0;
				while (!this.received_serial)
				{
					Thread.Sleep(1);
					if ((espera += 1) > 1000)
					{
						this.lb_text("send Wait " + espera.ToString("d4"), 120);
						if (espera > 2000)
						{
							this.lb_text(" Verificar boot", 120);
							return false;
						}
					}
				}
				if (this.rdBuffer_int[0] == 82)
				{
					paginas++;
					if (paginas == 16)
					{
						verificacao = this.rdBuffer_int[16];
					}
				}
				Thread.Sleep(100);
			}
			Thread.Sleep(100);
			this.rdBuffer_out[0] = Convert.ToByte('G');
			this.rdBuffer_out[16] = verificacao;
			this.received_serial = false;
			this.usb_write(this.rdBuffer_out, 0);
			espera = 0;
			while (!this.received_serial)
			{
				Thread.Sleep(1);
				if ((espera += 1) > 1000)
				{
					this.lb_text("send Wait " + espera.ToString("d4"), 120);
					if (espera > 2000)
					{
						this.lb_text(" Verificar boot", 120);
						return false;
					}
				}
			}
			return true;
		}

		public void Debug_file(string str_func, string msg)
		{
			if (this.DEBUG_LOG)
			{
				File.AppendAllText("C:\\Vci\\\\Log_e8e4.txt", str_func + msg + Environment.NewLine);
			}
		}
	}
}
