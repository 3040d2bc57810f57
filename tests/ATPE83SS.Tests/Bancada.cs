using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using J2534_1Tool_0404;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATPE83SS.Tests
{
    // A working directory of its own with an ECU image (ecu.bin) for the stand-in device,
    // and the stand-in USB board on COM3 when asked for.
    sealed class Bancada : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "atpe83ss-" + Guid.NewGuid().ToString("N"));
        public readonly string Image;
        readonly string oldDir = Directory.GetCurrentDirectory();
        Process due;
        Form1 form;

        public Bancada()
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            Image = Path.Combine(Dir, "ecu.bin");
            Environment.SetEnvironmentVariable("ECU_IMAGE", Image);
        }

        // Writes bytes into the image at an address; the rest of the file reads as zero.
        public byte[] Put(uint address, int size, int seed)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            using (FileStream f = new FileStream(Image, FileMode.OpenOrCreate))
            {
                f.Seek(address, SeekOrigin.Begin);
                f.Write(data, 0, size);
            }
            return data;
        }

        public byte[] Read(uint address, int size)
        {
            byte[] data = new byte[size];
            using (FileStream f = File.OpenRead(Image))
            {
                f.Seek(address, SeekOrigin.Begin);
                f.Read(data, 0, size);
            }
            return data;
        }

        public void StartBoard(string uid)
        {
            string exe = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("LD_PRELOAD")), "due");
            due = Process.Start(new ProcessStartInfo(exe, "COM3 " + uid) { UseShellExecute = false, WorkingDirectory = Dir });
            for (int i = 0; i < 50 && !File.Exists("COM3"); i++)
                System.Threading.Thread.Sleep(20);
        }

        public static J2534Dll StubDll()
        {
            Form1 form = new Form1();
            form.listar_interfaces();
            return (J2534Dll)Find<ComboBox>(form, "cbx_extra").Items[0];
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        // A shown form with the stand-in interface and an ECU chosen, as a user would; closed
        // (which closes its device and port) with the bench.
        public Form1 Form(int ecu)
        {
            form = new Form1();
            form.Show();
            form.listar_interfaces();
            Find<ComboBox>(form, "cbx_extra").SelectedIndex = 0;
            Find<ComboBox>(form, "comboBox2").SelectedIndex = ecu;
            return form;
        }

        public void Dispose()
        {
            if (form != null)
                form.Close();
            if (due != null && !due.HasExited)
                due.Kill();
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(Dir, true);
        }
    }
}
