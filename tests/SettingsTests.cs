using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FenbeTec;
using MonoMac.AppKit;
using Obsaza.Utility;
using Xunit;
using static WebStorage.Tests.TrayTests;

namespace WebStorage.Tests
{
	[Collection("cloud")]
	public class SettingsTests
	{
		readonly CloudFixture cloud;
		static readonly string[] ProxyNames = { "UseProxy", "ProxyUrl", "ProxyPort", "ProxyUID", "ProxyPassword", "UploadSpeedInKbps" };

		public SettingsTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		// The settings window of a logged-in program (Settings menu).
		static PreferencesController Settings(MainWindowController c)
		{
			Click(c, "settingMenu");
			return (PreferencesController)CloudFixture.Field(c, "preferencesController");
		}

		// Runs `body` and puts the proxy and speed values back as they were.
		void KeepingProxy(Action body)
		{
			object[] saved = ProxyNames.Select(n => Key(cloud.Lorravel).GetValue(n)).ToArray();
			try
			{
				body();
			}
			finally
			{
				// until they read back: Mono's registry can drop a change while the program's threads use the key, and a
				// proxy left behind would send the later tests' downloads to it
				for (int attempt = 0; attempt < 5 && !ProxyNames.Select(n => Key(cloud.Lorravel).GetValue(n)).SequenceEqual(saved); attempt++)
				{
					for (int i = 0; i < ProxyNames.Length; i++)
					{
						if (saved[i] == null)
							Key(cloud.Lorravel).DeleteValue(ProxyNames[i], false);
						else
							CloudFixture.Set(cloud.Lorravel, ProxyNames[i], saved[i]);
					}
				}
			}
		}

		string Proxy(string name)
		{
			return (string)Key(cloud.Lorravel).GetValue(name);
		}

		static string Text(PreferencesController pc, string outlet)
		{
			return CloudFixture.Outlet<NSTextField>(pc, outlet).StringValue;
		}

