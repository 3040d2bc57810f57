/*
 * Drives a tool that reads and programs ECU memory. The form lists J2534 pass-through libraries
 * from the registry and opens the chosen one on an ISO 15765 channel at 500,000 baud. It then
 * exchanges memory read and write requests with the ECU in 0x800-byte blocks. Each button starts a
 * background thread, and every screen update goes through lb_text, which hands the work back to
 * the UI thread. Connect must run first, because it sets j2534Device and channelId, which
 * conexao_ok checks; comboBox2 sets the flash size and the file name prefix, and a file must be
 * chosen before programming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using J2534_1Tool_0404;
using Microsoft.Win32;

namespace ATPE83SS
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Flash length used when comboBox2 index 0 is chosen: 0x200000 = 2,097,152 bytes, so a
		/// flash file for it must be exactly this long.
		/// </summary>
		private const uint TAM_E83 = 0x200000U;
		/// <summary>
		/// Flash length for every other comboBox2 index and for apagar_e84: 0x600000 = 6,291,456
		/// bytes, or 3072 blocks of BLOCO.
		/// </summary>
		private const uint TAM_E84 = 0x600000U;
		/// <summary>
		/// ECU address where EEPROM reads and writes start; flash reads and writes start at 0.
		/// </summary>
		private const uint END_EEPROM = 0x800000U;
		/// <summary>
		/// EEPROM size, 16,384 bytes, which is eight blocks of BLOCO.
		/// </summary>
		private const uint TAM_EEPROM = 0x4000U;
		/// <summary>
		/// Bytes per request, 2048. Every region size above is a whole multiple of it, so the block
		/// loops never meet a partial last block.
		/// </summary>
		private const uint BLOCO = 0x800U;
		/// <summary>
		/// TxFlags given to every ISO 15765 message and filter message built in this form.
		/// </summary>
		private const uint ISO15765_FRAME_PAD = 0x40U;
		/// <summary>
		/// rxStatus bits; ecu_pedido skips any received message that has one of them set.
		/// </summary>
		private const uint RX_IGNORAR = 0x0BU;

		/// <summary>
		/// One row of captions per cbx_language index (Portuguese, English, Spanish); the column
		/// order matches the controls assigned in cbx_language_SelectedIndexChanged.
		/// </summary>
		private static readonly string[][] textos = new string[][]
		{
			new string[] { "Conectar", "Dados", "Ler- EEprom", "Prog-EEprom", "Ler-Flash", "Prog-Flash", "Arquivo", "Bem vindo", "Programador" },
			new string[] { "Connect", "Data", "Read EEprom", "Prog-EEprom", "Read Flash", "Prog-Flash", "File", "Welcome", "Programmer" },
			new string[] { "Conectar", "Datos", "Leer EEprom", "Prog-EEprom", "Leer Flash", "Prog-Flash", "Archivo", "Bienvenido", "Programador" }
		};

		private global::System.ComponentModel.IContainer components;
		private global::System.Windows.Forms.RichTextBox rtb_main;
		private global::System.Windows.Forms.Label lb_msg;
		private global::System.Windows.Forms.Button btn_send;
		private global::System.Windows.Forms.Button bt_leer_eep;
		private global::System.Windows.Forms.Button bt_erase_all;
		private global::System.Windows.Forms.Button bt_pg_eep;
		private global::System.Windows.Forms.Button bt_pg_fs;
		private global::System.Windows.Forms.Button bt_dados;
		private global::System.Windows.Forms.OpenFileDialog openFileDialog1;
		private global::System.Windows.Forms.Button button1;
		private global::System.Windows.Forms.TabControl tabControl1;
		private global::System.Windows.Forms.TabPage tabPage1;
		private global::System.Windows.Forms.ComboBox cbx_extra;
		private global::System.Windows.Forms.Label lb_mon;
		private global::System.Windows.Forms.ComboBox comboBox2;
		private global::System.Windows.Forms.Button mon;
		private global::System.Windows.Forms.Button teste;
		private global::System.Windows.Forms.Label lb_arquivo;
		private global::System.Windows.Forms.Label lb_file;
		private global::System.Windows.Forms.TabPage tabPage2;
		private global::System.Windows.Forms.RichTextBox rtb_extra;
		private global::System.Windows.Forms.ComboBox cbx_ano;
		private global::System.Windows.Forms.Label lb_qrcode;
		private global::System.Windows.Forms.TextBox tbx_qrcode;
		private global::System.Windows.Forms.Label lb_bemvindo;
		private global::System.Windows.Forms.ComboBox cbx_language;
		private global::System.Windows.Forms.Label label1;
		private global::System.Windows.Forms.TextBox tbx_uid;
		private global::System.IO.Ports.SerialPort serialPort1;

		/// <summary>
		/// Both are sized to the 272-byte frame that usb_write sends and reads back into
		/// rdBuffer_int.
		/// </summary>
		private byte[] rdBuffer_out = new byte[272];
		private byte[] rdBuffer_int = new byte[272];
		private bool ret_simple;
		private bool escape;
		/// <summary>
		/// Checked in conectar after the first UID read; when it is false, loader_app runs and the
		/// UID is read again.
		/// </summary>
		internal bool app_status;
		private bool received_serial;
		private bool net_conectada;
		private bool DEBUG_LOG;
		private bool Terminar = true;
		private uint _id;
		private uint pb_lpage;
		/// <summary>
		/// teste_Click compares entries from index 1 up against the board UID, so entry 0 never
		/// takes part.
		/// </summary>
		private string[] str_idnet = new string[10];
		private string mpc_prog_dir;
		private byte[] mpc_buffer = new byte[0x80000];
		private global::System.Reflection.Assembly _assembly;
		private int length_rom;

		/// <summary>
		/// Set from the cbx_extra selection; conectar refuses to run while it is null.
		/// </summary>
		private J2534Dll j2534dll;
		private J2534Device j2534Device;
		/// <summary>
		/// The ISO 15765 channel that carries every ECU request and reply.
		/// </summary>
		private uint channelId;
		/// <summary>
		/// Null until comboBox2 is used, and conexao_ok(true) refuses to continue while it is null.
		/// </summary>
		private string ecu_nome;
		private uint tamanho_flash;
		private string arquivo;
		private uint uid_placa;

		public Form1()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Safe to call from worker threads: off the UI thread it re-invokes itself synchronously
		/// through Invoke and returns. The where code picks the target: 1 is the status label, 2 or
		/// 120 the monitor label, 3 the main log, 91 the extra log and 92 the UID box. Any other
		/// code does nothing, and calls made after the form is disposed are dropped.
		/// </summary>
		public void lb_text(string text, int where)
		{
			if (base.IsDisposed)
			{
				return;
			}
			if (base.InvokeRequired)
			{
				base.Invoke(new global::System.Action<string, int>(this.lb_text), new object[] { text, where });
				return;
			}
			switch (where)
			{
			case 1:
				this.lb_msg.Text = text;
				break;
			case 2:
			case 120:
				this.lb_mon.Text = text;
				break;
			case 3:
				this.rtb_main.AppendText(text + Environment.NewLine);
				break;
			case 91:
				this.rtb_extra.AppendText(text + Environment.NewLine);
				break;
			case 92:
				this.tbx_uid.Text = text;
				break;
			}
		}

		private static void iniciar(ThreadStart tarefa)
		{
			// Background threads do not keep the process alive once the form closes; the thread is
			// never joined.
			new Thread(tarefa) { IsBackground = true }.Start();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			this.listar_interfaces();
			// ThreadTask_NET runs from load onward; btn_send_Click refuses to connect until
			// net_conectada is true.
			Form1.iniciar(new ThreadStart(this.ThreadTask_NET));
		}

		/// <summary>
		/// Builds one J2534Dll per vendor subkey under HKLM\SOFTWARE\PassThruSupport.04.04. It
		/// copies Name, Vendor and FunctionLibrary, then refills cbx_extra. If the root key is
		/// missing, the combo ends up empty.
		/// </summary>
		public void listar_interfaces()
		{
			List<J2534Dll> list = new List<J2534Dll>();
			using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PassThruSupport.04.04"))
			{
				if (registryKey != null)
				{
					foreach (string name in registryKey.GetSubKeyNames())
					{
						using (RegistryKey subKey = registryKey.OpenSubKey(name))
						{
							J2534Dll j2534Dll = new J2534Dll(name);
							j2534Dll.Name = (string)subKey.GetValue("Name");
							j2534Dll.Vendor = (string)subKey.GetValue("Vendor");
							j2534Dll.FunctionLibrary = (string)subKey.GetValue("FunctionLibrary");
							// Registry value names are the ProtocolId names: a value named
							// ISO15765 holding the integer 1 (a REG_DWORD reads back as int) marks
							// that protocol as supported.
							foreach (ProtocolId protocolId in Enum.GetValues(typeof(ProtocolId)))
							{
								object value = subKey.GetValue(protocolId.ToString());
								if (value is int && (int)value == 1)
								{
									j2534Dll.SupportedProtocols.Add(protocolId);
								}
							}
							list.Add(j2534Dll);
						}
					}
				}
			}
			// The list is sorted with J2534Dll's own ordering, so the combo order is not the
			// registry order.
			list.Sort();
			this.cbx_extra.Items.Clear();
			this.cbx_extra.Items.AddRange(list.ToArray());
		}

		private void cbx_extra_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The as cast yields null for any other item type, which conectar treats as no
			// interface chosen.
			this.j2534dll = this.cbx_extra.SelectedItem as J2534Dll;
		}

		private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Index 0 selects E83 and its 2 MiB flash; any other index, including -1, selects E84.
			this.ecu_nome = (this.comboBox2.SelectedIndex == 0) ? "E83" : "E84";
			this.tamanho_flash = (this.comboBox2.SelectedIndex == 0) ? TAM_E83 : TAM_E84;
		}

		private void Form1_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\u001b')
			{
				this.escape = true;
			}
		}

		private void btn_send_Click(object sender, EventArgs e)
		{
			// Connecting is refused until net_conectada has been set.
			if (!this.net_conectada)
			{
				this.lb_text("Sem licença: aguarde NET ok", 1);
				return;
			}
			Form1.iniciar(new ThreadStart(this.conectar));
		}

		/// <summary>
		/// Runs on a worker thread. It opens the device, connects ISO 15765 at 500,000 baud and
		/// installs a flow-control filter. The mask FFFFFFFF requires all four CAN id bytes to
		/// match, so only frames from 0x7E8 pass, and flow control goes to 0x7E0. Any J2534 failure
		/// returns before the serial port step.
		/// </summary>
		public void conectar()
		{
			if (this.j2534dll == null || !this.j2534dll.IsProtocolSupported(ProtocolId.ISO15765))
			{
				this.lb_text("Selecione uma interface J2534 com ISO15765", 1);
				return;
			}
			try
			{
				this.j2534Device = new J2534Device(this.j2534dll);
				this.j2534Device.PTOpen("");
				string uid;
				int indice = this.j2534Device.reqChannelArrayIdx(ProtocolId.ISO15765, out uid, 0U);
				this.j2534Device.PTConnect(indice, ProtocolId.ISO15765, 0U, 500000U, uid);
				this.channelId = this.j2534Device.channels[indice].channelId;
				uint filterId;
				this.j2534Device.PTStartMsgFilter(this.channelId, FilterDef.FLOW_CONTROL_FILTER,
					J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, ISO15765_FRAME_PAD, "FFFFFFFF"),
					J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, ISO15765_FRAME_PAD, "000007E8"),
					J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, ISO15765_FRAME_PAD, "000007E0"), out filterId);
				this.lb_text("Conectado: " + this.j2534Device.name, 1);
			}
			catch (J2534Exception ex)
			{
				this.lb_text(Form1.erro_j2534(ex), 1);
				return;
			}
			try
			{
				if (!this.serialPort1.IsOpen)
				{
					// The port name comes from the PortaUSB app setting; a port that is already
					// open is reused as it is.
					this.serialPort1.PortName = global::System.Configuration.ConfigurationManager.AppSettings["PortaUSB"];
					this.serialPort1.Open();
				}
			}
			catch (Exception ex2)
			{
				this.lb_text("USB: porta não abre " + ex2.Message, 2);
				return;
			}
			this.uid_placa = this.get_uid_due();
			if (!this.app_status)
			{
				this.loader_app();
				this.uid_placa = this.get_uid_due();
			}
		}

		/// <summary>
		/// Sends exactly 272 bytes starting at offset, then loops until 272 reply bytes fill
		/// rdBuffer_int, because one Read may return fewer. A TimeoutException leaves
		/// received_serial and ret_simple as they were.
		/// </summary>
		public void usb_write(byte[] buffer, int offset)
		{
			try
			{
				this.serialPort1.Write(buffer, offset, 272);
				int lidos = 0;
				while (lidos < 272)
				{
					lidos += this.serialPort1.Read(this.rdBuffer_int, lidos, 272 - lidos);
				}
				this.received_serial = true;
				this.ret_simple = true;
			}
			catch (TimeoutException)
			{
			}
		}

		private void teste_Click(object sender, EventArgs e)
		{
			// Authorized only when ThreadTask_NETID returns true and one of str_idnet[1..9] equals
			// the UID written as eight uppercase hex digits; for example, 0x1A2B becomes
			// "00001A2B".
			Form1.iniciar(delegate
			{
				bool lista_ok = this.ThreadTask_NETID();
				string uid = this.uid_placa.ToString("X8");
				bool autorizado = false;
				for (int i = 1; i < this.str_idnet.Length; i++)
				{
					autorizado |= (lista_ok && this.str_idnet[i] == uid);
				}
				this.lb_text("HW-UID " + uid + (autorizado ? " autorizado" : " não autorizado"), 3);
			});
		}

		private static string erro_j2534(J2534Exception ex)
		{
			// Uses the driver's last-error text, and falls back to the exception message when that
			// text is empty.
			return "ERRO J2534: " + ex.j2534ErrorCode.ToString() + " " + ((ex.lastErrorString != "") ? ex.lastErrorString : ex.Message);
		}

		/// <summary>
		/// Gate at the start of each ECU task. It needs a connected device, and with precisa_ecu
		/// also a chosen ECU; on failure it shows the reason and returns false.
		/// </summary>
		private bool conexao_ok(bool precisa_ecu)
		{
			if (this.j2534Device == null || !this.j2534Device.isConnected)
			{
				this.lb_text("Sem conexão: clique Conectar", 1);
				return false;
			}
			if (precisa_ecu && this.ecu_nome == null)
			{
				this.lb_text("Selecione ECU", 1);
				return false;
			}
			return true;
		}

		private void bt_dados_Click(object sender, EventArgs e)
		{
			this.dados();
		}

		public void dados()
		{
			if (!this.conexao_ok(false))
			{
				return;
			}
			try
			{
				// Fills the device's three version StringBuilders in place; the lines below then
				// print them.
				this.j2534Device.JapiMarshal.PassThruReadVersion(this.j2534Device.deviceId, this.j2534Device.firmwareVersion, this.j2534Device.dllVersion, this.j2534Device.apiVersion);
				int serial = this.j2534Device.ReadSerial();
				this.lb_text("Interface: " + this.j2534Device.name, 3);
				this.lb_text("Firmware: " + this.j2534Device.firmwareVersion.ToString(), 3);
				this.lb_text("DLL: " + this.j2534Device.dllVersion.ToString(), 3);
				this.lb_text("API: " + this.j2534Device.apiVersion.ToString(), 3);
				// ReadSerial returns -1 when the device gives no serial, and that case is shown as
				// text.
				this.lb_text("Serial: " + ((serial == -1) ? "não informado" : serial.ToString()), 3);
				this.lb_text("Bateria: " + this.j2534Device.ReadVBatt().ToString() + " mV", 3);
			}
			catch (J2534Exception ex)
			{
				this.lb_text(Form1.erro_j2534(ex), 1);
			}
		}

		// Sends one request to the ECU; returns its answer (after the CAN id) or null.
		private byte[] ecu_pedido(byte[] pedido)
		{
			// The payload starts with the four-byte CAN id 00 00 07 E0, and bytes 0 and 1 stay
			// zero from the allocation. For example, an 8-byte request becomes a 12-byte message.
			byte[] mensagem = new byte[pedido.Length + 4];
			mensagem[2] = 0x07;
			mensagem[3] = 0xE0;
			Array.Copy(pedido, 0, mensagem, 4, pedido.Length);
			try
			{
				this.j2534Device.PTWriteMsgs(this.channelId, J2534Device.CreatePTMsgFromDataBytes(ProtocolId.ISO15765, ISO15765_FRAME_PAD, mensagem), 1000U);
				// The one-second deadline starts after the write. Each read waits at most 100 ms
				// for one message, so the deadline is checked often.
				DateTime limite = DateTime.Now.AddMilliseconds(1000.0);
				while (DateTime.Now < limite)
				{
					uint quantidade = 1U;
					PassThruMsg[] recebidas = this.j2534Device.PTReadMsgs(this.channelId, ref quantidade, 100U);
					// Empty reads, frames with an RX_IGNORAR bit set, and frames too short to hold
					// the id plus one byte are skipped, and the wait goes on.
					if (quantidade == 0U || (recebidas[0].rxStatus & RX_IGNORAR) != 0U || recebidas[0].dataSize < 5U)
					{
						continue;
					}
					PassThruMsg msg = recebidas[0];
					// A negative reply (0x7F) carrying code 0x78 at offset 6 restarts the
					// one-second deadline instead of failing, so the ECU can stretch the wait by
					// repeating it.
					if (msg.data[4] == 0x7F && msg.dataSize > 6U && msg.data[6] == 0x78)
					{
						limite = DateTime.Now.AddMilliseconds(1000.0);
						continue;
					}
					// Any other negative reply is shown with the code from byte 6 and ends the
					// request with null.
					if (msg.data[4] == 0x7F)
					{
						this.lb_text("ECU recusou: NRC " + msg.data[6].ToString("X2"), 1);
						return null;
					}
					// The four id bytes are dropped, so index 0 is the ECU's response byte that
					// callers check.
					byte[] resposta = new byte[msg.dataSize - 4U];
					Array.Copy(msg.data, 4, resposta, 0, resposta.Length);
					return resposta;
				}
				this.lb_text("ECU não responde", 1);
			}
			catch (J2534Exception ex)
			{
				this.lb_text(Form1.erro_j2534(ex), 1);
			}
			return null;
		}

		/// <summary>
		/// Request layout: the service byte, 0x24, four address bytes big-endian, two length bytes
		/// big-endian, then extra zero bytes for the caller to fill. Only the low 16 bits of
		/// tamanho fit. For example, (0x23, 0x800800, 0x800, 0) gives 23 24 00 80 08 00 08 00.
		/// </summary>
		private static byte[] cabecalho(byte servico, uint endereco, uint tamanho, uint extra)
		{
			byte[] pedido = new byte[8 + extra];
			pedido[0] = servico;
			pedido[1] = 0x24;
			pedido[2] = (byte)(endereco >> 24);
			pedido[3] = (byte)(endereco >> 16);
			pedido[4] = (byte)(endereco >> 8);
			pedido[5] = (byte)endereco;
			pedido[6] = (byte)(tamanho >> 8);
			pedido[7] = (byte)tamanho;
			return pedido;
		}

		private void read_msgs_Click(object sender, EventArgs e)
		{
			Form1.iniciar(new ThreadStart(this.ler_eeprom));
		}

		private void bt_pg_fs_Click(object sender, EventArgs e)
		{
			Form1.iniciar(new ThreadStart(this.ler_flash));
		}

		public void ler_eeprom()
		{
			this.ler_memoria(END_EEPROM, TAM_EEPROM, "EEPROM");
		}

		public void ler_flash()
		{
			this.ler_memoria(0U, this.tamanho_flash, "FLASH");
		}

		/// <summary>
		/// Collects the region block by block in memory and writes the file only after every block
		/// succeeds, so a failure leaves any existing file untouched. Each reply must start with
		/// 0x63 and carry at least BLOCO bytes after it; any bytes beyond that are ignored.
		/// </summary>
		private bool ler_memoria(uint endereco, uint tamanho, string regiao)
		{
			if (!this.conexao_ok(true))
			{
				return false;
			}
			byte[] imagem = new byte[tamanho];
			for (uint pos = 0U; pos < tamanho; pos += BLOCO)
			{
				byte[] resposta = this.ecu_pedido(Form1.cabecalho(0x23, endereco + pos, BLOCO, 0U));
				if (resposta == null)
				{
					return false;
				}
				if (resposta[0] != 0x63 || resposta.Length < 1 + BLOCO)
				{
					this.lb_text("ECU: resposta inválida", 1);
					return false;
				}
				Array.Copy(resposta, 1, imagem, pos, BLOCO);
				// Integer percent after each block; for example, the first EEPROM block gives
				// 2048*100/16384 = 12.
				this.lb_text("Lendo " + regiao + ": " + ((pos + BLOCO) * 100U / tamanho).ToString() + "%", 1);
			}
			// A name such as E84_FLASH.bin, resolved against the current directory; an existing
			// file is overwritten.
			string caminho = Path.GetFullPath(this.ecu_nome + "_" + regiao + ".bin");
			File.WriteAllBytes(caminho, imagem);
			this.lb_text("Salvo: " + caminho, 3);
			return true;
		}

		private void lb_file_Click(object sender, EventArgs e)
		{
			if (this.openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				this.selecionar_arquivo(this.openFileDialog1.FileName);
			}
		}

		public void selecionar_arquivo(string nome)
		{
			this.arquivo = nome;
			// Sets a control directly, so this must run on the UI thread, as lb_file_Click does.
			this.lb_arquivo.Text = Path.GetFileName(nome);
		}

		private void bt_pg_eep_Click(object sender, EventArgs e)
		{
			Form1.iniciar(new ThreadStart(this.prog_eeprom));
		}

		private void button1_Click(object sender, EventArgs e)
		{
			Form1.iniciar(new ThreadStart(this.prog_flash));
		}

		public void prog_eeprom()
		{
			this.prog_memoria(END_EEPROM, TAM_EEPROM);
		}

		public void prog_flash()
		{
			this.prog_memoria(0U, this.tamanho_flash);
		}

		/// <summary>
		/// Accepts only a file whose length equals the region size exactly, for example 16,384
		/// bytes for EEPROM. The file is read only after that check and then passed whole to
		/// gravar_memoria.
		/// </summary>
		private bool prog_memoria(uint endereco, uint tamanho)
		{
			if (!this.conexao_ok(true))
			{
				return false;
			}
			if (this.arquivo == null || !File.Exists(this.arquivo))
			{
				this.lb_text("Selecione o arquivo", 1);
				return false;
			}
			long length = new FileInfo(this.arquivo).Length;
			if (length != tamanho)
			{
				this.lb_text("Arquivo com tamanho errado: " + length.ToString() + " (esperado " + tamanho.ToString() + ")", 1);
				return false;
			}
			return this.gravar_memoria(endereco, File.ReadAllBytes(this.arquivo));
		}

		private void bt_erase_all_Click(object sender, EventArgs e)
		{
			Form1.iniciar(new ThreadStart(this.apagar_e84));
		}

		/// <summary>
		/// Writes 0xFF over 0x600000 bytes from address 0 through the normal write path. No ECU
		/// needs to be selected, because conexao_ok is called with false.
		/// </summary>
		public void apagar_e84()
		{
			if (!this.conexao_ok(false))
			{
				return;
			}
			byte[] array = new byte[TAM_E84];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = 0xFF;
			}
			this.gravar_memoria(0U, array);
		}

		/// <summary>
		/// Sends blocks in ascending address order, each as 8 header bytes plus 2048 data bytes. It
		/// stops at the first block whose reply is missing or does not start with 0x7D, and the
		/// blocks before it stay written. dados.Length must be a multiple of BLOCO, or the last
		/// Array.Copy throws.
		/// </summary>
		private bool gravar_memoria(uint endereco, byte[] dados)
		{
			for (uint pos = 0U; pos < (uint)dados.Length; pos += BLOCO)
			{
				byte[] pedido = Form1.cabecalho(0x3D, endereco + pos, BLOCO, BLOCO);
				Array.Copy(dados, pos, pedido, 8, BLOCO);
				byte[] resposta = this.ecu_pedido(pedido);
				if (resposta == null)
				{
					return false;
				}
				if (resposta[0] != 0x7D)
				{
					this.lb_text("ECU: resposta inválida", 1);
					return false;
				}
				// For example, writing the 6,291,456-byte E84 region shows 0% after the first
				// block, since 2048*100/6291456 truncates to 0.
				this.lb_text("Gravando: " + ((pos + BLOCO) * 100U / (uint)dados.Length).ToString() + "%", 1);
			}
			this.lb_text("OK", 1);
			this.lb_text("Gravação OK", 3);
			return true;
		}

		private void cbx_language_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex is -1 when nothing is selected, so Math.Max falls back to the first
			// row.
			string[] texto = Form1.textos[Math.Max(0, this.cbx_language.SelectedIndex)];
			this.btn_send.Text = texto[0];
			this.bt_dados.Text = texto[1];
			this.bt_leer_eep.Text = texto[2];
			this.bt_pg_eep.Text = texto[3];
			this.bt_pg_fs.Text = texto[4];
			this.button1.Text = texto[5];
			this.lb_file.Text = texto[6];
			this.lb_bemvindo.Text = texto[7];
			this.tabPage1.Text = texto[8];
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Terminar is cleared before the device and port are released.
			this.Terminar = false;
			if (this.j2534Device != null)
			{
				// PTClose errors are swallowed so that unloadDll and the serial port close still
				// run.
				try
				{
					if (this.j2534Device.isOpen)
					{
						this.j2534Device.PTClose();
					}
				}
				catch (J2534Exception)
				{
				}
				this.j2534Device.unloadDll();
			}
			if (this.serialPort1.IsOpen)
			{
				this.serialPort1.Close();
			}
		}
	}
}
