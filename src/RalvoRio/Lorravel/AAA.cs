/*
 * Logs a user in and registers accounts by posting small XML documents over HTTP to a service
 * portal and gateway. requestToken resolves the gateway through getServiceGateway, then either
 * posts the credentials or parses a token reply already held in RequestTokenXML. On status "0" it
 * writes the token, relay URLs and quota under lorravelKeyPath in the current user's registry.
 * BulkProcess's registration calls build an AAA through aaaForRegistration and share its post,
 * nodeText and xmlText helpers. Unreachable or unparseable servers become status "999".
 */
using System;
using System.IO;
using System.Net; //contains the web classes
using System.Security;
using System.Text;
using System.Xml; //xml parsing
using Microsoft.Win32;

namespace RalvoRio.Lorravel {
	// Login / token service used by MainWindowController.loginProcess.
	public class AAA {
		public bool pass_SSL = false;
		public string WorkID = "";
		public string lorravelKeyPath = "";
		public string webStorageApplicationDataPath = "";
		public bool isPrivate = false;
		public bool isPrivateUserInputSG = false;
		public string PrivateClientResxSGUrl = "";
		public string serviceGatewayURL = "";
		public string PrivateUidSuffix = "";
		public string userID = "";
		public string userPassword = "";
		public string servicePortalURL = "";
		public string PrivateClientDomain = "";
		public string PrivateClientBrand = "";
		public string PrivateClientAuthdomain = "";
		public string userOTP = "";
		/// <summary>
		/// When non-blank, requestToken parses this instead of posting credentials, and the user id
		/// is saved in place of the password.
		/// </summary>
		public string RequestTokenXML = "";
		public string navigateURL = "";
		/// <summary>
		/// requestToken's result: "0" for success, "999" for no gateway or an unreachable or
		/// unparseable server, and otherwise the code the server sent.
		/// </summary>
		public string status = "";
		public string captchaUrl = "";

		public void requestToken()
		{
			string strResponse;
			// This runs even when RequestTokenXML is used, because the gateway is stored in the
			// registry below, and it can post to the portal.
			string gateway = this.getServiceGateway();

			if (!string.IsNullOrEmpty(this.RequestTokenXML) && this.RequestTokenXML.Trim().Length > 0)
			{
				//OpenID: the token reply came back through the web view
				strResponse = this.RequestTokenXML.Trim();
			}
			else
			{
				if (gateway == "")
				{
					this.status = "999";
					return;
				}
				// xmlText escapes each value, so a password "a<b" is sent as "a&lt;b" and cannot
				// break the element structure.
				string strPostData = "<requesttoken><userid>" + xmlText(this.userID)
					+ "</userid><password>" + xmlText(this.userPassword)
					+ "</password><otp>" + xmlText(this.userOTP)
					+ "</otp></requesttoken>";
				// post does not throw: on any failure it returns "<status>999</status>", which
				// parses and ends the method with status "999".
				strResponse = this.post(gateway + "/member/requesttoken/", strPostData);
			}

			XmlDocument myXmlDocument = new XmlDocument();
			try
			{
				myXmlDocument.LoadXml(strResponse);
			}
			catch
			{
				this.status = "999";
				return;
			}

			this.status = nodeText(myXmlDocument, "status");
			// A reply without a status element counts as the "999" failure.
			if (this.status == "")
			{
				this.status = "999";
			}
			if (this.status == "999")
			{
				return;
			}
			// userid and navigate replace the fields only when present, so a reply without them
			// keeps the typed id.
			if (nodeText(myXmlDocument, "userid") != "")
			{
				this.userID = nodeText(myXmlDocument, "userid");
			}
			if (nodeText(myXmlDocument, "navigate") != "")
			{
				this.navigateURL = nodeText(myXmlDocument, "navigate");
			}
			// Unlike the two above, captchaUrl is always overwritten and becomes "" when the reply
			// has none.
			this.captchaUrl = nodeText(myXmlDocument, "captchaurl");

			// Remembers the gateway for every parsed status except "2" (and "999", which returned
			// above); aaaForRegistration reads it back.
			if (this.status != "2" && gateway != "")
			{
				RegistryKey lorravelKey = Registry.CurrentUser.CreateSubKey(this.lorravelKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				lorravelKey.SetValue("serviceGatewayURL", gateway);
				lorravelKey.Close();
			}

			if (this.status != "0")
			{
				return;
			}

			//what a fresh BulkProcess needs after the wizard
			RegistryKey rk = Registry.CurrentUser.CreateSubKey(this.lorravelKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
			rk.SetValue("UserID", this.userID);
			rk.Close();

			rk = Registry.CurrentUser.CreateSubKey(this.lorravelKeyPath + Path.DirectorySeparatorChar + this.userID, RegistryKeyPermissionCheck.ReadWriteSubTree);
			// nodeText gives "" for a missing element, so every value is written, blank ones
			// included, overwriting earlier values.
			rk.SetValue("Token", nodeText(myXmlDocument, "token"));
			rk.SetValue("InfoRelayURL", nodeText(myXmlDocument, "inforelay"));
			rk.SetValue("FileRelayURL", nodeText(myXmlDocument, "filerelay"));
			rk.SetValue("WebRelayURL", nodeText(myXmlDocument, "webrelay"));
			rk.SetValue("NavigateURL", nodeText(myXmlDocument, "navigate"));
			rk.SetValue("PackageQuota", nodeText(myXmlDocument, "quota"));
			rk.SetValue("UsedQuota", nodeText(myXmlDocument, "used"));
			rk.SetValue("ExpireDate", nodeText(myXmlDocument, "expire"));
			rk.SetValue("ShareEnable", nodeText(myXmlDocument, "share"));
			rk.Close();

			//the saved password tells a restart that someone is logged in;
			//an OpenID user's password is the user id
			string savedPassword = this.userPassword;
			if (!string.IsNullOrEmpty(this.RequestTokenXML) && this.RequestTokenXML.Trim().Length > 0)
			{
				savedPassword = this.userID;
			}
			if (!string.IsNullOrEmpty(savedPassword))
			{
				BulkProcess ld = new BulkProcess();
				ld.setSystemValue("A2", "USERPASSWORD", savedPassword);
				ld = null;
			}
		}

		// the gateway: the given/typed one, else the private cloud's, else the one the portal names ("" = none)
		internal string getServiceGateway()
		{
			if (!string.IsNullOrEmpty(this.serviceGatewayURL) && this.serviceGatewayURL.Trim() != "")
			{
				return this.serviceGatewayURL.Trim();
			}
			// A private cloud never asks the portal; with no resource URL either, the blank field
			// is returned.
			if (this.isPrivate)
			{
				if (!string.IsNullOrEmpty(this.PrivateClientResxSGUrl))
				{
					this.serviceGatewayURL = this.PrivateClientResxSGUrl.Trim();
				}
				return this.serviceGatewayURL;
			}
			// Asks the portal for this user's gateway; a status other than "0", including the 999
			// that post returns on failure, leaves the field unchanged.
			string strResponse = this.post(this.servicePortalURL + "/sp/getservicegateway/",
				"<getservicegateway><userid>" + xmlText(this.userID) + "</userid></getservicegateway>");
			XmlDocument myXmlDocument = new XmlDocument();
			try
			{
				myXmlDocument.LoadXml(strResponse);
			}
			catch
			{
				return "";
			}
			if (nodeText(myXmlDocument, "status") == "0")
			{
				this.serviceGatewayURL = nodeText(myXmlDocument, "servicegateway");
			}
			return this.serviceGatewayURL;
		}

		// POST the XML; "<status>999</status>" when the server can't be reached
		internal string post(string url, string strPostData)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				if (this.pass_SSL)
				{
					request.ServerCertificateValidationCallback = delegate { return true; };
				}
				request.Method = "POST";
				request.ContentType = "text/xml";
				byte[] data = Encoding.UTF8.GetBytes(strPostData);
				// The length is counted in UTF-8 bytes, not characters: "é" counts as 2.
				request.ContentLength = data.Length;
				using (Stream requestStream = request.GetRequestStream())
				{
					requestStream.Write(data, 0, data.Length);
				}
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (StreamReader readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					return readStream.ReadToEnd();
				}
			}
			catch
			{
				// Exceptions from any step become the 999 reply, HTTP error statuses included,
				// since GetResponse throws for them.
				return "<status>999</status>";
			}
		}

