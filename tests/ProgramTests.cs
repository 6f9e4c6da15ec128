/*
 * Runs the tray program end to end and checks what a user would see. The App fixture writes a
 * settings file with loopback servers, clears the Run registry value, starts the form on its own
 * STA thread, and waits for the first idle. A background thread then records every balloon text.
 * Tests read and set private fields by reflection, click menu items on the UI thread, and compare
 * checked items, saved settings lines and new balloons. The fixture is shared, so tests see state
 * left by earlier ones, and the orderer makes Start run first and CloseApp last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace LoLPing.Tests
{
	/// <summary>
	/// Starts the program once, as Main does, with every region on loopback addresses, and keeps
	/// the text of each balloon it shows.
	/// </summary>
	public class App
	{
		internal Program Form;
		internal Thread UiThread;
		internal List<string> Balloons = new List<string>();
		/// <summary>
		/// The settings file sits in a Settings folder next to the test binaries.
		/// </summary>
		internal string Cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "settings.cfg");
		
		public App()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
			// These are the choices Start expects. Each region maps to two loopback addresses so
			// pings succeed without a network.
			File.WriteAllLines(Cfg, new[] { "Server=NA-server", "Alert=100", "AlertEvery=1", "HideAuto=True",
				"NA-server=127.0.0.1,127.0.0.2", "EUW-server=127.0.0.3,127.0.0.4", "EUNE-server=127.0.0.5,127.0.0.6" });
			// Removing the value means StartWithWindows begins unchecked. The `?.` skips a missing
			// key, and false avoids an error when the value is absent.
			Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)?.DeleteValue("LoLPing", false);
			ManualResetEvent loaded = new ManualResetEvent(false);
			UiThread = new Thread(() => {
				Form = new Program();
				// Idle fires once the message loop has no more work, which is after the form has
				// loaded.
				Application.Idle += (s, e) => loaded.Set();
				Application.Run(Form);
			});
			// Windows Forms needs a single-threaded apartment.
			UiThread.SetApartmentState(ApartmentState.STA);
			UiThread.Start();
			loaded.WaitOne(30000);
			// The watcher starts after load so that Form is set. As a background thread it does
			// not keep the process alive.
			new Thread(watchBalloons){ IsBackground = true }.Start();
		}
		
		// A balloon's form that was not made on the UI thread never shows, so it is marked.
		void watchBalloons(){
			// Each form is recorded once, however many polls see it.
			HashSet<Form> seen = new HashSet<Form>();
			while(UiThread.IsAlive){
				// Invoke throws once the form is gone, and the empty catch ignores that. The loop
				// ends when the UI thread ends.
				try{
					Form.Invoke((Action)(() => {
						foreach(Form f in Application.OpenForms){
							if(f.GetType().Name == "BalloonWindow" && seen.Add(f))
								lock(Balloons) Balloons.Add((f.InvokeRequired ? "off the UI thread: " : "") + f.Text);
						}
					}));
				}
				catch(Exception){}
				Thread.Sleep(20);
			}
		}
	}
	
	// Start sees the choices as saved; Close app ends the program, so it comes last.
	public class StartFirstCloseLast : ITestCaseOrderer
	{
		public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase
		{
			// OrderBy is stable, so the other tests keep their discovered order between keys 0 and
			// 2.
			return cases.OrderBy(c => c.TestMethod.Method.Name == "Start" ? 0 : c.TestMethod.Method.Name == "CloseApp" ? 2 : 1);
		}
	}
	
	[TestCaseOrderer("LoLPing.Tests.StartFirstCloseLast", "LoLPing.Tests")]
	public class ProgramTests : IClassFixture<App>
	{
		App app;
		public ProgramTests(App app){ this.app = app; }
		
		object field(string name, object value = null){
			FieldInfo f = typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			// A null value means read only, so this helper cannot set a field to null.
			if(value != null)
				f.SetValue(app.Form, value);
			return f.GetValue(app.Form);
		}
		MenuItem item(string text){
			// Searches top-level items and their direct children, each parent before its children.
			// First throws if no item has the text.
			return ((ContextMenu) field("menu")).MenuItems.Cast<MenuItem>().SelectMany(m => m.MenuItems.Cast<MenuItem>().Prepend(m)).First(m => m.Text == text);
		}
		string[] checkedIn(string text){
			return item(text).MenuItems.Cast<MenuItem>().Where(m => m.Checked).Select(m => m.Text).ToArray();
		}
		void click(string text){
			// Exceptions from the click handler come back to the caller through Invoke, which
			// Donate relies on.
			app.Form.Invoke((Action)(() => item(text).PerformClick()));
		}
		void leftClickTray(){
			// NotifyIcon offers no public click, so the protected OnMouseClick is called with a
			// left button.
			MethodInfo onMouseClick = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
			app.Form.Invoke((Action)(() => onMouseClick.Invoke(field("tray"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) })));
		}
		int balloonCount(){
			lock(app.Balloons) return app.Balloons.Count;
		}
		// Waits up to 10 s for a balloon, past the first from, shown on the UI thread with text that starts so.
		string balloon(int from, string start){
			for(int i = 0; i < 500; i++){
				lock(app.Balloons){
					// Skipping the first entries keeps older balloons from matching.
					string found = app.Balloons.Skip(from).FirstOrDefault(b => b.StartsWith(start));
					if(found != null)
						return found;
				}
				Thread.Sleep(20);
			}
			return null;
		}
		string[] cfg(){
			return File.ReadAllLines(app.Cfg);
		}
		
		[Fact]
		public void Start(){
			Assert.NotNull(balloon(0, "LoLPing is now running"));
			Assert.Equal(new[] { "NA-server" }, checkedIn("Server"));
			Assert.Equal(new[] { "100" }, checkedIn("Alert"));
			Assert.Equal(new[] { "1 min" }, checkedIn("Alert every"));
			// HideAuto=True: checked, and no automatic check runs
			Assert.True(item("Hide automated alerts").Checked);
			// HideAuto=True leaves no automatic check thread running.
			Assert.False(((Thread) field("autoCheck")).IsAlive);
		}
		
		[Fact]
		public void PingNowFromMenuAndLeftClick(){
			foreach(Action ping in new Action[] { () => click("Ping now"), leftClickTray }){
				// Taken before the ping, so only balloons from this ping count.
				int from = balloonCount();
				ping();
				((Thread) field("pingNowThread")).Join();
				// The region is read at run time because the Server test may have changed it.
				Assert.Contains("Number of failed pings: 0", balloon(from, "Your ping to the " + MySettings.Settings["Server"] + " is:"));
			}
		}
		
		[Fact]
		public void Server(){
			int from = balloonCount();
			click("EUW-server");
			((Thread) field("pingNowThread")).Join();
			Assert.Equal(new[] { "EUW-server" }, checkedIn("Server"));
			Assert.Contains("Server=EUW-server", cfg());
			Assert.NotNull(balloon(from, "Your ping to the EUW-server is:"));
		}
		
		[Fact]
		public void Alert(){
			// A nonzero start shows that choosing an alert level resets the count to 0.
			field("pingQuality", -2);
			click("250");
			Assert.Equal(new[] { "250" }, checkedIn("Alert"));
			Assert.Contains("Alert=250", cfg());
			Assert.Equal(0, field("pingQuality"));
		}
		
		[Fact]
		public void AlertEvery(){
			click("3 min");
			Assert.Equal(new[] { "3 min" }, checkedIn("Alert every"));
			Assert.Contains("AlertEvery=3", cfg());
		}
		
		[Fact]
		public void HideAutomatedAlerts(){
			// The option was hidden, so this click shows alerts and starts the check thread.
			click("Hide automated alerts");
			Thread check = (Thread) field("autoCheck");
			Assert.True(check.IsAlive);
			Assert.False(item("Hide automated alerts").Checked);
			Assert.Contains("HideAuto=False", cfg());
			click("Hide automated alerts");
			// Hiding again must end the thread within 5 s.
			Assert.True(check.Join(5000));
			Assert.Contains("HideAuto=True", cfg());
		}
		
		[Fact]
		public void AutomaticCheckRepeatsAlertThenSeesStableAgain(){
			click("2 min");
			click("50");
			MySettings.Settings["Alert"] = "-1";// a loopback reply of 0 ms is then high
			// Shortens the check's sleep so rounds come quickly.
			field("sleepTime", 2000);
			int from = balloonCount();
			click("Hide automated alerts");
			// Lagging rounds 0 to -4 alert on 0, -2 and -4; then a round that is no longer high
			for(int i = 0; i < 1000 && (int) field("pingQuality") != -5; i++)
				Thread.Sleep(20);
			// After five lagging rounds, raising the limit makes the next round normal, which
			// brings the stable-again balloon.
			MySettings.Settings["Alert"] = "500";
			string region = MySettings.Settings["Server"];
			Assert.NotNull(balloon(from, "The ping to " + region + " seems to be stable again"));
			click("Hide automated alerts");
			lock(app.Balloons)
				Assert.Equal(3, app.Balloons.Skip(from).Count(b => b.StartsWith("Your ping to the " + region + " is:")));
		}
		
		[Fact]
		public void StartWithWindows(){
			// The key is opened before the clicks, and later reads still see the values written.
			RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
			click("Start with Windows");
			Assert.True(item("Start with Windows").Checked);
			// The stored value is the executable path in quotes.
			Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("LoLPing"));
			click("Start with Windows");
			Assert.Null(run.GetValue("LoLPing"));
		}
		
		[Fact]
		public void Donate(){
			// This Mono can't open a web address, so the hand-over ends in Process.Start's error.
			Exception e = Record.Exception(() => click("Donate via PayPal"));
			// The Process.Start frame is looked for in the inner exception's stack trace.
			Assert.Contains("Process.Start", e.InnerException.StackTrace);
		}
		
		[Fact]
		public void CloseApp(){
			field("sleepTime", 60000);// the check then sleeps through the test
			// Starts an automatic check, so closing has to stop it too.
			click("Hide automated alerts");
			Thread check = (Thread) field("autoCheck");
			// Starts a ping-now thread. It is joined so the close happens after it finishes.
			leftClickTray();
			((Thread) field("pingNowThread")).Join();
			click("Close app");
			Assert.True(app.UiThread.Join(10000));// Application.Run returned
			// Passes only if closing ends the check within 5 s, though it sleeps for 60 s.
			Assert.True(check.Join(5000));
		}
	}
}
