using System.IO;
using System.Windows.Forms;
using J2534_1Tool_0404;
using Xunit;

namespace ATPE83SS.Tests
{
    // The form's jobs, started as its controls start them, on the stand-in device and board.
    public class Form1Tests
    {
        static string Text(Form form, string name)
        {
            return Bancada.Find<Control>(form, name).Text;
        }

        [Fact]
        public void InterfaceListComesFromTheRegistry()
        {
            // Reads only the registry, so no bench or image is needed.
            J2534Dll dll = Bancada.StubDll();
            Assert.Equal("stubs - Stub J2534", dll.ToString());
            Assert.Equal("libpassthru.so", dll.FunctionLibrary);
            Assert.True(dll.IsProtocolSupported(ProtocolId.ISO15765));
            Assert.True(dll.IsProtocolSupported(ProtocolId.CAN));
            Assert.False(dll.IsProtocolSupported(ProtocolId.J1850VPW));
        }

        [Fact]
        public void ConectarIsRefusedWithoutTheLicence()
        {
            using (Bancada bancada = new Bancada())
            {
                Form1 form = bancada.Form(0);
                // Clicking goes through the licence check; the other tests call conectar()
                // directly.
                Bancada.Find<Button>(form, "btn_send").PerformClick();
                Assert.Equal("Sem licença: aguarde NET ok", Text(form, "lb_msg"));
                Bancada.Find<Button>(form, "bt_dados").PerformClick();
                Assert.Equal("Sem conexão: clique Conectar", Text(form, "lb_msg"));
            }
        }

        [Fact]
        public void ConnectWithoutBoardKeepsTheJ2534Link()
        {
            using (Bancada bancada = new Bancada())
            {
                Form1 form = bancada.Form(0);
                form.conectar();
                Assert.Equal("Conectado: J2534 Box 1", Text(form, "lb_msg"));
                // No board was started, so the USB port fails, yet the J2534 link still connects.
                Assert.StartsWith("USB: porta não abre", Text(form, "lb_mon"));
                Bancada.Find<Button>(form, "bt_dados").PerformClick();
                // The serial is appended as a decimal int: 0x00E83E84 shows as 15220356. The
                // trailing "" comes from the final newline.
                Assert.Equal(new[] { "Interface: J2534 Box 1", "Firmware: stub 1.0", "DLL: libpassthru 1.0", "API: 04.04",
                    "Serial: " + 0x00E83E84, "Bateria: 12000 mV", "" }, Text(form, "rtb_main").Split('\n'));
            }
        }

        [Fact]
        public void ReadEepromSavesTheEcuBytes()
        {
            using (Bancada bancada = new Bancada())
            {
                // 0x4000 = 16384 bytes at 0x800000. ECU index 1 saves as E84_EEPROM.bin in the
                // current directory, which is Dir.
                byte[] eeprom = bancada.Put(0x800000, 0x4000, 2);
                Form1 form = bancada.Form(1);
                form.conectar();
                form.ler_eeprom();
                string saved = Path.Combine(bancada.Dir, "E84_EEPROM.bin");
                Assert.Equal(eeprom, File.ReadAllBytes(saved));
                Assert.Contains("Salvo: " + saved, Text(form, "rtb_main"));
            }
        }

        [Fact]
        public void ProgFlashWritesTheChosenFile()
        {
            using (Bancada bancada = new Bancada())
            {
                Form1 form = bancada.Form(0);
                form.conectar();
                // 0x200000 = 2 MiB, which is expected back from address 0 of the image.
                byte[] flash = new byte[0x200000];
                new System.Random(3).NextBytes(flash);
                File.WriteAllBytes("flash.bin", flash);
                // A full path goes in, but the label shows only the file name.
                form.selecionar_arquivo(Path.GetFullPath("flash.bin"));
                Assert.Equal("flash.bin", Text(form, "lb_arquivo"));
                form.prog_flash();
                Assert.Equal("OK", Text(form, "lb_msg"));
                Assert.Equal(flash, bancada.Read(0, 0x200000));
            }
        }

        [Fact]
        public void FileOfTheWrongSizeIsRefused()
        {
            using (Bancada bancada = new Bancada())
            {
                byte[] before = bancada.Put(0x800000, 0x4000, 4);
                Form1 form = bancada.Form(0);
                form.conectar();
                // 0x3000 = 12288 bytes against the expected 0x4000 = 16384. The EEPROM bytes are
                // checked to be unchanged.
                File.WriteAllBytes("small.bin", new byte[0x3000]);
                form.selecionar_arquivo("small.bin");
                form.prog_eeprom();
                Assert.Equal("Arquivo com tamanho errado: 12288 (esperado 16384)", Text(form, "lb_msg"));
                Assert.Equal(before, bancada.Read(0x800000, 0x4000));
            }
        }

        [Fact]
        public void LanguageSwitch()
        {
            using (Bancada bancada = new Bancada())
            {
                Form1 form = bancada.Form(0);
                // Index 1 gives English and index 2 Spanish, going by these texts.
                Bancada.Find<ComboBox>(form, "cbx_language").SelectedIndex = 1;
                Assert.Equal("Connect", Text(form, "btn_send"));
                Assert.Equal("Programmer", Text(form, "tabPage1"));
                Bancada.Find<ComboBox>(form, "cbx_language").SelectedIndex = 2;
                Assert.Equal("Leer EEprom", Text(form, "bt_leer_eep"));
            }
        }

        [Fact]
        public void ConnectReadsTheBoardAndLoadsItsFirmware()
        {
            using (Bancada bancada = new Bancada())
            {
                // Started before the form so that COM3 exists when conectar() opens the port.
                bancada.StartBoard("1A2B3C4D");
                Form1 form = bancada.Form(0);
                form.conectar();
                Assert.Equal("ID= 1A2B3C4D", Text(form, "tbx_uid"));
                Assert.True(form.app_status);
                // The board's UID string is read as hex.
                Assert.Equal(0x1A2B3C4Du, form.get_uid_due());
            }
        }
    }
}
