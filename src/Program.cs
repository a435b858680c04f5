/*
 * Entry point that allows a single running instance. The first instance runs the Start tray form,
 * while a second launch offers to show the existing browser window and then quits.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;

namespace MelvoZa {
	/// <summary>
	/// Class with program entry point.
	/// </summary>
	internal static class Program {
		/// <summary>
		/// Program entry point.
		/// </summary>
		[STAThread]
		private static void Main() {
			bool instanceCountOne = false;
		
			// initiallyOwned is true, and the out flag is true only when this call created the
			// named mutex, so false means another instance already holds it.
			Mutex mutex = new Mutex(true, "AlrerioUCheck", out instanceCountOne);
			if (instanceCountOne != true)
			{
				DialogResult r = MessageBox.Show("Alrerio - NORMELIA-Mitarbeitergespräch ist bereits gestartet. Zum Neustarten beenden Sie zunächst die laufende Instanz über das entsprechende Symbol im Infobereich der Taskleiste.\n\nSoll das Alrerio - NORMELIA-Mitarbeitergespräch angezeigt werden?", "Alrerio - NORMELIA-Mitarbeitergespräch", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
				if (r.Equals(DialogResult.Yes)) {
					ResourceManager resManager = new ResourceManager("MelvoZa.Properties.Resources", Assembly.GetExecutingAssembly());
					string firefox = resManager.GetString("FirefoxPortable");
					string httpport = resManager.GetString("HttpPort");
					
					string dirpath = Application.StartupPath.Replace('\\', '/');
					dirpath += dirpath.EndsWith("/") ? "" : "/";
					
					string ffpPath = dirpath + firefox + "/FirefoxPortable.exe";
					
					Start.startFirefox(ffpPath, httpport);
				}
				return;
			}
			Application.Run(new Start());
			// Keeps the mutex reachable until Run returns, so it is not collected and its name
			// stays held while the tray app runs.
			GC.KeepAlive(mutex);
		}
	}
}
