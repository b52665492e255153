using System;
using System.Windows.Forms;

namespace Connectivity.PreviewHandler
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// The form's constructor opens the service host, and the process runs until the form
			// closes.
			Application.Run(new PreviewForm());
		}
	}
}
