using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using FenbeTec;
using Microsoft.Win32;
using MonoMac.AppKit;
using RalvoRio.Lorravel;
using Xunit;

namespace WebStorage.Tests
{
	[Collection("cloud")]
	public class LoginTests
	{
		readonly CloudFixture cloud;

		public LoginTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		// A program start with nobody logged in: the login window.
		MainWindowController LoginWindow()
		{
			CloudFixture.Set(cloud.Lorravel, "UserID", "");
			return StartTests.Launch();
		}

		static NSTextField Text(MainWindowController c, string outlet)
		{
			return CloudFixture.Outlet<NSTextField>(c, outlet);
		}

		static int Tab(MainWindowController c)
		{
			return CloudFixture.Outlet<NSTabView>(c, "tabs").SelectedIndex;
		}

		static void Login(MainWindowController c, string user, string password, string selector = "loginButton:")
		{
			Text(c, "userID").StringValue = user;
			Text(c, "userPassword").StringValue = password;
			CloudFixture.Send(c, selector);
		}

		// What the alerts printed (the stand-in NSAlert prints each one) while the action ran.
		static string Alerts(Action action)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try { action(); }
			finally { Console.SetOut(console); }
			console.Write(output.ToString());
			return output.ToString();
		}

		// A wrong password alerts MSG114 with the status; the right one opens the wizard the first time;
		// when the wizard ran before, Enter in the password field closes the window and the engine syncs MySyncFolder.
		[Fact]
		public void LoginOpensWizardOrStartsSync()
		{
			string user = cloud.AddAccount("login");
			MainWindowController c = LoginWindow();
			Assert.Contains(c.ld2.MSG114 + " ( 3 )", Alerts(() => Login(c, user, "wrong")));
			Assert.Equal(0, Tab(c));
			Login(c, user, "secret");
			Assert.Equal(2, Tab(c));
			Assert.Equal(user, c.ld2.userID);

			string again = cloud.AddAccount("login");
			string folder = Path.Combine(Path.GetTempPath(), "login-" + again, "MySyncFolder");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "hello.txt"), "hello");
			CloudFixture.Set(cloud.Lorravel + "/" + again, "OOBEHadRun", "1");
			CloudFixture.Set(cloud.Lorravel + "/" + again + "/BackupSetting", "MySyncFolderPath", folder);
			c = LoginWindow();
			Login(c, again, "secret", "pa:");
			Assert.False(c.Window.IsVisible);
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(again).Any(e => e[0] == "hello.txt")));
		}

		// loginProcess's other branches: 504 shows the OTP field and the code gets in; 508 (three wrong passwords)
		// swaps id/password for the captcha image and answer field, and the answer gets in; 2 alerts MSG101 and
		// clears the saved gateway. (252 is in ResendRegistrationMail.)
		[Fact]
		public void LoginStatusBranches()
		{
			MainWindowController c = LoginWindow();
			NSTextField code = Text(c, "textboxL01_OTP"), label = Text(c, "labelL01_OTP");
			string otp = cloud.AddAccount("otp", otp: "123456");
			Login(c, otp, "secret");
			Assert.False(code.Hidden);
			Assert.Equal(c.ld2.MSG_OTP, label.StringValue);
			code.StringValue = "123456";
			CloudFixture.Send(c, "loginButton:");
			Assert.Equal(otp, c.ld2.userID);
			Assert.True(code.Hidden);

			string captcha = cloud.AddAccount("captcha");
			for (int i = 0; i < 3; i++)
				Login(c, captcha, "wrong");
			NSImageView image = CloudFixture.Outlet<NSImageView>(c, "imageL01_Captcha");
			Assert.False(image.Hidden);
			Assert.True(Text(c, "userID").Hidden && Text(c, "userPassword").Hidden);
			Assert.False(code.Hidden);
			Assert.Equal(c.ld2.MSG_Capchar, label.StringValue);
			// the answer goes with the hidden (wrong) password: 3, the fields come back; the right one gets a new picture
			Func<string> answer = () => Regex.Match(new WebClient().DownloadString(image.Image.Source), @">(\d+)<").Groups[1].Value;
			code.StringValue = answer();
			Assert.Contains(c.ld2.MSG114 + " ( 3 )", Alerts(() => CloudFixture.Send(c, "loginButton:")));
			Assert.True(image.Hidden);
			Login(c, captcha, "secret");
			Assert.False(image.Hidden);
			code.StringValue = answer();
			CloudFixture.Send(c, "loginButton:");
			Assert.Equal(captcha, c.ld2.userID);
			Assert.True(image.Hidden);

			string moved = cloud.AddAccount("moved", moved: "1");
			CloudFixture.Set(cloud.Lorravel, "serviceGatewayURL", cloud.Url + "/sg");
			Assert.Contains(c.ld2.MSG101, Alerts(() => Login(c, moved, "secret")));
			Assert.Equal("", Registry.CurrentUser.CreateSubKey(cloud.Lorravel).GetValue("serviceGatewayURL"));
		}

		// The private cloud's skip-SSL choice goes with the program's own login and upload requests: no certificate
		// check is left switched off for the whole process.
		[Fact]
		public void SkipSSLStaysWithTheProgramsOwnRequests()
		{
			string user = cloud.AddAccount("ssl");
			string mine;
			SyncTests.SavedLogin(cloud, user, out mine);
			AAA auth = new AAA { userID = user, userPassword = "secret", isPrivate = true, WorkID = cloud.WorkID,
				lorravelKeyPath = cloud.Lorravel, PrivateClientResxSGUrl = cloud.Url + "/sg", pass_SSL = true };
			auth.requestToken();
			Assert.Equal("0", auth.status);
			File.WriteAllText(Path.Combine(mine, "a.txt"), "a");
			new BulkProcess { pass_SSL = true }.scanSyncFolders();
			Assert.NotNull(SyncTests.Entry(cloud, user, "a.txt"));
			Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
		}

		// The OpenID sign-in page comes back with the token reply between AWSSTART and AWSEND, and the user
		// is logged in without a password (first run: the wizard); the login menu then signs in again, once.
		[Fact]
		public void OpenIDSignInLogsIn()
		{
			string user = cloud.AddAccount("openid");
			File.WriteAllText(Path.Combine(cloud.DataFolder, "openid.txt"), user);
			cloud.UsePrivateCloud("openid/PrivateCloud.resx");
			try
			{
				MainWindowController c = LoginWindow();
				Assert.Equal(user, c.ld2.userID);
				Assert.Equal(2, Tab(c));
				Assert.True(c.Window.IsVisible);
				Assert.NotEqual("", Registry.CurrentUser.CreateSubKey(cloud.Lorravel + "/" + user).GetValue("Token"));
				string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".BRIVERIA", cloud.WorkID, "log.txt");
				Func<int> logins = () => File.ReadAllLines(log).Count(l => l.EndsWith("RequestTokenXML login OK!"));
				int before = logins();
				TrayTests.Click(c, "loginMenu");
				Assert.Equal(before + 1, logins());
			}
			finally
			{
				cloud.UsePrivateCloud("PrivateCloud.resx");
			}
		}

		// The sign-up form checks its fields (MSG116, labelR01_2, labelR01_4, MSG111), the server creates
		// the account (bubble MSG112, activation mail, back to login), and the same id again alerts MSG115.
		[Fact]
		public void CreateAccount()
		{
			MainWindowController c = LoginWindow();
			CloudFixture.Send(c, "createButton:");
			Assert.Equal(1, Tab(c));
			NSTextField id = Text(c, "signUPID"), password = Text(c, "signUPPASSWORD"), password2 = Text(c, "signUPPASSWORD2");
			Assert.Contains(c.ld2.MSG116, Alerts(() => CloudFixture.Send(c, "actionButtonR01_Next:")));
			id.StringValue = "not-an-address";
			password.StringValue = password2.StringValue = "short";
			CloudFixture.Send(c, "actionButtonR01_Next:");
			Assert.False(Text(c, "labelR01_2").Hidden);
			string user = "new-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
			id.StringValue = user;
			CloudFixture.Send(c, "actionButtonR01_Next:");
			Assert.False(Text(c, "labelR01_4").Hidden);
			password.StringValue = "password1";
			password2.StringValue = "password2";
			Assert.Contains(c.ld2.MSG111, Alerts(() => CloudFixture.Send(c, "actionButtonR01_Next:")));
			password2.StringValue = "password1";
			CloudFixture.Send(c, "actionButtonR01_Next:");
			Assert.Equal(6, Tab(c));

			CloudFixture.Outlet<NSButton>(c, "checkBoxEDM").State = NSCellStateValue.On;
			CloudFixture.Send(c, "register:");
			Assert.Equal(c.ld2.MSG112, Registry.CurrentUser.CreateSubKey(cloud.Lorravel).GetValue("Smsg"));
			Assert.Equal(0, Tab(c));
			Assert.Equal(user, Text(c, "userID").StringValue);
			Assert.Contains(user, File.ReadAllText(Path.Combine(cloud.DataFolder, "mail.txt")));
			Assert.Contains(c.ld2.MSG115, Alerts(() => CloudFixture.Send(c, "register:")));
		}

		// A not activated account's login goes to tab 7 (status 252); resending the mail with a wrong
		// password alerts "Please retry!", with the right one the server mails again and the login page returns.
		[Fact]
		public void ResendRegistrationMail()
		{
			string user = cloud.AddAccount("resend", active: "0");
			MainWindowController c = LoginWindow();
			Login(c, user, "secret");
			Assert.Equal(7, Tab(c));
			Text(c, "userPassword").StringValue = "wrong";
			Assert.Contains("Please retry!", Alerts(() => CloudFixture.Send(c, "buttonL02_0:")));
			Assert.Equal(7, Tab(c));
			Text(c, "userPassword").StringValue = "secret";
			CloudFixture.Send(c, "buttonL02_0:");
			Assert.Equal(0, Tab(c));
			Assert.Equal("", Text(c, "userPassword").StringValue);
			Assert.Contains("To: " + user, File.ReadAllText(Path.Combine(cloud.DataFolder, "mail.txt")));
		}

		// The wizard's pages lead to the MySyncFolder page with the default folder; Next creates and
		// stores it, starts the engine for the user, marks the wizard as run and opens the folder. A folder the user
		// picks instead, its name with spaces, goes whole to the Finder sidebar script.
		[Fact]
		public void WizardSetsUpMySyncFolder()
		{
			string user = cloud.AddAccount("wizard");
			MainWindowController c = LoginWindow();
			Login(c, user, "secret");
			CloudFixture.Send(c, "buttonOOBE00:");
			Assert.Equal(3, Tab(c));
			CloudFixture.Send(c, "buttonOOBE01:");
			Assert.Equal(4, Tab(c));
			CloudFixture.Send(c, "buttonOOBE02:");
			Assert.Equal(8, Tab(c));
			string folder = CloudFixture.Outlet<NSPathControl>(c, "pathSel_Sel").StringValue;
			Assert.EndsWith(Path.Combine(user, "MySyncFolder"), folder);

			string log = TrayTests.StandInLog();
			CloudFixture.Send(c, "acbutton_OOBE_MySyncFolder_N:");

			Assert.True(Directory.Exists(folder));
			Assert.Equal(folder, Registry.CurrentUser.CreateSubKey(cloud.Lorravel + "/" + user + "/BackupSetting").GetValue("MySyncFolderPath"));
			Assert.Equal("1", Registry.CurrentUser.CreateSubKey(cloud.Lorravel + "/" + user).GetValue("OOBEHadRun"));
			Assert.False(c.Window.IsVisible);
			Assert.True(TrayTests.Logged(log, l => l == "open " + folder));
			File.WriteAllText(Path.Combine(folder, "first.txt"), "first");
			Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Any(e => e[0] == "first.txt")));

			string other = cloud.AddAccount("wizard");
			c = LoginWindow();
			Login(c, other, "secret");
			foreach (string page in new[] { "buttonOOBE00:", "buttonOOBE01:", "buttonOOBE02:" })
				CloudFixture.Send(c, page);
			// two spaces: a path split into arguments comes back joined by one
			folder = Path.Combine(Path.GetTempPath(), "wizard-" + other, "My  Sync Folder");
			Directory.CreateDirectory(folder);
			CloudFixture.Outlet<NSPathControl>(c, "pathSel_Sel").StringValue = folder;
			CloudFixture.Send(c, "acPathSel:");
			log = TrayTests.StandInLog();
			CloudFixture.Send(c, "acbutton_OOBE_MySyncFolder_N:");
			Assert.True(TrayTests.Logged(log, l => l.StartsWith("osascript ") && l.EndsWith("addMySyncFolder.scpt " + folder)));
		}
	}
}