		// The settings window shows the user id, total and used quota, expiry date, and the saved proxy and speed.
		[Fact]
		public void SettingsShowAccountProxyAndSpeed()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "settings", out user, out folder);
			PreferencesController pc = null;
			string port = ClosedPort().ToString();
			KeepingProxy(() =>
			{
				string[] values = { "Y", "127.0.0.1", port, "pu", "pp", "300" };
				for (int i = 0; i < ProxyNames.Length; i++)
					CloudFixture.Set(cloud.Lorravel, ProxyNames[i], values[i]);
				pc = Settings(c);
			});
			Assert.True(pc.Window.IsVisible);
			Assert.Equal(user, Text(pc, "UserID"));
			Assert.Equal("2 GB", Text(pc, "TotalSpace"));
			Assert.Equal("0 MB", Text(pc, "UsedSpace"));
			Assert.Equal("2030/12/31", Text(pc, "ExpireAt"));
			Assert.Equal(1, CloudFixture.Outlet<NSMatrix>(pc, "proxySelection").SelectedCell.Tag);
			Assert.Equal("127.0.0.1", Text(pc, "proxyServer"));
			Assert.Equal(port, Text(pc, "proxyPort"));
			Assert.Equal("pu", Text(pc, "proxyUserID"));
			Assert.Equal("pp", Text(pc, "proxyPassword"));
			Assert.Equal(1, CloudFixture.Outlet<NSMatrix>(pc, "labelP01_uploadspeed").SelectedCell.Tag);
			Assert.Equal("300", Text(pc, "textboxSpeed"));
		}

		// applyProxy: stores the speed and proxy, read back by the engine (getProxy, which its requests use;
		// they bypass a proxy for the loopback stand-in); a speed that is not a number clears the field and stores nothing.
		[Fact]
		public void ApplyProxyStoresWhatTheEngineUses()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "proxy", out user, out folder);
			PreferencesController pc = Settings(c);
			string port = ClosedPort().ToString();
			KeepingProxy(() =>
			{
				CloudFixture.Outlet<NSMatrix>(pc, "labelP01_uploadspeed").SelectCellWithTag(1);
				CloudFixture.Outlet<NSTextField>(pc, "textboxSpeed").StringValue = "512";
				CloudFixture.Outlet<NSMatrix>(pc, "proxySelection").SelectCellWithTag(1);
				CloudFixture.Outlet<NSTextField>(pc, "proxyServer").StringValue = "127.0.0.1";
				CloudFixture.Outlet<NSTextField>(pc, "proxyPort").StringValue = port;
				CloudFixture.Outlet<NSTextField>(pc, "proxyUserID").StringValue = "pu";
				CloudFixture.Outlet<NSTextField>(pc, "proxyPassword").StringValue = "pp";
				CloudFixture.Send(pc, "applyProxy:");
				Assert.Equal(new[] { "Y", "127.0.0.1", port, "pu", "pp", "512" }, ProxyNames.Select(c.ld2.getProxy));
				Assert.Equal(c.ld2.MSG102, Key(cloud.Lorravel).GetValue("Smsg"));
				Assert.False(pc.Window.IsVisible);

				CloudFixture.Outlet<NSTextField>(pc, "textboxSpeed").StringValue = "fast";
				CloudFixture.Outlet<NSTextField>(pc, "proxyServer").StringValue = "other";
				CloudFixture.Send(pc, "applyProxy:");
				Assert.Equal("", Text(pc, "textboxSpeed"));
				Assert.Equal("512", c.ld2.getProxy("UploadSpeedInKbps"));
				Assert.Equal("127.0.0.1", c.ld2.getProxy("ProxyUrl"));
			});
		}

		// Choosing a speed limit fills 2000 and enables the field, no limit disables it; the proxy
		// choice enables or disables its four fields, the password check box the credentials; an empty speed clears
		// and stores nothing; no limit stores 0 and no proxy stores N.
		[Fact]
		public void ProxyAndSpeedValidation()
		{
			string user, folder;
			PreferencesController pc = Settings(LoggedIn(cloud, "rules", out user, out folder));
			NSMatrix speed = CloudFixture.Outlet<NSMatrix>(pc, "labelP01_uploadspeed"), proxy = CloudFixture.Outlet<NSMatrix>(pc, "proxySelection");
			NSTextField box = CloudFixture.Outlet<NSTextField>(pc, "textboxSpeed");
			NSControl[] proxyFields = new[] { "proxyServer", "proxyPort", "proxyUserID", "proxyPassword" }.Select(n => CloudFixture.Outlet<NSControl>(pc, n)).ToArray();

			speed.SelectCellWithTag(1);
			CloudFixture.Send(pc, "actionSpeedLimite:", speed);
			Assert.Equal("2000", box.StringValue);
			Assert.True(box.Enabled);
			speed.SelectCellWithTag(0);
			CloudFixture.Send(pc, "actionSpeedLimite:", speed);
			Assert.False(box.Enabled);

			proxy.SelectCellWithTag(1);
			CloudFixture.Send(pc, "changeProxySelection:", proxy);
			Assert.All(proxyFields, f => Assert.True(f.Enabled));
			NSButton check = CloudFixture.Outlet<NSButton>(pc, "proxyPasswordCheck");
			check.State = NSCellStateValue.Off;
			CloudFixture.Send(pc, "checkProxyPassword:", check);
			Assert.Equal(new[] { true, true, false, false }, proxyFields.Select(f => f.Enabled));
			check.State = NSCellStateValue.On;
			CloudFixture.Send(pc, "checkProxyPassword:", check);
			Assert.All(proxyFields, f => Assert.True(f.Enabled));
			proxy.SelectCellWithTag(0);
			CloudFixture.Send(pc, "changeProxySelection:", proxy);
			Assert.All(proxyFields, f => Assert.False(f.Enabled));

			KeepingProxy(() =>
			{
				CloudFixture.Set(cloud.Lorravel, "UploadSpeedInKbps", "700");
				CloudFixture.Set(cloud.Lorravel, "UseProxy", "Y");
				speed.SelectCellWithTag(1);
				box.StringValue = "";
				CloudFixture.Send(pc, "applyProxy:");
				Assert.Equal(new[] { "700", "Y" }, new[] { Proxy("UploadSpeedInKbps"), Proxy("UseProxy") });
				speed.SelectCellWithTag(0);
				CloudFixture.Send(pc, "applyProxy:");
				Assert.Equal(new[] { "0", "N" }, new[] { Proxy("UploadSpeedInKbps"), Proxy("UseProxy") });
			});
		}

		// The connection test says MSG104 when the gateway answers and MSG105 when it does not.
		[Fact]
		public void ConnectionTestTellsWhetherTheGatewayAnswers()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "conn", out user, out folder);
			PreferencesController pc = Settings(c);
			CloudFixture.Send(pc, "actionConnectionTest:");
			Assert.Equal(c.ld2.MSG104, NSAlert.Last.InformativeText);
			try
			{
				CloudFixture.Set(cloud.Lorravel, "serviceGatewayURL", "http://127.0.0.1:" + ClosedPort() + "/sg");
				CloudFixture.Send(pc, "actionConnectionTest:");
				Assert.Equal(c.ld2.MSG105, NSAlert.Last.InformativeText);
			}
			finally
			{
				CloudFixture.Set(cloud.Lorravel, "serviceGatewayURL", cloud.Url + "/sg");
			}
		}

		// Get log hands the engine's log.txt to `open`.
		[Fact]
		public void GetLogOpensTheLogFile()
		{
			string user, folder;
			PreferencesController pc = Settings(LoggedIn(cloud, "log", out user, out folder));
			string log = StandInLog();
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".BRIVERIA", cloud.WorkID, "log.txt");
			CloudFixture.Send(pc, "actionGetLog:");
			Assert.True(Logged(log, l => l == "open " + path));
			Assert.True(File.Exists(path));
		}

		// Log out asks (MSG103); Cancel changes nothing; OK clears the token and password, kills the watcher
		// and exits; "Clear settings and log out" also resets the wizard and removes the temp folders.
		[Fact]
		public void LogoutClearsLoginAndExits()
		{
			string user, folder;
			MainWindowController c = LoggedIn(cloud, "logout", out user, out folder);
			StopTray(c);
			string passwordName = new SimpleEncrypt(cloud.WorkID).StringEncrypt("USERPASSWORD");
			string token = (string)Key(cloud.Lorravel + "/" + user).GetValue("Token");
			string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".BRIVERIA", cloud.WorkID);
			string[] temp = { "aws", "TempDownload", "TempUpload", "UNIQUE" };
			CloudFixture.Set(cloud.Lorravel + "/" + user, "OOBEHadRun", "1");
			foreach (int answer in new[] { 1, 0, 2 })
			{
				PreferencesController pc = Settings(c);
				System.Timers.Timer exit = new System.Timers.Timer();
				CloudFixture.SetField(pc, "ExitTimer", exit);
				foreach (string t in temp)
					Directory.CreateDirectory(Path.Combine(data, t));
				Process watcher = Watcher(cloud);
				NSAlert.Answer = answer;
				CloudFixture.Send(pc, "Logout:");
				Assert.Equal(c.ld2.MSG103, NSAlert.Last.InformativeText);
				if (answer == 1)
				{
					Assert.Equal(token, Key(cloud.Lorravel + "/" + user).GetValue("Token"));
					Assert.Equal("secret", Key(cloud.Lorravel + "/A2").GetValue(passwordName));
					Assert.False(exit.Enabled);
					watcher.Kill();
					continue;
				}
				Assert.Equal("", Key(cloud.Lorravel + "/" + user).GetValue("Token"));
				Assert.Equal("", Key(cloud.Lorravel + "/A2").GetValue(passwordName));
				Assert.True(CloudFixture.WaitFor(() => watcher.HasExited, 10));
				Assert.True(exit.Enabled);
				exit.Enabled = false;
				Assert.Equal(answer == 0 ? "1" : "0", Key(cloud.Lorravel + "/" + user).GetValue("OOBEHadRun"));
				Assert.All(temp, t => Assert.Equal(answer == 0, Directory.Exists(Path.Combine(data, t))));
			}
		}
	}
}
