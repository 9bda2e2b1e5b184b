using System;
using System.Windows.Forms;

namespace MaxQuant2
{
	/// <summary>
	/// The program's start: opens the main window.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
