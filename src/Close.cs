/*
 * Shutdown splash: a borderless, topmost logo window that, once shown, stops the bundled Apache
 * and then MySQL through xampp_cli.exe, waiting for each one. It then asks every running
 * alrerio_ffp process to close its main window and ends the application. Start opens it from its
 * tray menu and after a failed server start.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;

namespace MelvoZa {
	public class Close : System.Windows.Forms.Form
	{
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// Close
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = Properties.Resources.logo_alrerio_close;
			this.BackgroundImageLayout = ImageLayout.Center;
			this.ClientSize = new System.Drawing.Size(198, 122);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Close";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Alrerio - NORMELIA-Mitarbeitergespräch";
			this.TopMost = true;
			this.UseWaitCursor = true;
			this.Shown += new System.EventHandler(this.Close_Shown);
			this.ResumeLayout(false);
		}
		
		private System.ComponentModel.IContainer components = null;
		
		public Close()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		
		/// <summary>
		/// The xampp folder is the XamppLite resource under the startup path, and each stop blocks
		/// the UI thread until xampp_cli exits.
		/// </summary>
		private void Close_Shown(object sender, System.EventArgs e)
		{
			try {
				ResourceManager resManager = new ResourceManager("MelvoZa.Properties.Resources", this.GetType().Assembly);
				string xampplite = resManager.GetString("XamppLite");
				
				string dirpath = Application.StartupPath.Replace('\\', '/');
				
				Process proc1 = new Process();
				proc1.StartInfo.FileName = dirpath + "/" + xampplite + "/xampp_cli.exe";
				proc1.StartInfo.Arguments = "stop apache";
				proc1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc1.Start();
				proc1.WaitForExit();
				
				Process proc2 = new Process();
				proc2.StartInfo.FileName = dirpath + "/" + xampplite + "/xampp_cli.exe";
				proc2.StartInfo.Arguments = "stop mysql";
				proc2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc2.Start();
				proc2.WaitForExit();
				
				Process[] procs = Process.GetProcessesByName("alrerio_ffp");
				
				foreach (Process proc3 in procs) {
					proc3.CloseMainWindow();
				}
			}
			catch (Exception) {
				MessageBox.Show("Alrerio - NORMELIA-Mitarbeitergespräch konnte möglicherweise nicht korrekt beendet werden!");
			}
			
			// Exit runs whether or not the stops succeeded; a failure only adds the warning
			// message first.
			Application.Exit();
		}
	}
}
