using System;
using System.Windows.Forms;

namespace ATPE83SS
{
	internal static class Program
	{
		/// <summary>
		/// WinForms and its file dialogs need an STA main thread.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new global::ATPE83SS.Form1());
		}
	}
}
