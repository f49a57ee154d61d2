using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FenbeTec;
using Microsoft.Win32;
using MonoMac.AppKit;
using Obsaza.Utility;
using RalvoRio.Lorravel;
using Xunit;

namespace WebStorage.Tests
{
	[Collection("cloud")]
	public class TrayTests
	{
		readonly CloudFixture cloud;

		public TrayTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		// No login saved for a moment: the tray timers of earlier tests' programs see it and stop.
		internal static void StopEarlierTrays(CloudFixture cloud)
		{
			CloudFixture.Set(cloud.Lorravel + "/A2", new SimpleEncrypt(cloud.WorkID).StringEncrypt("USERPASSWORD"), "");
			// Waiting past one second lets every earlier program's 1 s tray timer tick at least
			// once while no login is saved.
			Thread.Sleep(1200);
		}

		// A fresh account logged in and saved, then the program started with it (engine syncing `folder`).
		internal static MainWindowController LoggedIn(CloudFixture cloud, string name, out string user, out string folder)
		{
			StopEarlierTrays(cloud);
			user = cloud.AddAccount(name, quotaMB: "2000");
			AAA auth = new AAA { userID = user, userPassword = "secret", isPrivate = true, WorkID = cloud.WorkID,
				lorravelKeyPath = cloud.Lorravel, PrivateClientResxSGUrl = cloud.Url + "/sg" };
			auth.requestToken();
			Assert.Equal("0", auth.status);
			folder = Path.Combine(Path.GetTempPath(), name + "-" + user, "MySyncFolder");
			Directory.CreateDirectory(folder);
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "MySyncFolderPath", folder);
			return StartTests.Launch();
		}

		// The web auth string of the `?v=` URLs: the saved user and token.
		internal static string WebAuth(CloudFixture cloud, string user)
		{
			// Base64 of "user:token" can hold '+', '/' and '=', so it is URL-encoded before it
			// goes into "?v=".
			return UrlEncoding.Encode(SimpleBase64.Encode(user + ":" + Key(cloud.Lorravel + "/" + user).GetValue("Token")));
		}

		// A menu item clicked through the tray menu, which must hold it.
		internal static void Click(MainWindowController c, string field)
		{
			NSMenuItem item = (NSMenuItem)CloudFixture.Field(c, field);
			NSMenu menu = ((NSStatusItem)CloudFixture.Field(c, "_statusItem")).Menu;
			// IndexOf gives -1 when the item is not in the menu. The click goes through the menu
			// so that the menu's own action handling runs.
			int i = Array.IndexOf(menu.ItemArray(), item);
			Assert.True(i >= 0, field + " is not in the tray menu");
			menu.PerformActionForItem(i);
		}

