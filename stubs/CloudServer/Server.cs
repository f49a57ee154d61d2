// Stand-in for the WebStorage cloud service (service gateway, relays, update feed, OpenID sign-in),
// written from the client's calls. HTTP on 127.0.0.1 only; its state lives in
// plain files in its data folder: accounts.txt, mail.txt, openid.txt, update.txt and files/ (see Tree.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace CloudServer
{
	public partial class StandInServer
	{
		class Account
		{
			public string UserID, Password, Otp, Expire, Captcha = "";
			public bool Active, Share, Moved;
			public long QuotaMB;
			public int Failures;
		}

		readonly int port;
		readonly string dataFolder;
		readonly object gate = new object();
		readonly Random random = new Random();
		HttpListener listener;
		List<Account> accounts = new List<Account>();
		Dictionary<string, string> tokens = new Dictionary<string, string>();   // token -> userid
		Dictionary<string, string> captchas = new Dictionary<string, string>(); // captcha id -> code
		int scrip;

		public string BaseUrl { get { return "http://127.0.0.1:" + port; } }

		public StandInServer(int port, string dataFolder)
		{
			this.port = port;
			this.dataFolder = Path.GetFullPath(dataFolder);
		}

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: mono CloudServer.exe <port> <datafolder>");
				Environment.Exit(1);
			}
			StandInServer server = new StandInServer(Convert.ToInt32(args[0]), args[1]);
			server.Start();
			Console.WriteLine("stand-in cloud service on " + server.BaseUrl + ", data in " + server.dataFolder);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
			LoadAccounts();
			LoadTree();
			listener = new HttpListener();
			listener.Prefixes.Add(BaseUrl + "/");
			listener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
			listener.Close();
		}

		void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch { continue; }
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		void Serve(HttpListenerContext context)
		{
			try
			{
				string body;
				using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					body = reader.ReadToEnd();
				lock (gate)
					Route(context, body);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(context.Request.Url + ": " + ex.Message);
				try { context.Response.StatusCode = 500; } catch { }
			}
			try { context.Response.Close(); } catch { }
		}

		void Route(HttpListenerContext context, string body)
		{
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath;
			if (request.HttpMethod == "POST" && body == "OSX test")
				Send(context, 200, "text/plain", "");
			else if (path.Contains("/webrelay/directdownload/"))
				DirectDownload(context, path.Substring(path.IndexOf("/directdownload/") + 16).Trim('/'), request.QueryString["fi"], request.QueryString["of"]);
			else if (path.StartsWith("/captcha/") && captchas.ContainsKey(Path.GetFileNameWithoutExtension(path)))
				Send(context, 200, "image/svg+xml", "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"160\" height=\"50\">"
					+ "<rect width=\"160\" height=\"50\" fill=\"#eeeeee\"/><text x=\"20\" y=\"35\" font-size=\"28\" font-family=\"monospace\">"
					+ captchas[Path.GetFileNameWithoutExtension(path)] + "</text></svg>");
			else if (path.EndsWith("/member/activate/"))
				Activate(context, request.QueryString["u"] ?? "");
			else if (path.EndsWith("/openid/return/"))
				Send(context, 200, "text/html", "<html><body>Signed in.</body></html>");
			else if (path.EndsWith("/openid/"))
				OpenID(context, request.QueryString["proxyreturn"] ?? "AWSSTART#sAWSEND");
			else if (path.EndsWith("/update/"))
				UpdateFeed(context, request.QueryString["v"] ?? "");
			else if (request.HttpMethod != "POST")
				Send(context, 404, "text/plain", "not found");
			else
			{
				// XML calls: the last two path segments name the call, e.g. /sg/member/requesttoken/ or /folder/browse/.
				string[] parts = path.Trim('/').Split('/');
				string call = parts.Length < 2 ? "" : parts[parts.Length - 2] + "/" + parts[parts.Length - 1];
				XmlDocument doc = new XmlDocument();
				try { doc.LoadXml(body); }
				catch { Send(context, 400, "text/plain", "bad request"); return; }
				string reply = Call(call, doc.DocumentElement);
				if (reply == null)
					Send(context, 404, "text/plain", "not found");
				else
					Send(context, 200, "text/xml; charset=utf-8", reply);
			}
		}

		string Call(string call, XmlElement q)
		{
			switch (call)
			{
				case "sp/getservicegateway": return Reply("getservicegateway", 0, "<servicegateway>" + BaseUrl + "/sg</servicegateway>");
				case "member/requesttoken": return RequestToken(q);
				case "member/register": return Register(q);
				case "member/resendregistration": return Resend(q);
			}
			return TreeCall(call, q);
		}

		static void Send(HttpListenerContext context, int status, string type, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			context.Response.StatusCode = status;
			context.Response.ContentType = type;
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		// Every reply: <root><status>N</status><scrip>S</scrip>...</root>, status written once.
		string Reply(string root, int status, string inner)
		{
			scrip++;
			return "<" + root + "><status>" + status + "</status><scrip>" + scrip + "</scrip>" + inner + "</" + root + ">";
		}

		static string Value(XmlElement q, string name)
		{
			XmlNode node = q.SelectSingleNode(name);
			return node == null ? "" : node.InnerText.Trim();
		}

		// ---- accounts.txt: userid, password, active, otp, quotaMB, expire, share, moved (tab-separated) ----

		void LoadAccounts()
		{
			accounts.Clear();
			string file = Path.Combine(dataFolder, "accounts.txt");
			if (!File.Exists(file))
				return;
			foreach (string line in File.ReadAllLines(file))
			{
				if (line.Trim() == "")
					continue;
				string[] f = line.Split('\t');
				Func<int, string, string> at = (i, missing) => i < f.Length && f[i].Trim() != "" ? f[i].Trim() : missing;
				accounts.Add(new Account {
					UserID = f[0].Trim(), Password = f.Length > 1 ? f[1] : "", Active = at(2, "1") == "1", Otp = at(3, ""),
					QuotaMB = Convert.ToInt64(at(4, "1024")), Expire = at(5, "2099-12-31"), Share = at(6, "1") == "1", Moved = at(7, "0") == "1" });
			}
		}

		void SaveAccounts()
		{
			File.WriteAllLines(Path.Combine(dataFolder, "accounts.txt"), accounts.Select(a => string.Join("\t", a.UserID, a.Password,
				a.Active ? "1" : "0", a.Otp, a.QuotaMB.ToString(), a.Expire, a.Share ? "1" : "0", a.Moved ? "1" : "0")).ToArray());
		}

		Account FindAccount(string userID)
		{
			return accounts.FirstOrDefault(a => string.Equals(a.UserID, userID.Trim(), StringComparison.OrdinalIgnoreCase));
		}

		string RequestToken(XmlElement q)
		{
			Account a = FindAccount(Value(q, "userid"));
			string password = Value(q, "password"), otp = Value(q, "otp");
			if (a == null)
				return Reply("requesttoken", 3, "");
			if (a.Moved)
				return Reply("requesttoken", 2, "");
			if (a.Failures >= 3)
			{
				// locked: <otp> must answer the current picture, then the password is checked as usual
				if (otp != a.Captcha)
					return CaptchaReply(a);
				if (password != a.Password)
					return Reply("requesttoken", 3, "");
				otp = "";
			}
			else if (password != a.Password)
			{
				a.Failures++;
				return a.Failures >= 3 ? CaptchaReply(a) : Reply("requesttoken", 3, "");
			}
			a.Failures = 0;
			if (!a.Active)
				return Reply("requesttoken", 252, "");
			if (a.Otp != "" && otp != a.Otp)
				return Reply("requesttoken", 504, "");
			return TokenReply(a);
		}

		string CaptchaReply(Account a)
		{
			string id = Guid.NewGuid().ToString("N");
			a.Captcha = random.Next(10000, 100000).ToString();
			captchas[id] = a.Captcha;
			return Reply("requesttoken", 508, "<captchaurl>" + BaseUrl + "/captcha/" + id + ".svg</captchaurl>");
		}

		string TokenReply(Account a)
		{
			string token = Guid.NewGuid().ToString("N");
			tokens[token] = a.UserID;
			string relay = BaseUrl;
			return Reply("requesttoken", 0, "<userid>" + a.UserID + "</userid><token>" + token + "</token>"
				+ "<inforelay>" + relay + "</inforelay><filerelay>" + relay + "</filerelay><webrelay>" + relay + "</webrelay>"
				+ "<navigate>" + relay + "/</navigate><package><quota>" + a.QuotaMB + "</quota><used>" + (UsedBytes(a.UserID) + 1048575) / 1048576 + "</used>"
				+ "<expire>" + (a.Expire.Length == 10 ? a.Expire + " 00:00:00" : a.Expire) + "</expire><share>" + (a.Share ? "1" : "0") + "</share></package>");
		}

		string Register(XmlElement q)
		{
			string userID = Value(q, "userid");
			if (userID == "" || Value(q, "password") == "")
				return Reply("register", 3, "");
			if (FindAccount(userID) != null)
				return Reply("register", 234, "");
			Account a = new Account { UserID = userID, Password = Value(q, "password"), Active = false, Otp = "", QuotaMB = 1024,
				Expire = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd"), Share = true };
			accounts.Add(a);
			SaveAccounts();
			if (Value(q, "sendemail") == "1")
				Mail(a);
			return Reply("register", 0, "");
		}

		string Resend(XmlElement q)
		{
			Account a = FindAccount(Value(q, "userid"));
			if (a == null || a.Active || a.Password != Value(q, "password"))
				return Reply("resendregistration", 3, "");
			Mail(a);
			return Reply("resendregistration", 0, "");
		}

		void Mail(Account a)
		{
			File.AppendAllText(Path.Combine(dataFolder, "mail.txt"), "To: " + a.UserID + "\nSubject: Activate your account\n\n"
				+ "Open this link to activate your account: " + BaseUrl + "/member/activate/?u=" + a.UserID + "\n\n");
		}

		void Activate(HttpListenerContext context, string userID)
		{
			Account a = FindAccount(userID);
			if (a == null)
			{
				Send(context, 404, "text/html", "<html><body>No such account.</body></html>");
				return;
			}
			a.Active = true;
			SaveAccounts();
			Send(context, 200, "text/html", "<html><body>Account " + SecurityElement.Escape(a.UserID) + " activated.</body></html>");
		}

		// OpenID sign-in: signs in the account named in openid.txt and sends the browser back with the token reply
		// in place of "#s" (MainWindowController reads what is between AWSSTART and AWSEND).
		void OpenID(HttpListenerContext context, string proxyReturn)
		{
			string file = Path.Combine(dataFolder, "openid.txt");
			Account a = File.Exists(file) ? FindAccount(File.ReadAllText(file).Trim()) : null;
			if (a == null)
			{
				Send(context, 404, "text/html", "<html><body>No account to sign in.</body></html>");
				return;
			}
			context.Response.Redirect(BaseUrl + "/openid/return/?r=" + HttpUtility.UrlEncode(proxyReturn).Replace("%23s", HttpUtility.UrlEncode(TokenReply(a))));
		}

		// update.txt: line 1 version, line 2 download link, line 3 description.
		void UpdateFeed(HttpListenerContext context, string askedVersion)
		{
			string file = Path.Combine(dataFolder, "update.txt");
			string item = "";
			if (File.Exists(file))
			{
				string[] lines = File.ReadAllLines(file);
				if (lines.Length >= 2 && Newer(lines[0].Trim(), askedVersion.Trim()))
					item = "<item><title>aws-updater</title><link>" + SecurityElement.Escape(lines[1].Trim()) + "</link><guid>"
						+ SecurityElement.Escape(lines[0].Trim()) + "</guid><description>" + SecurityElement.Escape(lines.Length > 2 ? lines[2] : "")
						+ "</description></item>";
			}
			Send(context, 200, "application/rss+xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?><rss version=\"2.0\"><channel>"
				+ "<title>WebStorage updates</title><link>" + BaseUrl + "/update/</link><description>stand-in update feed</description>"
				+ item + "</channel></rss>");
		}

		static bool Newer(string version, string asked)
		{
			Version v, a;
			if (Version.TryParse(version, out v) && Version.TryParse(asked, out a))
				return v > a;
			return string.CompareOrdinal(version, asked) > 0;
		}
	}
}
