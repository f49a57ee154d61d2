/*
 * Checks a remote RSS feed for an update on Windows. CheckUpdate first loads optional
 * private-cloud settings from a resource file, then fills placeholders in the request URL from
 * registry values and the user's language. It reads proxy settings from the current user's
 * registry key, downloads the response and parses it as RSS. Results come back through public
 * fields (UpdateDownloadUrl, UpdateDownloadVersion) and the boolean return. WorkID, set by
 * LoadPrivateInfo, picks a subkey for both the per-user and the machine registry lookups, so
 * LoadPrivateInfo must run before them, as CheckUpdate does.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Resources;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Globalization;

public class UpdateClass
{
	/// <summary>
	/// Built on first use and shared by all instances; maps a two-letter language prefix to the
	/// case number used by the switch in LanguageSetCheck_ForServer.
	/// </summary>
	static Dictionary<string, int> languageIndex;

	[DllImport("kernel32", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "GetSystemDefaultLangID", ExactSpelling = true, SetLastError = true)]
	public static extern short GetSystemDefaultLangID();
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	private extern static long IsWow64Process(long hProcess, ref bool Wow64Process);
	/// <summary>
	/// Reports a 64-bit OS when a "ProgramFilesDir (x86)" value exists under CurrentVersion or its
	/// Wow6432Node copy. Any exception, such as a missing key making OpenSubKey return null, yields
	/// false.
	/// </summary>
	private bool System_OSPlatformIsX64 {
		get {
			bool functionReturnValue = false;
			try {
				string strValue = "";
				strValue = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion", false).GetValue("ProgramFilesDir (x86)", "").ToString();
				if (string.IsNullOrEmpty(strValue)) {
					strValue = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion", false).GetValue("ProgramFilesDir (x86)", "").ToString();
					if (string.IsNullOrEmpty(strValue)) {
						functionReturnValue = false;
					} else {
						functionReturnValue = true;
					}

				} else {
					functionReturnValue = true;
				}

			} catch {
				functionReturnValue = false;
			}


			return functionReturnValue;
		}
	}
	/// <summary>
	/// CheckUpdate replaces %value1%, %value2%, %value3%, %aid% and %version% with the machine
	/// version, the per-user VersionZ value, the server language code, Uid and MacVersion. Replace
	/// leaves the string unchanged for any token it does not contain.
	/// </summary>
	public string rss_update_url = "https://update.cloudsync.example/gus/AWS/awssync4mac/?id=%aid%&v=%version%";
	/// <summary>
	/// The caller sets Uid and MacVersion before CheckUpdate, because they are substituted into the
	/// URL. When they are empty, the token is replaced by nothing.
	/// </summary>
	public string Uid = "";
	public string MacVersion = "";

	/// <summary>
	/// Holds the raw body of the last response read by CheckUpdate.
	/// </summary>
	private string responseString = "";
	private string proxyURI = "";
	private string proxyPORT = "";
	private string proxyUID = "";
	private string proxyPWD = "";
	private bool proxyEnable = false;
	/// <summary>
	/// Upper-cased registry flag. "N" means no proxy, "A" means the user's system proxy settings
	/// through AutoProxy, and any other value means a manual proxy from ProxyUrl and ProxyPort.
	/// </summary>
	private string useProxy = "";
	public string UpdateDownloadUrl = "";
	public string UpdateDownloadVersion = "";
	/// <summary>
	/// isPrivate, PrivateCloudName and PrivateCloudWebUrl keep these defaults unless
	/// LoadPrivateInfo finds PrivateCloud.resx.
	/// </summary>
	public bool isPrivate = false;
	public string PrivateCloudName = "WebStorage Sync";
	public string PrivateCloudWebUrl = "https://www.cloudsync.example/";

	private string WorkID = "";
	private string iLanguageSetForServer = "";

	/// <summary>
	/// Converts the value to a string and tries to parse it as a double with any number style under
	/// the invariant culture, so "8080" gives true and "80a" gives false.
	/// </summary>
	private static bool IsNumeric(object Expression)
	{
		double retNum = 0;

		return double.TryParse(System.Convert.ToString(Expression), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out retNum);
	}

	/// <summary>
	/// Looks two directories above the executing assembly. For example, an assembly at
	/// /App/bin/x.dll leads to /App/Languages/Languages/PrivateCloud.resx. isPrivate becomes true
	/// as soon as the file exists, before it is read. Keys are matched after trimming and
	/// lower-casing, and a later duplicate key overrides an earlier one. Any exception is
	/// swallowed, leaving whatever fields were already set.
	/// </summary>
	private void LoadPrivateInfo()
	{
		try {
			string languagesPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)) + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar;
			if (File.Exists(languagesPath + "PrivateCloud.resx")) {
				isPrivate = true;
				ResXResourceReader rsxr = new ResXResourceReader(languagesPath + "PrivateCloud.resx");

				foreach (DictionaryEntry d in rsxr) {
					if (((string)d.Key).Trim().ToLower() == "PrivateCloud".ToLower())
						PrivateCloudName = ((string)d.Value).Trim();
					if (((string)d.Key).Trim().ToLower() == "WorkID".ToLower())
						WorkID = ((string)d.Value).Trim();
					if (((string)d.Key).Trim().ToLower() == "PrivateCloudWebUrl".ToLower())
						PrivateCloudWebUrl = ((string)d.Value).Trim();
				}
				rsxr.Close();
			}

		} catch (Exception) {

		}

	}

	/// <summary>
	/// Returns true only when a matching feed item supplied a non-empty link and guid, and its
	/// description parsed as XML so that title was set. Every failure on the way (registry,
	/// network, XML) returns false instead of throwing.
	/// </summary>
	public bool CheckUpdate()
	{
		LoadPrivateInfo();

		string RegPath = "SOFTWARE\\OBSAZA\\OmniStore\\LorraVel";
		try {
			// A non-empty WorkID moves the per-user lookup into a subkey named after it.
			if (WorkID.Length > 0)
				RegPath = "SOFTWARE\\OBSAZA\\OmniStore\\LorraVel\\" + WorkID;
		} catch {

		}


		string updateUrl = "";
		try {
			// OpenCurrentUserReg returns null for a missing key. The GetValue call below then
			// throws, and the catch turns that into false before any request is made.
			RegistryKey configKey = OpenCurrentUserReg(RegPath, false);
			updateUrl = rss_update_url.Replace("%value1%", GetLocalMachineFenbeTecVersion());
			updateUrl = updateUrl.Replace("%value2%", configKey.GetValue("VersionZ", "").ToString());
			configKey.Close();
			updateUrl = updateUrl.Replace("%value3%", LanguageSetCheck_ForServer());
			updateUrl = updateUrl.Replace("%aid%", Uid );
			updateUrl = updateUrl.Replace("%version%",MacVersion);
		} catch {
			return false;
		}

		// The per-user key is opened a second time for the proxy settings. If it is missing, the
		// catch disables the proxy so the request goes out directly.
		try {
			RegistryKey configKey = OpenCurrentUserReg(RegPath, false);
			this.useProxy = configKey.GetValue("UseProxy", "N").ToString();
			this.useProxy = this.useProxy.ToUpper(CultureInfo.CurrentCulture);
			if (this.useProxy == "N") {
				this.proxyEnable = false;
			} else if (this.useProxy == "A") {
				this.proxyEnable = true;
			} else {
				this.proxyEnable = true;
				this.proxyURI = configKey.GetValue("ProxyUrl", "").ToString();
				this.proxyPORT = configKey.GetValue("ProxyPort", "").ToString();
				this.proxyUID = configKey.GetValue("ProxyUID", "").ToString();
				this.proxyPWD = configKey.GetValue("ProxyPassword", "").ToString();
				// Manual mode without a proxy URL falls back to a direct connection.
				if (string.IsNullOrEmpty(this.proxyURI))
					this.proxyEnable = false;
			}
			configKey.Close();
		} catch {
			this.proxyEnable = false;
		}

		try {
			WebRequest request = null;
			request = WebRequest.Create(updateUrl);
			request.Method = "GET";
			// Proxy selection: "A" uses the user's Internet Settings; a manual proxy uses the port
			// only when it parses as numeric, and credentials only when a user name is set.
			if (this.proxyEnable) {
				if (this.useProxy == "A") {
					AutoProxy(ref request);
				} else if (string.IsNullOrEmpty(this.proxyURI)) {
					request.Proxy = null;
				} else {
					System.Net.WebProxy proxy = null;
					if (string.IsNullOrEmpty(this.proxyPORT)) {
						proxy = new System.Net.WebProxy(this.proxyURI);
					} else if (IsNumeric(proxyPORT)) {
						proxy = new System.Net.WebProxy(this.proxyURI, System.Convert.ToInt32(this.proxyPORT));
					} else {
						proxy = new System.Net.WebProxy(this.proxyURI);
					}
					if (!string.IsNullOrEmpty(this.proxyUID)) {
						proxy.Credentials = new System.Net.NetworkCredential(this.proxyUID, this.proxyPWD);
					}
					// Changes a process-wide setting, so later requests made anywhere in the
					// process also stop sending Expect: 100-continue.
					System.Net.ServicePointManager.Expect100Continue = false;
					request.Proxy = proxy;
				}
			} else {
				request.Proxy = null;
			}

			// The body is decoded as UTF-8 whatever charset the response declares.
			using (WebResponse response = request.GetResponse())
			using (StreamReader readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				this.responseString = readStream.ReadToEnd();
		} catch {
			return false;
		}

		XmlDocument configXml = new XmlDocument();

		try {
			configXml.LoadXml(this.responseString);
		} catch {
			return false;
		}
		string desc = "";
		string title = "";
		string onInstall = "";
		XmlNodeList xml_root = null;
		XmlNodeList xml_nodes = null;
		try {
			// Expects rss/channel/item. A missing channel, or an item without a title, throws a
			// NullReferenceException that the outer catch turns into false. Each item whose
			// lower-cased title equals the fixed string overwrites the fields, so the last match
			// wins.
			xml_root = configXml.SelectNodes("rss");
			xml_nodes = xml_root[0].SelectSingleNode("channel").SelectNodes("item");
			foreach (XmlNode lastUpdateNode in xml_nodes) {
				if ((lastUpdateNode.SelectSingleNode("title").InnerText.ToLower(CultureInfo.InvariantCulture) == "aws-updater")) {
					UpdateDownloadUrl = lastUpdateNode.SelectSingleNode("link").InnerText;
					UpdateDownloadVersion = lastUpdateNode.SelectSingleNode("guid").InnerText;
					desc = lastUpdateNode.SelectSingleNode("description").InnerText;
				}
			}
			configXml = null;

			try {
				XmlDocument xml = new XmlDocument();
				// The description is wrapped in a root element so that text with several top-level
				// elements, or plain text, still parses. title is set as soon as this parse
				// succeeds, even when no oninstall element follows.
				xml.LoadXml("<root>" + desc + "</root>");
				title = "Click [OK] to install BRIVERIA WebStorage now !";
				onInstall = xml.SelectSingleNode("root").SelectSingleNode("oninstall").Attributes[0].Value;
				xml = null;
			} catch {
			}
		} catch {
			return false;
		}

		if (UpdateDownloadUrl == null) {
			return false;
		}
		if (UpdateDownloadVersion == null) {
			return false;
		}

		if (title == null) {
			return false;
		}

		// When no item matches, the fields keep their earlier values: "" on a new instance, or
		// whatever an earlier call on the same instance left.
		if ((UpdateDownloadUrl.Trim().Length == 0)) {
			return false;
		}
		if ((UpdateDownloadVersion.Trim().Length == 0)) {
			return false;
		}

		if ((title.Trim().Length == 0)) {
			return false;
		}


		return true;
	}

	/// <summary>
	/// Takes the first entry of the user's AcceptLanguage value. For example, "zh-TW,en;q=0.5"
	/// gives "zh-TW", which is lower-cased to "zh-tw", has prefix "zh" and ends as "zh_TW". A
	/// missing key makes the ?. yield null. Convert.ToString turns that into "", and Split then
	/// gives a single empty entry, which triggers the fallback below.
	/// </summary>
	private string LanguageSetCheck_ForServer()
	{
		try {
			try {
				this.iLanguageSetForServer = System.Convert.ToString(OpenCurrentUserReg("Software\\Microsoft\\Internet Explorer\\International", false)?.GetValue("AcceptLanguage", "")).Split(',').GetValue(0).ToString();
				if (string.IsNullOrEmpty(this.iLanguageSetForServer)) {
					string defLang = "";
					try {
						// defLang starts empty, so this path always takes CurrentUICulture.Name.
						if (string.IsNullOrEmpty(defLang) || defLang == null) {
							if (defLang == null || defLang.Length == 0) {
								defLang = CultureInfo.CurrentUICulture.Name;
							}
						} else {
							defLang = defLang.Replace("_", "-");
						}
						this.iLanguageSetForServer = defLang.ToLower();
					} catch {
					}

				}
			} catch {
			}


			// A tag with an underscore after its first character keeps its case; every other tag
			// is lower-cased, which the zh and pt comparisons below rely on.
			if (this.iLanguageSetForServer.IndexOf("_") > 0) {
			} else {

				this.iLanguageSetForServer = this.iLanguageSetForServer.ToLower(CultureInfo.InvariantCulture);
			}




			// A tag shorter than two characters makes Substring throw, and the outer catch returns
			// "en_US".
			string languagePrefix = this.iLanguageSetForServer.Substring(0, 2).ToLower(CultureInfo.InvariantCulture);
			bool isMatched = false;

			if (languagePrefix != null) {
				Dictionary<string, int> hash =
				        languageIndex ??
				        (languageIndex = new Dictionary<string, int>(25) {
				            {
				                "zh",
				                0
				            },
				            {
				                "en",
				                1
				            },
				            {
				                "fr",
				                2
				            },
				            {
				                "de",
				                3
				            },
				            {
				                "es",
				                4
				            },
				            {
				                "ru",
				                5
				            },
				            {
				                "it",
				                6
				            },
				            {
				                "ko",
				                7
				            },
				            {
				                "ja",
				                8
				            },
				            {
				                "ar",
				                9
				            },
				            {
				                "cs",
				                10
				            },
				            {
				                "da",
				                11
				            },
				            {
				                "el",
				                12
				            },
				            {
				                "fi",
				                13
				            },
				            {
				                "hu",
				                14
				            },
				            {
				                "nl",
				                15
				            },
				            {
				                "nb",
				                16
				            },
				            {
				                "no",
				                17
				            },
				            {
				                "pl",
				                18
				            },
				            {
				                "pt",
				                19
				            },
				            {
				                "sk",
				                20
				            },
				            {
				                "sv",
				                21
				            },
				            {
				                "th",
				                22
				            },
				            {
				                "tr",
				                23
				            },
				            {
				                "vi",
				                24
				            }
				        });


				// Any prefix in the table counts as matched. For zh and pt, an unlisted form keeps
				// the lower-cased tag; for example "pt-ao" stays "pt-ao" and a bare "zh" stays
				// "zh". A prefix not in the table, such as "he", ends as "en_US".
				int value;
				if (hash.TryGetValue(languagePrefix, out value)) {
					isMatched = value != 25;
					switch (value) {
						case 25:
							break;
						case 0:
							if (this.iLanguageSetForServer == "zh-tw") {
								this.iLanguageSetForServer = "zh_TW";
							} else if (this.iLanguageSetForServer == "zh-cn") {
								this.iLanguageSetForServer = "zh_CN";
							} else if (this.iLanguageSetForServer == "zh-hk") {
								this.iLanguageSetForServer = "zh_TW";
							} else if (this.iLanguageSetForServer == "zh-sg") {
								this.iLanguageSetForServer = "zh_CN";
							} else if (this.iLanguageSetForServer == "zh-mo") {
								this.iLanguageSetForServer = "zh_TW";
							}
							break;
						case 1:
							this.iLanguageSetForServer = "en_US";
							break;
						case 2:
							this.iLanguageSetForServer = "fr_FR";
							break;
						case 3:
							this.iLanguageSetForServer = "de_DE";
							break;
						case 4:
							this.iLanguageSetForServer = "es_ES";
							break;
						case 5:
							this.iLanguageSetForServer = "ru_RU";
							break;
						case 6:
							this.iLanguageSetForServer = "it_IT";
							break;
						case 7:
							this.iLanguageSetForServer = "ko_KR";
							break;
						case 8:
							this.iLanguageSetForServer = "ja_JP";
							break;
						case 9:
							this.iLanguageSetForServer = "ar_AE";
							break;
						case 10:
							this.iLanguageSetForServer = "cs_CZ";
							break;
						case 11:
							this.iLanguageSetForServer = "da_DK";
							break;
						case 12:
							this.iLanguageSetForServer = "el_GR";
							break;
						case 13:
							this.iLanguageSetForServer = "fi_FI";
							break;
						case 14:
							this.iLanguageSetForServer = "hu_HU";
							break;
						case 15:
							this.iLanguageSetForServer = "nl_NL";
							break;
						case 16:
							this.iLanguageSetForServer = "nb_NO";
							break;
						case 17:
							this.iLanguageSetForServer = "nb_NO"; //Norwegian (Bokmal)
							break;
						case 18:
							this.iLanguageSetForServer = "pl_PL";
							break;
						case 19:
							if (this.iLanguageSetForServer == "pt-br") {
								this.iLanguageSetForServer = "pt_BR"; //Brazil
							} else if (this.iLanguageSetForServer == "pt") {
								this.iLanguageSetForServer = "pt_PT"; //Default Language for Portuguese
							} else if (this.iLanguageSetForServer == "pt-pt") {
								this.iLanguageSetForServer = "pt_PT"; //Portuguese Standard
							}
							break;
						case 20:
							this.iLanguageSetForServer = "sk_SK";
							break;
						case 21:
							this.iLanguageSetForServer = "sv_SE";
							break;
						case 22:
							this.iLanguageSetForServer = "th_TH";
							break;
						case 23:
							this.iLanguageSetForServer = "tr_TR";
							break;
						case 24:
							this.iLanguageSetForServer = "vi_VN";
							break;
					}
				}
			}
			if (!isMatched)
				this.iLanguageSetForServer = "en_US";

		} catch {
			this.iLanguageSetForServer = "en_US";

		}

		return this.iLanguageSetForServer;
	}

	/// <summary>
	/// Reads Version from both the native and the WOW6432NODE machine key, each under the WorkID
	/// subkey when WorkID is set. If only one is non-empty, that one is returned; if both are
	/// empty, "" is returned.
	/// </summary>
	private string GetLocalMachineFenbeTecVersion()
	{
		string functionReturnValue = null;

		string HKLM = "SOFTWARE\\OBSAZA\\OmniStore\\LorraVel";
		string HKLMWOW = "SOFTWARE\\WOW6432NODE\\OBSAZA\\OmniStore\\LorraVel";
		if (WorkID.Length > 0) {
			HKLM = "SOFTWARE\\OBSAZA\\OmniStore\\LorraVel\\" + WorkID;
			HKLMWOW = "SOFTWARE\\WOW6432NODE\\OBSAZA\\OmniStore\\LorraVel\\" + WorkID;
		} else {
			HKLM = "SOFTWARE\\OBSAZA\\OmniStore\\LorraVel";
			HKLMWOW = "SOFTWARE\\WOW6432NODE\\OBSAZA\\OmniStore\\LorraVel";
		}

		HKLM = HKLM.ToUpper(CultureInfo.InvariantCulture);
		HKLMWOW = HKLMWOW.ToUpper(CultureInfo.InvariantCulture);
		functionReturnValue = null;
		string HKLM_Version = "";
		string HKLMWOW_Version = "";
		try {
			HKLM_Version = Registry.LocalMachine.OpenSubKey(HKLM, false).GetValue("Version", "").ToString().Trim();
		} catch {
			HKLM_Version = "";
		}
		try {
			HKLMWOW_Version = Registry.LocalMachine.OpenSubKey(HKLMWOW, false).GetValue("Version", "").ToString().Trim();
		} catch {
			HKLMWOW_Version = "";
		}

		if (string.IsNullOrEmpty(HKLM_Version)) {
			if (string.IsNullOrEmpty(HKLMWOW_Version)) {
				return "";
			}
			return HKLMWOW_Version;
		}

		if (string.IsNullOrEmpty(HKLMWOW_Version)) {
			return HKLM_Version;
		}

		// Compares both values with System.Version, so "2.10" beats "2.9", and equal versions
		// return the WOW value. If either value does not parse, the method returns null.
		// CheckUpdate's Replace then removes the %value1% token.
		try {
			Version version_HKLM_Version = new Version(HKLM_Version);
			Version version_HKLMWOW_Version = new Version(HKLMWOW_Version);

			if (version_HKLM_Version > version_HKLMWOW_Version) {
				return HKLM_Version;
			} else {
				return HKLMWOW_Version;
			}
		} catch {
		}

		return functionReturnValue;
	}

	/// <summary>
	/// Opens a machine key, upper-casing the path first. On a 64-bit OS with version 6.0 the path
	/// is used as given. On other 64-bit versions "SOFTWARE\A" becomes "SOFTWARE\WOW6432NODE\A":
	/// Substring(8) keeps "\A" and the prefix is put in front. Paths already under WOW6432NODE, and
	/// the bare "SOFTWARE", are not rewritten.
	/// </summary>
	private RegistryKey OpenLocalMachineReg(string RegPath, bool CanWrite = false)
	{
		RegistryKey rkRegistryKey = null;

		RegPath = RegPath.ToUpper(CultureInfo.InvariantCulture);
		rkRegistryKey = null;
		try {
			if (System_OSPlatformIsX64) {
				if ((Environment.OSVersion.Version.Major == 6) & (Environment.OSVersion.Version.Minor == 0)) {
					try {
						rkRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath, CanWrite);
					} catch {
						rkRegistryKey = null;
					}
				} else {
					//WOW64 REG OPEN
					if (RegPath.StartsWith("SOFTWARE") & !RegPath.StartsWith("SOFTWARE\\WOW6432NODE\\")) {
						if (RegPath == "SOFTWARE") {
						} else {
							if (RegPath.Length >= 9) {
								RegPath = RegPath.Substring(8);
								RegPath = "SOFTWARE\\WOW6432NODE" + RegPath;
							}
						}
						try {
							rkRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath, CanWrite);
						} catch {
							rkRegistryKey = null;
						}
					}
				}
			} else {
				//NOT X64 OS
				rkRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath, CanWrite);
			}
		} catch {
		}

		//Not Found
		if (rkRegistryKey == null) {
			// When nothing was opened, this tries the path as it stands and then the WOW6432NODE
			// form. It returns null if neither exists.
			rkRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath, CanWrite);
			if (rkRegistryKey == null) {
				if (RegPath.StartsWith("SOFTWARE") & !RegPath.StartsWith("SOFTWARE\\WOW6432NODE\\")) {
					if (RegPath == "SOFTWARE") {
					} else {
						if (RegPath.Length >= 9) {
							RegPath = RegPath.Substring(8);
							RegPath = "SOFTWARE\\WOW6432NODE" + RegPath;
						}
					}
					try {
						rkRegistryKey = Registry.LocalMachine.OpenSubKey(RegPath, CanWrite);
					} catch {
						rkRegistryKey = null;
					}
				}
			}
		}


		return rkRegistryKey;
	}

	/// <summary>
	/// Returns null when the key does not exist, so callers must expect null.
	/// </summary>
	private RegistryKey OpenCurrentUserReg(string RegPath, bool CanWrite = false)
	{
		return Registry.CurrentUser.OpenSubKey(RegPath, CanWrite);
	}

	/// <summary>
	/// Reads ProxyEnable and ProxyServer from the user's Internet Settings; CreateSubKey opens that
	/// key, creating it if absent. When the flag is 1, the first "http=" entry of a
	/// semicolon-separated list is used. For example, "http=p:8080;https=q:443" gives "p:8080",
	/// while a single "p:8080" is used as is. The user's default network credentials are attached;
	/// any other flag value means a direct connection.
	/// </summary>
	private void AutoProxy(ref WebClient request)
	{
		RegistryKey RegKey = null;
		int intflag = 0;
		string proxyServer = "";
		RegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");

		try {
			intflag = System.Convert.ToInt32(RegKey.GetValue("ProxyEnable"));
			proxyServer = (string)RegKey.GetValue("ProxyServer");
		} catch {
			intflag = 0;
			proxyServer = "";
		}
		RegKey.Close();

		if (intflag == 1) {
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.WebProxy proxy = null;
			string[] arraystr = proxyServer.Split(';');
			foreach ( string proxyEntry in arraystr) {
				if (proxyEntry.IndexOf("http=") >= 0) {
					proxyServer = proxyEntry.Substring(proxyEntry.IndexOf("http=") + 5);
					break;
				}
			}

			proxy = new WebProxy(proxyServer);
			proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			request.Proxy = proxy;

		} else {
			request.Proxy = null;
		}

	}

	/// <summary>
	/// Same logic as the WebClient overload; CheckUpdate calls this one in "A" mode.
	/// </summary>
	private void AutoProxy(ref WebRequest request)
	{
		RegistryKey RegKey = null;
		int intflag = 0;
		string proxyServer = "";
		RegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");

		try {
			intflag = System.Convert.ToInt32(RegKey.GetValue("ProxyEnable"));
			proxyServer = (string)RegKey.GetValue("ProxyServer");
		} catch {
			intflag = 0;
			proxyServer = "";
		}
		RegKey.Close();

		if (intflag == 1) {
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.WebProxy proxy = null;
			// When the flag is 1 but ProxyServer is absent, Split throws here; in CheckUpdate the
			// surrounding catch turns that into false.
			string[] arraystr = proxyServer.Split(';');
			foreach ( string proxyEntry in arraystr) {
				if (proxyEntry.IndexOf("http=") >= 0) {
					proxyServer = proxyEntry.Substring(proxyEntry.IndexOf("http=") + 5);
					break;
				}
			}

			proxy = new WebProxy(proxyServer);
			proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			request.Proxy = proxy;

		} else {
			request.Proxy = null;
		}

	}

}