		internal static string nodeText(XmlDocument myXmlDocument, string name)
		{
			// The XPath "//" + name matches the element at any depth; only the first match in
			// document order is used, trimmed.
			XmlNodeList nodes = myXmlDocument.SelectNodes("//" + name);
			if (nodes == null || nodes.Count == 0)
			{
				return "";
			}
			return nodes.Item(0).InnerText.Trim();
		}

		internal static string xmlText(string s)
		{
			return SecurityElement.Escape(s == null ? "" : s);
		}
	}

	public partial class BulkProcess {
		// "0" ok, "234" id exists, other = the server's code ("999" no network)
		public string newRegister(string email, string password, string sendEmail)
		{
			AAA auth = this.aaaForRegistration(email);
			string gateway = auth.getServiceGateway();
			if (gateway == "")
			{
				return "999";
			}
			string strResponse = auth.post(gateway + "/member/register/",
				"<register><userid>" + AAA.xmlText(email)
				+ "</userid><password>" + AAA.xmlText(password)
				+ "</password><sendemail>" + sendEmail + "</sendemail></register>");
			XmlDocument myXmlDocument = new XmlDocument();
			try
			{
				myXmlDocument.LoadXml(strResponse);
			}
			catch
			{
				return "999";
			}
			string rtn = AAA.nodeText(myXmlDocument, "status");
			if (rtn == "")
			{
				return "999";
			}
			return rtn;
		}

		public bool resendRegistrationEmail(string userID, string password)
		{
			AAA auth = this.aaaForRegistration(userID);
			string gateway = auth.getServiceGateway();
			if (gateway == "")
			{
				return false;
			}
			string strResponse = auth.post(gateway + "/member/resendregistration/",
				"<resendregistration><userid>" + AAA.xmlText(userID)
				+ "</userid><password>" + AAA.xmlText(password)
				+ "</password></resendregistration>");
			// Success is a substring test on the raw reply, not a parse: "<status> 0 </status>"
			// counts as failure.
			return strResponse.IndexOf("<status>0</status>") != -1;
		}

		/// <summary>
		/// Builds an AAA carrying this process's connection settings and the last stored gateway,
		/// so a stored non-blank gateway is reused without asking the portal.
		/// </summary>
		AAA aaaForRegistration(string id)
		{
			AAA auth = new AAA();
			auth.pass_SSL = this.pass_SSL;
			auth.WorkID = this.WorkID;
			auth.lorravelKeyPath = this.lorravelKeyPath;
			auth.isPrivate = this.isPrivate;
			auth.PrivateClientResxSGUrl = this.PrivateClientResxSGUrl;
			auth.servicePortalURL = "https://sp.syncportal.example";
			auth.userID = id;
			//the gateway used last (as Form1_Load does)
			RegistryKey lorravelKey = Registry.CurrentUser.CreateSubKey(this.lorravelKeyPath);
			auth.serviceGatewayURL = (string)lorravelKey.GetValue("serviceGatewayURL", "");
			lorravelKey.Close();
			return auth;
		}
	}
}
