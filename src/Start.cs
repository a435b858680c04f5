/*
 * Tray application that runs a portable XAMPP stack and shows it in a portable Firefox. The
 * constructor reads folder names and wanted ports from resources. Once the splash form is shown,
 * it picks free HTTP and MySQL ports, rebuilds config files from templates with them, starts
 * Apache then MySQL, opens the browser and hides. The tray menu shows the address, reopens the
 * browser via startFirefox, or opens Close to shut down.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MelvoZa {
	public class Start : System.Windows.Forms.Form
	{
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemClose;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemFFP;
		private System.Windows.Forms.ToolStripLabel toolStripMenuLabelAddress;
		
		/// <summary>
		/// Folder and port names from resources; Start_Shown replaces both ports with the free ones
		/// it chose, and the tray menu then uses those.
		/// </summary>
		private string xampplite;
		private string firefox;
		private string httpport;
		private string mysqlport;
		
		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Start));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripMenuLabelAddress = new System.Windows.Forms.ToolStripLabel();
			this.toolStripMenuItemFFP = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemClose = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			
			// 
			// notifyIcon
			// 
			this.notifyIcon.BalloonTipText = "Alrerio - NORMELIA-Mitarbeitergespräch wird gestartet...";
			this.notifyIcon.BalloonTipTitle = "Alrerio - NORMELIA-Mitarbeitergespräch";
			this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "Alrerio - NORMELIA-Mitarbeitergespräch";
			this.notifyIcon.Visible = true;
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuLabelAddress,
			this.toolStripMenuItemFFP,
			this.toolStripMenuItemClose});
			this.contextMenuStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
			this.contextMenuStrip.Name = "contextMenuStrip";
			this.contextMenuStrip.ShowItemToolTips = false;
			this.contextMenuStrip.Size = new System.Drawing.Size(263, 88);
			this.contextMenuStrip.Text = "Alrerio - NORMELIA-Mitarbeitergespräch";
			// 
			// toolStripMenuLabelAddress
			// 
			this.toolStripMenuLabelAddress.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.toolStripMenuLabelAddress.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripMenuLabelAddress.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.toolStripMenuLabelAddress.Name = "toolStripMenuLabelAddress";
			this.toolStripMenuLabelAddress.Size = new System.Drawing.Size(58, 15);
			this.toolStripMenuLabelAddress.Text = "http://" + Dns.GetHostName() + ((this.httpport.Length > 0)? ":" + this.httpport : "") + "/";
			this.toolStripMenuLabelAddress.ToolTipText = "Adresse des Alrerio - NORMELIA-Mitarbeitergespräch";
			// 
			// toolStripMenuItemFFP
			// 
			this.toolStripMenuItemFFP.Image = Properties.Resources.fireicon;
			this.toolStripMenuItemFFP.Name = "toolStripMenuItemFFP";
			this.toolStripMenuItemFFP.Size = new System.Drawing.Size(262, 22);
			this.toolStripMenuItemFFP.Text = "Alrerio - NORMELIA-Mitarbeitergespräch anzeigen";
			this.toolStripMenuItemFFP.Click += new System.EventHandler(this.toolStripMenuItemFFP_Click);
			// 
			// toolStripMenuItemClose
			// 
			this.toolStripMenuItemClose.Image = Properties.Resources.beenden;
			this.toolStripMenuItemClose.Name = "toolStripMenuItemClose";
			this.toolStripMenuItemClose.Size = new System.Drawing.Size(262, 22);
			this.toolStripMenuItemClose.Text = "Alrerio - NORMELIA-Mitarbeitergespräch beenden";
			this.toolStripMenuItemClose.Click += new System.EventHandler(this.toolStripMenuItemClose_Click);
			// 
			// Start
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = Properties.Resources.logo_alrerio;
			this.BackgroundImageLayout = ImageLayout.Center;
			this.ClientSize = new System.Drawing.Size(192, 122);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Start";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Alrerio - NORMELIA-Mitarbeitergespräch";
			this.TopMost = true;
			this.UseWaitCursor = true;
			this.Shown += new System.EventHandler(this.Start_Shown);
			this.contextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		
		private System.ComponentModel.IContainer components = null;
		
		public Start()
		{
			// Must come before InitializeComponent, whose address label reads httpport.Length and
			// would throw on a null field.
			ResourceManager resManager = new ResourceManager("MelvoZa.Properties.Resources", this.GetType().Assembly);
			this.xampplite = resManager.GetString("XamppLite");
			this.firefox = resManager.GetString("FirefoxPortable");
			this.httpport = resManager.GetString("HttpPort");
			this.mysqlport = resManager.GetString("MySQLPort");
			
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			// Mono's NotifyIcon does not add itself to the container that it is given, so it
			// would be left to its finalizer, which can hang the exit.
			this.components.Add(this.notifyIcon);
		}
		
		void Start_Shown(object sender, EventArgs e)
		{
			this.notifyIcon.Visible = true;
			this.notifyIcon.ShowBalloonTip(30000);
			
			string dirpath = Application.StartupPath.Replace('\\', '/');
			dirpath += dirpath.EndsWith("/") ? "" : "/";
			string srvpath = dirpath + this.xampplite;
			
			IPGlobalProperties ipgp = IPGlobalProperties.GetIPGlobalProperties();
			IPEndPoint[] ipe = ipgp.GetActiveTcpListeners();
			
			int c_httpport = 1024;
			// TryParse overwrites the 1024 with the parsed port, or with 0 if the resource is not
			// a number.
			int.TryParse(this.httpport, out c_httpport);
			
			// On a match the port is bumped and i = -1 restarts the scan at 0, so the loop ends on
			// a port no listener has. For example, if 80 is wanted and 80 and 81 are in use, it
			// ends at 82.
			for (int i = 0; i < ipe.Length; i++) {
				if ( ipe[i].Port == c_httpport) {
					c_httpport++;
					i = -1;
				}
			}
			
			this.httpport = c_httpport.ToString();
			this.toolStripMenuLabelAddress.Text = "http://" + Dns.GetHostName() + ":" + this.httpport + "/";
			
			int c_mysqlport = 1024;
			int.TryParse(this.mysqlport, out c_mysqlport);
			
			// MySQL never gets the HTTP port: if HTTP ended on 8080 and MySQL wanted 8080, its
			// search starts at 8081, and each bump below also skips the HTTP port.
			if (c_mysqlport == c_httpport) {
				c_mysqlport++;
			}
			
			for (int i = 0; i < ipe.Length; i++) {
				if ( ipe[i].Port == c_mysqlport) {
					c_mysqlport++;
					if (c_mysqlport == c_httpport) {
						c_mysqlport++;
					}
					i = -1;
				}
			}
			
			this.mysqlport = c_mysqlport.ToString();
			
			string[] cfiles = new string[]{
				srvpath + "/apache/conf/httpd.conf",
				srvpath + "/apache/conf/extra/httpd-xampp.conf",
				srvpath + "/php/php.ini",
				srvpath + "/phpmyadmin/config.inc.php",
				srvpath + "/mysql/bin/my.ini",
				dirpath + "AlrerioUCheck/survey/config.php",
				dirpath + "AlrerioUCheck/dbconnect.php"
			};
			
			// This must run after the port search so that the templates get the chosen ports. Each
			// config is rebuilt on every start from its ".alrerio" template, and a file with no
			// template is left as it is.
			foreach (string cfile in cfiles) {
				if (File.Exists(cfile + ".alrerio")) {
					using (StreamReader sr = File.OpenText(cfile + ".alrerio")) {
						using (StreamWriter sw = File.CreateText(cfile)) {
							string s = "";
							while ((s = sr.ReadLine()) != null) {
								// Leading spaces are dropped and blank, #-comment and ;-comment
								// lines are skipped. So with port 8081, a template line "  Listen
								// {$httpport}" is written as "Listen 8081".
								s = s.TrimStart(' ');
								if (s.Length > 0 && ! s.StartsWith("#") && ! s.StartsWith(";")) {
									s = s.Replace("{$dirpath}", dirpath);
									s = s.Replace("{$srvpath}", srvpath);
									s = s.Replace("{$httpport}", this.httpport);
									s = s.Replace("{$mysqlport}", this.mysqlport);
									sw.WriteLine(s);
								}
							}
						}
					}
				}
			}
			
			// Apache is started first, and MySQL only after that xampp_cli call returns. Any
			// exception, such as a missing xampp_cli.exe, skips the rest.
			try {
				Process proc1 = new Process();
				proc1.StartInfo.FileName = srvpath + "/xampp_cli.exe";
				proc1.StartInfo.Arguments = "start apache";
				proc1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc1.Start();
				proc1.WaitForExit();
				
				Process proc2 = new Process();
				proc2.StartInfo.FileName = srvpath + "/xampp_cli.exe";
				proc2.StartInfo.Arguments = "start mysql";
				proc2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc2.Start();
				proc2.WaitForExit();
			}
			catch (Exception) {
				MessageBox.Show("Alrerio - NORMELIA-Mitarbeitergespräch konnte nicht gestartet werden!", "Alrerio - NORMELIA-Mitarbeitergespräch", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Close stops whatever did start and exits the application, so the browser is
				// never launched.
				Form f = new Close();
				f.Show();
				return;
			}

			try {
				string ffpPath = dirpath + this.firefox + "/FirefoxPortable.exe";
				
				if (File.Exists(ffpPath)) {
					startFirefox(ffpPath, this.httpport);
				}
			}
			catch (Exception) {
			}
			
			// Hiding the splash leaves only the tray icon, and the message loop keeps running for
			// the hidden main form.
			this.Visible = false;
		}
		
		private void toolStripMenuItemClose_Click(object sender, System.EventArgs e)
		{
			Form f = new Close();
			f.Show();
		}
		
		/// <summary>
		/// Uses this.httpport, which after Start_Shown holds the chosen free port rather than the
		/// resource value.
		/// </summary>
		private void toolStripMenuItemFFP_Click(object sender, System.EventArgs e)
		{
			ResourceManager resManager = new ResourceManager("MelvoZa.Properties.Resources", this.GetType().Assembly);
			string firefox = resManager.GetString("FirefoxPortable");
			
			string dirpath = Application.StartupPath.Replace('\\', '/');
			dirpath += dirpath.EndsWith("/") ? "" : "/";
			
			startFirefox(dirpath + firefox + "/FirefoxPortable.exe", this.httpport);
		}
		
		/// <summary>
		/// If a alrerio_ffp process exists, its window is brought to the front and no new one is
		/// started. An empty port leaves out the ":port" part.
		/// </summary>
		public static void startFirefox(string ffPath, string httpport)
		{
			// Matching is by process name, so only a running alrerio_ffp counts. If there are
			// several, only the first one's window is raised.
			Process[] procs = Process.GetProcessesByName("alrerio_ffp");
			
			if (procs.Length > 0) {
				Start.SetForegroundWindow(procs[0].MainWindowHandle);
			}
			else {
				if (File.Exists(ffPath)) {
					Process proc3 = new Process();
					proc3.StartInfo.FileName = ffPath;
					// For port 8081 Firefox gets "localhost:8081", while the fallback message
					// shows the machine's host name instead.
					proc3.StartInfo.Arguments = "localhost" + ((httpport.Length > 0)? ":" + httpport : "");
					proc3.Start();
				}
				else {
					MessageBox.Show("FirefoxPortable kann nicht gefunden werden.\n\nDas Alrerio - NORMELIA-Mitarbeitergespräch ist unter der folgenden Adresse zu erreichen: http://" + Dns.GetHostName() + ((httpport.Length > 0)? ":" + httpport : "") + "/", "Alrerio - NORMELIA-Mitarbeitergespräch", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}
	}
}
