/*
 * Runs a hidden Windows Forms app that lives in the system tray, pings the chosen region's
 * addresses and reports the average, maximum and failed round trips in balloon tips. MySettings
 * loads a key=value file once in the constructor and rewrites it when the server, alert or hide
 * choice changes. The constructor builds the tray menu from those values and from the Windows Run
 * registry key. A manual ping runs on its own thread, from the menu or a left click, while a
 * background loop repeats the pings and raises alerts through the shared pingQuality counter. Both
 * threads hand their messages to the UI thread through a captured synchronization context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;
 
namespace LoLPing
{
    class Program : Form
    {
		/// <summary>
		/// The item arrays are kept so each radio-style handler can uncheck its siblings before
		/// checking the clicked item.
		/// </summary>
		private MenuItem[] servers, alerts, alertEverys;
		private bool runWithWindows, hideAutomatedAlerts;
		private static NotifyIcon tray;
		private ContextMenu menu;
		private MenuItem runWithWindowsMI, hideAutomatedAlertsMI;
		private static void Main(string[] args)
		{
			Application.Run(new Program());
		}
		/// <summary>
		/// Static and shared between the manual ping thread and the background loop, which waits an
		/// extra interval while it is set.
		/// </summary>
		static bool pingNowActive = false;
		/// <summary>
		/// The number of pings sent to each address in one round.
		/// </summary>
		int pingTime = 3;
		static int pingQuality = 0;// 0 - stable; >0 - high ping; <0 - stable after lag
		int sleepTime = 1000 * 60;// ping once per 60 seconds
		static bool firstRun = true;
		Thread autoCheck, pingNowThread;
		Dictionary<string, string[]> serverOptions = new Dictionary<string, string[]>(){
            {"NA-server", new string[] { "64.7.194.1", "64.7.194.2", "64.7.194.3", "64.7.194.15", "216.133.234.253",  "66.150.148.1",  "66.150.148.3",  "66.150.148.8",  "66.150.148.220",  "66.150.148.221",  "66.150.148.222",  "66.150.148.223",  "66.150.148.224",  "66.150.148.225",  "66.150.148.226",  "66.150.148.227",  "66.150.148.228",  "66.150.148.229",  "66.150.148.230",  "66.150.148.231",  "66.150.148.232",  "66.150.148.233",  "66.150.148.234",  "66.150.148.236",  "66.150.148.252",  "66.150.148.253",  "66.150.148.254",}},
            {"EUW-server", new string[] {"31.186.224.252", "31.186.224.253", "31.186.224.254", "31.186.226.252", "31.186.226.253", "31.186.226.254",  "95.172.65.1",  "95.172.65.252",  "95.172.65.253",  "95.172.70.252",  "95.172.70.254", }},
			{"EUNE-server", new string[] {"31.186.226.252", "31.186.226.253", "31.186.226.254",  "95.172.70.252",  "95.172.70.254",  "31.186.224.252", "31.186.224.253", "31.186.224.254",  "95.172.65.1",  "95.172.65.252",  "95.172.65.253",}},
        };
		/// <summary>
		/// Thresholds in milliseconds; the background loop compares the highest successful round
		/// trip against the chosen one.
		/// </summary>
		int[] alertOptions = new int[] { 50, 100, 150, 200, 250, 300, 400, 500 };
		int[] alertEveryOptions = new int[] { 1, 2, 3, 4, 5 };
		/// <summary>
		/// Opens the current user's Run key, creating it if absent; a value named LoLPing there
		/// makes Windows start the app at logon.
		/// </summary>
		RegistryKey rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
		static SynchronizationContext uiContext;
		
		public Program()
		{
			// Must run first: the lines below read the Server, Alert, AlertEvery and HideAuto keys
			// without checking them, so a missing key throws KeyNotFoundException.
			MySettings.Load();
			// A line named after a region replaces its addresses, e.g. NA-server=127.0.0.1,127.0.0.2
			foreach(string region in serverOptions.Keys.ToArray()){
				if(MySettings.Settings.ContainsKey(region))
					serverOptions[region] = MySettings.Settings[region].Split(',');
			}
			// Captured on the thread that builds the form; showBalloon posts to it, so it must be
			// set before any ping thread starts.
			uiContext = SynchronizationContext.Current;
			tray = new NotifyIcon();
			// Uses the running executable's own icon for the tray.
			tray.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
			
			//Menu
			runWithWindows = rk.GetValue("LoLPing") != null ? true : false;
			hideAutomatedAlerts = Convert.ToBoolean(MySettings.Settings["HideAuto"]);
			
			menu = new ContextMenu();
			menu.MenuItems.Add("Ping now", new EventHandler(pingNowHandler));
			menu.MenuItems.Add("Donate via PayPal", new EventHandler(donate));
			hideAutomatedAlertsMI = new MenuItem("Hide automated alerts", new EventHandler(hideAutomatedAlertsHandler));
			menu.MenuItems.Add(hideAutomatedAlertsMI);
			hideAutomatedAlertsMI.Checked = hideAutomatedAlerts;
			runWithWindowsMI = new MenuItem("Start with Windows", new EventHandler(startWithWindows));
			menu.MenuItems.Add(runWithWindowsMI);
			runWithWindowsMI.Checked = runWithWindows;
			
			servers = new MenuItem[serverOptions.Count];
			string currentSetting = MySettings.Settings["Server"];
			for(int i = 0; i < serverOptions.Count; i++){
				servers[i] = new MenuItem(serverOptions.Keys.ToArray()[i], new EventHandler(setServer));
				servers[i].RadioCheck = true;
				// If the saved server matches no region name, no item starts checked.
				if(currentSetting == serverOptions.Keys.ToArray()[i]){
					servers[i].Checked = true;
				}
			}
			menu.MenuItems.Add("Server", servers);
			
			alerts = new MenuItem[alertOptions.Length];
			for(int i = 0; i < alertOptions.Length; i++){
				alerts[i] = new MenuItem(alertOptions[i].ToString(), new EventHandler(setAlert));
				alerts[i].RadioCheck = true;
				// The saved Alert value must parse as an integer; only an exact match with one of
				// the options checks an item.
				if(int.Parse(MySettings.Settings["Alert"]) == alertOptions[i]){
					alerts[i].Checked = true;
				}
			}
			menu.MenuItems.Add("Alert", alerts);
			
			alertEverys = new MenuItem[alertEveryOptions.Length];
			for(int i = 0; i < alertEveryOptions.Length; i++){
				alertEverys[i] = new MenuItem(alertEveryOptions[i].ToString() + " min", new EventHandler(setAlertEvery));
				alertEverys[i].RadioCheck = true;
				if(int.Parse(MySettings.Settings["AlertEvery"]) == alertEveryOptions[i]){
					alertEverys[i].Checked = true;
				}
			}
			menu.MenuItems.Add("Alert every", alertEverys);
			
			menu.MenuItems.Add("Close app",  new EventHandler(Exit));
			
			// Any mouse click reaches this handler, which filters for the left button; the right
			// button opens the context menu.
			tray.MouseClick += new MouseEventHandler(pingNowHandlerMouse);
			tray.ContextMenu = menu;
			tray.Visible = true;
			
			// The thread is always created, so later code can reference it, but it is only started
			// when automated alerts are not hidden.
			autoCheck = new Thread(new ThreadStart(checkPing));
			if(!hideAutomatedAlerts)
				autoCheck.Start();
			
			tray.ShowBalloonTip(3000, "LoLPing", "LoLPing is now running", ToolTipIcon.None);
		}
		
		protected override void OnLoad(EventArgs e)
		{
			// Keeps the form itself invisible and off the taskbar, so only the tray icon shows.
			Visible = false;
			ShowInTaskbar = false;
			base.OnLoad(e);
		}
		
		void donate(object sender, EventArgs e){
			System.Diagnostics.Process.Start("https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID");
		}
		
		void pingNowHandler(object sender, EventArgs e){
			// Starts a new manual ping only when none is running, so repeated clicks do not stack
			// up parallel rounds.
			if(pingNowThread == null || pingNowThread.ThreadState != ThreadState.Running){
				pingNowThread = new Thread(new ThreadStart(pingNow));
				pingNowThread.Start();
			}
		}
		
		void pingNowHandlerMouse(object sender, MouseEventArgs e){
			// The null case is tested first so that ThreadState is read only once a thread exists.
			if( (e.Button == MouseButtons.Left && pingNowThread == null) || (e.Button == MouseButtons.Left && pingNowThread.ThreadState != ThreadState.Running))
			{
				pingNowThread = new Thread(new ThreadStart(pingNow));
				pingNowThread.Start();
			}
		}
		
		void pingNow(){
			pingNowActive = true;
			showBalloon("Pinging servers... please wait");
			
			Ping pingSender = new Ping ();
			// TTL of 128 with the don't-fragment flag set; each Send uses a 1000 ms timeout and a
			// 32-byte payload.
			PingOptions pingOptions = new PingOptions (128, true);

			byte[] buffer = new byte[32];
			string currentServer = MySettings.Settings["Server"];
			// One slot per ping: with 11 addresses and pingTime 3 the array holds 33 replies,
			// filled in address order.
			PingReply[] pr = new PingReply[pingTime * serverOptions[currentServer].Length];
			int count = 0;
			foreach(string ip in serverOptions[currentServer]){
				for(int i = 0; i < pingTime; i++){
					// Without a connection Send throws; the slot then stays null and counts as failed.
					try{
						pr[count] = pingSender.Send (ip, 1000, buffer, pingOptions);
					}
					catch(PingException){
						//ignore that there is no connection to ping
					}
					count++;
				}
			}
			
			
			// Null slots count as not successful through the null-conditional, so a round where
			// every Send threw falls to the timeout message.
			if(pr.Where(x => x?.Status == IPStatus.Success).Count() != 0){//if not all "sent" packages timed out
				// The average divides by the successful replies alone; a failed one reports 0 ms.
				decimal averagePing = Math.Round((decimal)(pr.Sum(x => x?.RoundtripTime))/pr.Where(x => x?.Status == IPStatus.Success).Count());
				// Sorting the successful replies and taking the last gives the highest round trip.
				long maxPing = pr.Where(x => x?.Status == IPStatus.Success).OrderBy(x => x.RoundtripTime).Last().RoundtripTime;
				int pingFails = pr.Where(x => x?.Status != IPStatus.Success).Count();
			
				
				showBalloon("Your ping to the " + currentServer + " is:" + Environment.NewLine + "Average:  " + averagePing + "ms" + Environment.NewLine + "Max:         " + maxPing + "ms" + Environment.NewLine + "Number of failed pings: " + pingFails);
			}
			else{//timed out
				showBalloon("Connection timed out " + Environment.NewLine + "Failed to ping the " + currentServer);
			}
			pingNowActive = false;
		}
		
		void checkPing(){
			while(true){
				// Backs off one full interval if a manual ping is running at the top of the loop,
				// so both threads rarely ping at the same time.
				if(pingNowActive == true)
					Thread.Sleep(sleepTime);
				Ping pingSender = new Ping ();
				PingOptions pingOptions = new PingOptions (128, true);

				byte[] buffer = new byte[32];
				string currentServer = MySettings.Settings["Server"];
				PingReply[] pr = new PingReply[pingTime * serverOptions[currentServer].Length];
				int count = 0;
				foreach(string ip in serverOptions[currentServer]){
					for(int i = 0; i < pingTime; i++){
						// Without a connection Send throws; the slot then stays null and counts as failed.
						try{
							pr[count] = pingSender.Send (ip, 1000, buffer, pingOptions);
						}
						catch(PingException){
							//ignore that there is no connection to ping
						}
						count++;
					}
				}
				pingSender.Dispose();
				// LastOrDefault yields 0 when nothing succeeded. Example with Alert 100:
				// successful replies of 120, 125, 130 and 90 ms give maxPing 130, all four exceed
				// 80, so four is more than three and 130 exceeds 100, which raises an alert.
				long maxPing = pr.Where(x => x?.Status == IPStatus.Success).OrderBy(x => x.RoundtripTime).Select(x => x.RoundtripTime).LastOrDefault();
				// Alerts when more than three replies are within 50 ms of the highest successful
				// round trip and that peak exceeds the Alert setting, or when any reply failed.
				if(pr.Where(x => x?.RoundtripTime > maxPing - 50).Count() > 3 && maxPing > int.Parse(MySettings.Settings["Alert"]) || pr.Where(x => x?.Status != IPStatus.Success).Count() > 0){//print balloon if high ping
					// Null slots also pass the not-success test, so this matches when every slot
					// failed or threw.
					if(pr.Where(x => x?.Status != IPStatus.Success).Count() == pr.Count()){//if all "sent" packages timed out
						showBalloon("Connection timed out " + Environment.NewLine + "Failed to ping the " + currentServer);
					}
					else{
						// pingQuality counts down while lagging, so the modulo decides how often
						// the detail balloon repeats: every AlertEvery-th lagging round.
						if((pingQuality % int.Parse(MySettings.Settings["AlertEvery"]) == 0 && pr.Where(x => x?.RoundtripTime > maxPing - 50).Count() > 3) || firstRun){
							decimal averagePing = Math.Round((decimal)(pr.Sum(x => x?.RoundtripTime))/pr.Where(x => x?.Status == IPStatus.Success).Count());
							int pingFails = pr.Where(x => x?.Status != IPStatus.Success).Count();
							showBalloon("Your ping to the " + currentServer + " is:" + Environment.NewLine + "Average:  " + averagePing + "ms" + Environment.NewLine + "Max:         " + maxPing + "ms" + Environment.NewLine + "Number of failed pings: " + pingFails);
						}
					}
					// Each lagging round lowers the counter, which also halves the sleep below
					// once it drops under zero.
					Interlocked.Decrement(ref pingQuality);
				}
				else{
					// Needs at least four net lagging rounds: after four lags from 0 the counter
					// is -4, and the next stable round reports recovery and resets it.
					if(pingQuality < -3 && !firstRun){
						decimal averagePing = Math.Round((decimal)(pr.Sum(x => x.RoundtripTime))/pr.Length);
						int pingFails = pr.Where(x => x.Status != IPStatus.Success).Count();
						
						showBalloon("The ping to " + currentServer + " seems to be stable again" +  Environment.NewLine + "Your ping to the " + currentServer + " is:" + Environment.NewLine + "Number of failed pings: " + pingFails + Environment.NewLine + "Average:  " + averagePing + "ms" + Environment.NewLine + "Max:         " + maxPing + "ms");
						pingQuality = 0;
					}
					
					// Each stable round raises the counter, so a short lag after a long stable
					// stretch never drives it low enough for a recovery message.
					Interlocked.Increment(ref pingQuality);
				}
				firstRun = false;
				
				// Checks twice as often while the counter is negative, for example every 30
				// seconds instead of 60.
				Thread.Sleep(pingQuality < 0 ? sleepTime / 2 : sleepTime);
			}
			
		}

		static void showBalloon(string txt){
			// Shown on the UI thread; a balloon raised on a ping thread never appears under Mono.
			uiContext.Post(_ => tray.ShowBalloonTip(2000, "LoLPing", txt, ToolTipIcon.None), null);
		}
		
		void setAlert(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			foreach(MenuItem alert in alerts){
				alert.Checked = false;
			}
			item.Checked = true;
			// The item text is the bare number, which the constructor parses back on the next
			// start.
			MySettings.Settings["Alert"] = item.Text;
			MySettings.Save();
			// Resets the lag counter so alert pacing and recovery detection restart under the new
			// threshold.
			pingQuality = 0;
		}
		
		void setAlertEvery(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			foreach(MenuItem alertEvery in alertEverys){
				alertEvery.Checked = false;
			}
			item.Checked = true;
			// Strips the " min" suffix the menu text carries, for example "3 min" is stored as 3.
			MySettings.Settings["AlertEvery"] = item.Text.Split(' ')[0];
			MySettings.Save();
		}
		
		void hideAutomatedAlertsHandler(object sender, EventArgs e){
			// Toggles the flag; the saved text is True or False, which Convert.ToBoolean reads
			// back on startup.
			hideAutomatedAlerts = hideAutomatedAlerts ? false : true;
			hideAutomatedAlertsMI.Checked = hideAutomatedAlerts;
			if(hideAutomatedAlerts == true)
				autoCheck.Abort();
			else{
				// A new Thread object is created here because a thread that has run cannot be
				// started again.
				autoCheck = new Thread(new ThreadStart(checkPing));
				autoCheck.Start();
			}
			MySettings.Settings["HideAuto"] = hideAutomatedAlerts.ToString();
			MySettings.Save();
		}
		
		void setServer(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			foreach(MenuItem server in servers){//remove check from all servers
				server.Checked = false;
			}
			item.Checked = true;
			MySettings.Settings["Server"] = item.Text;
			MySettings.Save();
			pingQuality = 0;
			// Switching regions also triggers an immediate manual ping of the new address list,
			// unless one is already running.
			if(pingNowThread == null || pingNowThread.ThreadState != ThreadState.Running){
				pingNowThread = new Thread(new ThreadStart(pingNow));
				pingNowThread.Start();
			}
		}
		
		void startWithWindows(object sender, EventArgs e)
		{
			runWithWindows = runWithWindows ? false : true;
			if(runWithWindows){
				// The path is quoted so that an executable path containing spaces stays one
				// command.
				rk.SetValue("LoLPing", "\"" + Application.ExecutablePath + "\"");
			}
			else{
				// This state lives only in the registry, not in the settings file; the constructor
				// rereads the value's presence on the next start.
				rk.DeleteValue("LoLPing");
			}
			runWithWindowsMI.Checked = runWithWindows;
		}
		
		void Exit(object sender, EventArgs e)
		{
			autoCheck.Abort();
			Application.Exit();
		}
		
		protected override void Dispose(bool isDisposing)
		{
			if(isDisposing)
			{
				// Disposing the tray icon removes it from the notification area when the form is
				// disposed.
				tray.Dispose();
			}
			
			base.Dispose(isDisposing);
		}
    }
	static class MySettings{//Settings from separate file (Settings/settings.cfg)
		public static Dictionary<string, string> Settings = new Dictionary<string, string>();

		/// <summary>
		/// Appended to the application's base directory to form the full path of the settings file.
		/// </summary>
		const string settingsFilePath = @"\Settings\settings.cfg";
		
		public static void Load()
		{
			using(StreamReader sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + settingsFilePath))
			{
				string line;
				while((line = sr.ReadLine()) != null){
					string[] pair = line.Split('=');
					// Only the text before the first and second '=' is kept; a line with no '='
					// throws on pair[1], and a repeated key throws on Add.
					Settings.Add(pair[0], pair[1]);
				}
			}
		}
		public static void Save()
		{
			using(StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + settingsFilePath))
			{
				// Keys and Values of a Dictionary enumerate in matching order, so index i pairs
				// each key with its own value when the whole file is rewritten.
				string[] keys = Settings.Keys.ToArray();
				string[] values = Settings.Values.ToArray();
				for(int i = 0; i < Settings.Count; i++){
					sw.WriteLine(keys[i] + "=" + values[i]);
				}
			}
		}
	}
}
