using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelvoZa {
	/// <summary>
	/// Runs the launcher's jobs: the whole program with mono from the test folder, laid out as a
	/// user's program folder with recording doubles of xampp_cli.exe and FirefoxPortable.exe, and
	/// the second start and startFirefox in this process. Needs an X display with trayer at the
	/// top left (tests/run).
	/// </summary>
	public class LauncherTests
	{
		const string Title = "Alrerio - NORMELIA-Mitarbeitergespräch";
		static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
		static readonly string Calls = Dir + "calls.log";
		
		static void LayOut(bool withXampp)
		{
			foreach (string d in new string[] { "xampplite", "FirefoxPortable" }) {
				if (Directory.Exists(Dir + d)) Directory.Delete(Dir + d, true);
			}
			File.Delete(Calls);
			if (withXampp) Recorder("xampplite/xampp_cli.exe");
			Recorder("FirefoxPortable/FirefoxPortable.exe");
		}
		
		static void Recorder(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Dir + path));
			File.WriteAllText(Dir + path, "#!/bin/sh\necho \"" + Path.GetFileName(path) + " $*\" >> '" + Calls + "'\n");
			Run("chmod", "+x " + Dir + path);
		}
		
		static string Run(string file, string args)
		{
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}
		
		static Process Launch()
		{
			var p = Process.Start(new ProcessStartInfo("mono", "MelvoZa.exe") { WorkingDirectory = Dir, UseShellExecute = false });
			Thread.Sleep(4000);
			return p;
		}
		
		static string[] WaitForCalls(int count)
		{
			for (int i = 0; i < 50 && (!File.Exists(Calls) || File.ReadAllLines(Calls).Length < count); i++) Thread.Sleep(100);
			Thread.Sleep(500);
			return File.Exists(Calls) ? File.ReadAllLines(Calls) : new string[0];
		}
		
		/// <summary>Waits up to 10 s for a window with the title to be shown, or for none.</summary>
		static bool TitledWindowShown(bool wanted)
		{
			bool shown = !wanted;
			for (int i = 0; i < 50 && shown != wanted; i++, Thread.Sleep(200)) {
				// The umlaut of the title is mangled in WM_NAME, which xdotool also matches.
				shown = Run("xdotool", "search --onlyvisible --name \"^Alrerio - NORMELIA-Mitarbeitergespr[^ ]*$\"") != "";
			}
			return shown;
		}
		
		/// <summary>Right-clicks the tray icon and walks its menu with the given keys.</summary>
		static void Tray(string keys)
		{
			Run("xdotool", "mousemove 12 12 click 3");
			Thread.Sleep(1000);
			Run("xdotool", "key " + keys);
		}
		
		/// <summary>A native process named alrerio_ffp, as the open browser is found.</summary>
		static Process Browser()
		{
			File.Copy("/bin/sleep", Dir + "alrerio_ffp", true);
			return Process.Start(Dir + "alrerio_ffp", "60");
		}
		
		/// <summary>
		/// Runs the code in this process, answering each message box that it shows with the next
		/// answer, and returns their texts.
		/// </summary>
		static List<string> Answering(Action run, params DialogResult[] answers)
		{
			var texts = new List<string>();
			Form last = null;
			var timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += delegate {
				foreach (Form f in Application.OpenForms) {
					if (f.GetType().Name == "MessageBoxForm" && f != last) {
						last = f;
						texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
						f.DialogResult = answers[texts.Count - 1];
						break;
					}
				}
			};
			timer.Start();
			run();
			timer.Dispose();
			// Lets the closed boxes leave the display, which the other tests search.
			Application.DoEvents();
			return texts;
		}
		
		[Fact]
		public void StartUp_ChoosesFreePortsWritesConfigsStartsServersAndBrowser()
		{
			LayOut(true);
			Directory.CreateDirectory(Dir + "xampplite/apache/conf");
			Directory.CreateDirectory(Dir + "xampplite/mysql/bin");
			File.WriteAllText(Dir + "xampplite/apache/conf/httpd.conf.alrerio", "# comment\n\n  Listen {$httpport}\n; note\nDocumentRoot \"{$dirpath}AlrerioUCheck\"\nRoot {$srvpath} {$mysqlport}\n");
			File.WriteAllText(Dir + "xampplite/mysql/bin/my.ini", "no template\n");
			var http = new TcpListener(IPAddress.Any, 80);
			var mysql = new TcpListener(IPAddress.Any, 3306);
			http.Start();
			mysql.Start();
			Process p = Launch();
			try {
				Assert.Equal(new string[] { "xampp_cli.exe start apache", "xampp_cli.exe start mysql", "FirefoxPortable.exe localhost:81" }, WaitForCalls(3));
				Assert.Equal("Listen 81\nDocumentRoot \"" + Dir + "AlrerioUCheck\"\nRoot " + Dir + "xampplite 3307\n", File.ReadAllText(Dir + "xampplite/apache/conf/httpd.conf"));
				Assert.Equal("no template\n", File.ReadAllText(Dir + "xampplite/mysql/bin/my.ini"));
				Assert.False(TitledWindowShown(false));
			}
			finally {
				if (!p.HasExited) p.Kill();
				http.Stop();
				mysql.Stop();
			}
		}
		
		[Fact]
		public void StartUpFailure_ShowsTheErrorThenCloseWarnsAndExits()
		{
			LayOut(false);
			Process p = Launch();
			try {
				Assert.True(TitledWindowShown(true));
				Run("xdotool", "key Return");
				Thread.Sleep(2000);
				Assert.False(p.HasExited);
				Run("xdotool", "key Return");
				Assert.True(p.WaitForExit(10000));
			}
			finally {
				if (!p.HasExited) p.Kill();
			}
		}
		
		[Fact]
		public void TrayMenu_ShowsTheAddressOpensOrBringsForwardTheBrowserAndShutsDown()
		{
			using (Start start = new Start()) {
				var label = (ToolStripLabel)typeof(Start).GetField("toolStripMenuLabelAddress", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(start);
				Assert.Equal("http://" + Dns.GetHostName() + ":80/", label.Text);
			}
			LayOut(true);
			// With port 80 taken, the browser is opened again on the chosen port 81.
			var http = new TcpListener(IPAddress.Any, 80);
			http.Start();
			Process p = Launch();
			Process browser = null;
			try {
				WaitForCalls(3);
				Tray("Down Return");
				Assert.Equal("FirefoxPortable.exe localhost:81", WaitForCalls(4)[3]);
				browser = Browser();
				Tray("Down Return");
				Assert.Equal(4, WaitForCalls(5).Length);
				Tray("Down Down Return");
				Assert.True(p.WaitForExit(10000));
				Assert.Equal(new string[] { "xampp_cli.exe start apache", "xampp_cli.exe start mysql", "FirefoxPortable.exe localhost:81", "FirefoxPortable.exe localhost:81", "xampp_cli.exe stop apache", "xampp_cli.exe stop mysql" }, File.ReadAllLines(Calls));
				Assert.True(browser.HasExited);
			}
			finally {
				if (!p.HasExited) p.Kill();
				if (browser != null && !browser.HasExited) browser.Kill();
				http.Stop();
			}
		}
		
		[Fact]
		public void StartFirefox_StartsItWithThePortOrGivesTheAddress()
		{
			LayOut(true);
			string ffp = Dir + "FirefoxPortable/FirefoxPortable.exe";
			Start.startFirefox(ffp, "81");
			WaitForCalls(1);
			Start.startFirefox(ffp, "");
			Assert.Equal(new string[] { "FirefoxPortable.exe localhost:81", "FirefoxPortable.exe localhost" }, WaitForCalls(2));
			List<string> texts = Answering(() => Start.startFirefox(Dir + "missing.exe", "81"), DialogResult.OK);
			Assert.Contains("http://" + Dns.GetHostName() + ":81/", texts[0]);
		}
		
		[Fact]
		public void SecondStart_AsksAndOnYesOpensTheBrowserWithTheConfiguredPort()
		{
			// In this process the program folder is the test host's, which holds no FirefoxPortable/,
			// so the browser is reached through the message that gives its address.
			using (new Mutex(true, "AlrerioUCheck")) {
				Action main = () => typeof(Start).Assembly.EntryPoint.Invoke(null, null);
				Assert.Single(Answering(main, DialogResult.No));
				List<string> texts = Answering(main, DialogResult.Yes, DialogResult.OK);
				Assert.StartsWith(Title + " ist bereits gestartet.", texts[0]);
				Assert.Contains("http://" + Dns.GetHostName() + ":80/", texts[1]);
			}
		}
	}
}
