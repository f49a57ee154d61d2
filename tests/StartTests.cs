using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using FenbeTec;
using Microsoft.Win32;
using MonoMac.AppKit;
using RalvoRio.Lorravel;
using Xunit;

namespace WebStorage.Tests
{
	[Collection("cloud")]
	public class StartTests
	{
		readonly CloudFixture cloud;

		public StartTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		// A fresh start of the program (its tray item is made once per process).
		public static MainWindowController Launch()
		{
			// The static tray item is cleared first so that this start makes its own tray item
			// rather than keeping the one made by an earlier start in the same process.
			typeof(MainWindowController).GetField("_statusItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
			AppDelegate app = new AppDelegate();
			app.FinishedLaunching(null);
			return (MainWindowController)CloudFixture.Field(app, "mainWindowController");
		}

		// The tray menu is titled from the English strings file; the login window shows while nobody is
		// logged in; with a saved login the window stays hidden and the engine syncs MySyncFolder.
		[Fact]
		public void StartShowsLoginThenStartsEngineForSavedLogin()
		{
			// An empty UserID means no saved login, so the first start must show the login window.
			CloudFixture.Set(cloud.Lorravel, "UserID", "");
			MainWindowController first = Launch();
			Hashtable strings = new Hashtable();
			// The expected titles are read by key from en.resx, so the test follows the strings
			// file rather than fixed text.
			foreach (DictionaryEntry d in new ResXResourceReader(Path.Combine(CloudFixture.Languages, "en.resx")))
				strings[d.Key] = d.Value;
			NSMenuItem[] items = first.ld2._statusItem.Menu.ItemArray();
			Assert.Equal((string)strings["MSG15"], items[0].Title);
			Assert.Equal((string)strings["MSG39"], items[items.Length - 1].Title);
			Assert.True(first.Window.IsVisible);

			string user = cloud.AddAccount("start");
			AAA auth = new AAA { userID = user, userPassword = "secret", isPrivate = true, WorkID = cloud.WorkID,
				lorravelKeyPath = cloud.Lorravel, PrivateClientResxSGUrl = cloud.Url + "/sg" };
			auth.requestToken();
			Assert.Equal("0", auth.status);
			string folder = Path.Combine(Path.GetTempPath(), "start-" + user, "MySyncFolder");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "hello.txt"), "hello");
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "MySyncFolderPath", folder);

			MainWindowController second = Launch();
			Assert.False(second.Window.IsVisible);
			Assert.Equal(user, second.ld2.userID);
			// The upload happens in the background, so the test polls until hello.txt, written
			// before the start, shows up on the server.
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Any(e => e[0] == "hello.txt")));
		}
	}
}