		// The lines the stand-in open/osascript write from now on (STANDIN_LOG, inherited by the program's children).
		internal static string StandInLog()
		{
			// A new, empty log per call keeps lines from earlier steps from matching. The variable
			// is set before the action so child processes inherit it.
			string log = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".log");
			File.WriteAllText(log, "");
			Environment.SetEnvironmentVariable("STANDIN_LOG", log);
			return log;
		}

		internal static bool Logged(string log, Func<string, bool> line)
		{
			return CloudFixture.WaitFor(() => File.ReadAllLines(log).Any(line), 10);
		}

		// A running process named as the program's file watcher (killall AWSWatcher<WorkID>).
		internal static Process Watcher(CloudFixture cloud)
		{
			// A copy of /bin/sleep under the watcher's name is what killall finds by name. The
			// argument "60" keeps it alive long enough to be killed.
			string exe = Path.Combine(Path.GetTempPath(), "AWSWatcher" + cloud.WorkID);
			if (!File.Exists(exe))
				File.Copy("/bin/sleep", exe);
			return Process.Start(exe, "60");
		}

		internal static int ClosedPort()
		{
			// Port 0 lets the system pick a free port. Once the listener stops, nothing listens
			// there, so connections to it are refused.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		// The program's 1 s tray timer stopped, so that the test alone runs its ticks (which restart a timer of their own).
		internal static void StopTray(MainWindowController c)
		{
			System.Timers.Timer timer = (System.Timers.Timer)CloudFixture.Field(c, "UITimer");
			// Ticks restart whatever timer the field holds, so the field gets an unstarted timer
			// before the running one is stopped.
			CloudFixture.SetField(c, "UITimer", new System.Timers.Timer());
			timer.Stop();
		}

		// A registry key opened afresh (Mono drops the values behind a key handle someone else has closed).
		internal static RegistryKey Key(string path)
		{
			return Registry.CurrentUser.CreateSubKey(path);
		}

		string Tick(MainWindowController c, string systemTrayStatus)
		{
			// SystemTrayStatus holds the time of the engine's last activity, in the form yyyy/M/d
			// H:m:s.
			CloudFixture.Set(cloud.Lorravel, "SystemTrayStatus", systemTrayStatus);
			typeof(MainWindowController).GetMethod("UITimer_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { null, null });
			return Path.GetFileName(((NSStatusItem)CloudFixture.Field(c, "_statusItem")).Image.Source);
		}

		// Engine activity in the last 2.5 s animates the icon and shows the message; later, the icon goes to
		// no-network when the gateway does not answer, and back to idle ("up to date") when it answers.
		[Fact]
		public void TrayAnimatesWhileSyncingAndShowsNoNetwork()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "tray", out user, out folder);
			StopTray(c);
			NSStatusItem tray = (NSStatusItem)CloudFixture.Field(c, "_statusItem");
			string[] frames = { "icon-syncing.icns", "icon-syncing2.icns", "icon-syncing3.icns", "icon-syncing4.icns" };
			Assert.True(CloudFixture.WaitFor(() =>
			{
				CloudFixture.Set(cloud.Lorravel, "Smsg", "Upload report.txt");
				string now = DateTime.Now.ToString("yyyy/M/d H:m:s", CultureInfo.InvariantCulture);
				// Two ticks inside the 2.5 s window must step the animation by one frame, wrapping
				// from the fourth frame back to the first.
				int a = Array.IndexOf(frames, Tick(c, now)), b = Array.IndexOf(frames, Tick(c, now));
				return a >= 0 && b == (a + 1) % 4 && tray.ToolTip == "Upload report.txt";
			}, 10));

			// This time lies far outside the activity window, so the tick shows the network state
			// instead.
			string old = "2000/1/1 0:0:0";
			try
			{
				CloudFixture.Set(cloud.Lorravel, "serviceGatewayURL", "http://127.0.0.1:" + ClosedPort() + "/sg");
				Assert.True(CloudFixture.WaitFor(() => Tick(c, old) == "icon-nonetwork.icns", 10));
				Assert.Equal(c.ld2.MSG114, Key(cloud.Lorravel).GetValue("Smsg"));
			}
			finally
			{
				// The gateway is restored even on failure, so later steps and tests reach the
				// server again.
				CloudFixture.Set(cloud.Lorravel, "serviceGatewayURL", cloud.Url + "/sg");
			}
			Assert.True(CloudFixture.WaitFor(() => Tick(c, old) == "icon-idle.icns", 10));
			Assert.Equal(c.ld2.MSG74, tray.ToolTip);
		}

		// Pause stores DisableSync 1, switches the menu title and tooltip, and a new file stays local;
		// Resume stores 0, switches back, and the engine sends the file.
		[Fact]
		public void PauseStopsSyncAndResumeRestartsIt()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "pause", out user, out folder);
			StopTray(c);
			File.WriteAllText(Path.Combine(folder, "before.txt"), "before");
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Any(e => e[0] == "before.txt")));
			NSMenuItem pause = (NSMenuItem)CloudFixture.Field(c, "pauseMenu");
			NSStatusItem tray = (NSStatusItem)CloudFixture.Field(c, "_statusItem");

			Click(c, "pauseMenu");
			Assert.Equal("1", Key(cloud.Lorravel + "/" + user + "/BackupSetting").GetValue("DisableSync"));
			Assert.Equal(c.ld2.MSG36, pause.Title);
			Assert.Equal(c.ld2.MSG118, tray.ToolTip);
			File.WriteAllText(Path.Combine(folder, "paused.txt"), "paused");
			// The paused file can only be shown absent for a fixed time, so the test waits six
			// seconds before checking.
			Thread.Sleep(6000);
			Assert.DoesNotContain(cloud.Entries(user), e => e[0] == "paused.txt");

			Click(c, "pauseMenu");
			Assert.Equal("0", Key(cloud.Lorravel + "/" + user + "/BackupSetting").GetValue("DisableSync"));
			Assert.Equal(c.ld2.MSG35, pause.Title);
			Assert.Equal(c.ld2.MSG119, tray.ToolTip);
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Any(e => e[0] == "paused.txt")));
		}

		// MySyncFolder, the web site, support, upgrade and referral pages (with the web auth string),
		// the EULA and the forgotten-password page are handed to `open`.
		[Fact]
		public void MenusAndButtonsOpenTheirFolderOrPage()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "open", out user, out folder);
			string log = StandInLog();
			string auth = WebAuth(cloud, user);
			// in a private cloud Upgrade and About show, Support and Referral stay hidden
			Assert.Equal(new[] { false, true, false, true }, new[] { "upgradeMenu", "supportMenu", "aboutMenu", "referalMenu" }
				.Select(f => ((NSMenuItem)CloudFixture.Field(c, f)).Hidden));

			Click(c, "openFolderMenu");
			Assert.True(Logged(log, l => l == "open " + folder));
			Click(c, "gotoWebMenu");
			Assert.True(Logged(log, l => l == "open " + cloud.Url + "/navigate/?v=" + auth));
			Click(c, "supportMenu");
			Assert.True(Logged(log, l => l == "open " + cloud.Url + "/?v=" + auth));
			Click(c, "upgradeMenu");
			Assert.True(Logged(log, l => l.StartsWith("open https://") && l.EndsWith("/pricing/?v=" + auth)));
			Click(c, "referalMenu");
			Assert.True(Logged(log, l => l.StartsWith("open https://") && l.EndsWith("/referral/?v=" + auth)));
			CloudFixture.Send(c, "actionR01_EULA:");
			Assert.True(Logged(log, l => l.StartsWith("open https://") && l.EndsWith("/eula/")));
			CloudFixture.Send(c, "actionButtonForgetPWD:");
			Assert.True(Logged(log, l => l.StartsWith("open https://") && l.EndsWith("/m/fgtpswd/")));
		}

		// The Finder selection (a file, a folder) read through osascript opens the share page of its server id;
		// with nothing selected the alert MSG117 shows.
		[Fact]
		public void ShareOpensTheSharePageOfTheFinderSelection()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "share", out user, out folder);
			File.WriteAllText(Path.Combine(folder, "doc.txt"), "doc");
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Count(e => e[0] == "doc.txt" || e[0] == "sub") == 2));
			string mySync = cloud.Entries(user).First(e => e[0] == "MySyncFolder")[1];
			string prefix = "open " + cloud.Url + "/navigate/info/?v=" + WebAuth(cloud, user) + "&ffid=";
			// Finder's answer to the script is read from this file.
			string current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".BRIVERIA", "AWSCurrentPath.Txt");

			// A trailing ':' marks a folder selection, and null means nothing is selected.
			foreach (string selected in new[] { "doc.txt", "sub:", null })
			{
				string log = StandInLog();
				// Finder answers getCurrentPath.scpt: the selection as "Disk:dir:…:name" in AWSCurrentPath.Txt
				Thread finder = new Thread(() =>
				{
					if (Logged(log, l => l.StartsWith("osascript ") && l.EndsWith("getCurrentPath.scpt")) && selected != null)
						File.WriteAllText(current, "Macintosh HD" + folder.Replace('/', ':') + ":" + selected + "\n");
				});
				finder.Start();
				// Clearing the last alert keeps an earlier alert from passing the check.
				NSAlert.Last = null;
				Click(c, "shareMenu");
				finder.Join();
				if (selected == null)
				{
					Assert.Equal(c.ld2.MSG117, NSAlert.Last.InformativeText);
					continue;
				}
				string id = cloud.Entries(user).First(e => e[0] == selected.TrimEnd(':'))[1];
				// Only a folder adds "&isfo=y" to the share link.
				Assert.True(Logged(log, l => l == prefix + id + "&sysroot=-5&pa=" + mySync + "&tab=0" + (selected == "sub:" ? "&isfo=y" : "")));
			}
		}

		// About shows the bubble "<cloud name> for MAC v.<version>".
		[Fact]
		public void AboutShowsNameAndVersion()
		{
			StopEarlierTrays(cloud);
			CloudFixture.Set(cloud.Lorravel, "UserID", "");
			MainWindowController c = StartTests.Launch();
			string version = File.ReadAllLines(Path.Combine(CloudFixture.Bundle, "Contents", "Resources", "Version.txt"))[0];
			Click(c, "aboutMenu");
			Assert.Equal("WebStorage Stand-in for MAC v." + version, Key(cloud.Lorravel).GetValue("Smsg"));
		}

		// Exit asks for confirmation (MSG107), kills the file watcher and starts the program's exit.
		[Fact]
		public void ExitConfirmsKillsWatcherAndExits()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "exit", out user, out folder);
			Process watcher = Watcher(cloud);
			System.Timers.Timer exit = new System.Timers.Timer();
			// An unstarted timer in ExitTimer lets the test see exit begin without the program
			// exiting. It is switched off afterwards.
			CloudFixture.SetField(c, "ExitTimer", exit);
			string question = c.ld2.MSG107;

			Click(c, "exitMenu");
			Assert.Equal(question, NSAlert.Last.InformativeText);
			Assert.True(CloudFixture.WaitFor(() => watcher.HasExited, 10));
			Assert.True(exit.Enabled);
			exit.Enabled = false;
		}

		// After a login a newer version in the update feed shows the
		// Update menu with its link and a Growl notice, and the menu opens the link; without one the menu is hidden.
		[Fact]
		public void LoginChecksForUpdate()
		{
			string user = cloud.AddAccount("update");
			string folder = Path.Combine(Path.GetTempPath(), "update-" + user, "MySyncFolder");
			Directory.CreateDirectory(folder);
			CloudFixture.Set(cloud.Lorravel + "/" + user, "OOBEHadRun", "1");
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "MySyncFolderPath", folder);
			CloudFixture.Set(cloud.Lorravel, "UserID", "");
			MainWindowController c = StartTests.Launch();
			CloudFixture.Outlet<NSTextField>(c, "userID").StringValue = user;
			string link = cloud.Url + "/update/WebStorage-99.0.dmg";
			string update = Path.Combine(cloud.DataFolder, "update.txt");
			// The feed holds three lines: version, link and notes. 99.0 is above the bundle's
			// version, so it counts as an update.
			File.WriteAllLines(update, new[] { "99.0", link, "Faster sync" });
			NSMenuItem menu = (NSMenuItem)CloudFixture.Field(c, "UpdateMenu");
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			try
			{
				// The Growl notice is written to the console, so the console is captured for the
				// login only. The finally block restores it even if the login throws.
				Console.SetOut(TextWriter.Synchronized(output));
				CloudFixture.Outlet<NSTextField>(c, "userPassword").StringValue = "secret";
				CloudFixture.Send(c, "loginButton:");
			}
			finally
			{
				Console.SetOut(console);
				// Removing the feed leaves no update for the second login, so that login must hide
				// the menu and clear its link.
				File.Delete(update);
			}
			Assert.False(menu.Hidden);
			Assert.Equal(link, menu.ToolTip);
			Assert.Contains("Growl: " + c.ld2.MSG_Update_Title + ": ", output.ToString());
			string log = StandInLog();
			Click(c, "UpdateMenu");
			Assert.True(Logged(log, l => l == "open " + link));

			CloudFixture.Outlet<NSTextField>(c, "userPassword").StringValue = "secret";
			CloudFixture.Send(c, "loginButton:");
			Assert.True(menu.Hidden);
			Assert.Equal("", menu.ToolTip);
		}
	}
}
