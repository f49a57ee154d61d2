using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Obsaza.Utility
{
	// Full-file upload: one POST of <binaryupload> to {webRelayURL}/webrelay/binaryupload/ with the file as base64 in <data>.
	public class webUpload
	{
		public string WorkID = "";
		public bool pass_SSL = false;
		public string lorravelKeyPath = "";
		public string webStorageApplicationDataPath = "";
		public string attributeString = "";
		public string userID = "";
		public string tokenString = "";
		public string filePath = "";
		public string originalFilePath = "";
		public string fileName = "";
		public string base64FileName = "";
		public string parentFolderID = "";
		public int progressValue = 0;
		public string fileID = "system.new";
		public string sid = "";
		public bool isBackup = false;
		public string versionString = "";
		public string stringManufacturer = "";
		public string stringProductName = "";
		public string webRelayURL = "";
		public string infoRelayURL = "";
		public long lastActionTime = 0;
		public long lastActionDelta = 0;
		public long lastActionLength = 0;
		public string lastActionCommand = "";
		public string mainSyncFolderPath = "";
		public string[] specialFolderDisplayList;
		public string[] specialFolderIDList;
		public int specialFolderListCount = 0;
		public string[] specialFolderLocalPathList;
		public string[] specialFolderLastChangeSeq;

		// Returns the server's <finishbinaryupload> reply, or "" when the upload did not get through.
		public string uploadAFile()
		{
			string url = webRelayURL + "/webrelay/binaryupload/";
			FileStream fs = null;
			Stream reqStream = null;
			WebResponse webResponse = null;
			RegistryKey rk = null;
			try
			{
				HttpWebRequest uploadwebRequest = (HttpWebRequest)WebRequest.Create(url);
				if (pass_SSL)
				{
					uploadwebRequest.ServerCertificateValidationCallback = delegate { return true; };
				}
				string osVer = Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor);
				// Statistics of the previous action are sent only if it was a webrelay request. A
				// successful upload stores its own statistics below.
				if (lastActionCommand != null && lastActionCommand.Contains("/webrelay/"))
				{
					uploadwebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
						+ "a=" + lastActionCommand
						+ ";t=" + lastActionTime
						+ ";d=" + lastActionDelta
						+ ";l=" + lastActionLength
						+ ";c=0;v=" + versionString + ";BRIVETIX_MANU=" + stringManufacturer +
						";BRIVETIX_PROD=" + stringProductName +
						";OS_VER=" + osVer +
						";sid=" + sid);
				}
				else
				{
					uploadwebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;c=0;v=" + versionString + ";BRIVETIX_MANU=" + stringManufacturer +
						";BRIVETIX_PROD=" + stringProductName +
						";OS_VER=" + osVer +
						";sid=" + sid);
				}

				//read network setting (as downloadFileFromWeb reads it)
				int uploadSpeedInKbps = 0;
				rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
				try {
					uploadSpeedInKbps = Convert.ToInt32((string)rk.GetValue("UploadSpeedInKbps", "0"));
				} catch (Exception) {
					uploadSpeedInKbps = 0;
				}
				if ((string)rk.GetValue("UseProxy") == "Y")
				{
					// This setting applies to the whole process, not just this request.
					ServicePointManager.Expect100Continue = false;
					WebProxy proxyObject = new WebProxy("http://" + rk.GetValue("ProxyUrl") + ":" + rk.GetValue("ProxyPort") + "/");
					string proxyUID = (string)rk.GetValue("ProxyUID");
					if (!string.IsNullOrEmpty(proxyUID)) {
						proxyObject.Credentials = new NetworkCredential(proxyUID, (string)rk.GetValue("ProxyPassword"));
					}
					uploadwebRequest.Proxy = proxyObject;
				}
				else
				{
					//must set it to null to overwrite default Windows Proxy Setting
					uploadwebRequest.Proxy = null;
				}
				rk.Close();
				rk = null;

				fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				long fileLength = fs.Length;

				byte[] head = Encoding.UTF8.GetBytes("<binaryupload><token>" + tokenString
					+ "</token><userid>" + userID
					+ "</userid><parent>" + parentFolderID
					+ "</parent><fileid>" + fileID
					+ "</fileid><display>" + base64FileName
					+ "</display><size>" + fileLength
					+ "</size><attribute>" + attributeString
					+ "</attribute><data>");
				byte[] tail = Encoding.UTF8.GetBytes("</data></binaryupload>");
				// Base64 length of the whole file with padding, for example 10 bytes gives (12 /
				// 3) * 4 = 16 characters. This holds only because every chunk but the last is a
				// multiple of 3 bytes.
				long dataLength = (fileLength + 2) / 3 * 4;

				uploadwebRequest.Method = "POST";
				uploadwebRequest.ContentType = "text/xml; charset=utf-8";
				uploadwebRequest.UserAgent = "Mozilla 5.0";
				uploadwebRequest.Timeout = -1;
				uploadwebRequest.AllowWriteStreamBuffering = false;
				// Streaming without buffering needs the exact length before GetRequestStream. Any
				// mismatch with the bytes written makes the request fail.
				uploadwebRequest.ContentLength = head.Length + dataLength + tail.Length;

				DateTime start_time = DateTime.Now;
				// MinValue makes the first chunk always update the tray.
				DateTime lastTrayTime = DateTime.MinValue;
				// Kbps to bytes per second, for example 800 gives 100000. A value of 0, or one
				// that cannot be parsed, means no limit.
				long bytesPerSecond = (long)uploadSpeedInKbps * 1000 / 8;
				long sent = 0;

				reqStream = uploadwebRequest.GetRequestStream();
				reqStream.Write(head, 0, head.Length);
				sent += head.Length;

				// 12288 = 3 * 4096: every full chunk encodes to base64 with no padding
				byte[] buffer = new byte[12288];
				long fileDone = 0;
				while (true)
				{
					int count = 0;
					int n;
					// Keep reading until the buffer is full, so a short read from the stream
					// cannot produce a padded base64 block in the middle of the data.
					while (count < buffer.Length && (n = fs.Read(buffer, count, buffer.Length - count)) > 0)
					{
						count += n;
					}
					if (count == 0) { break; }
					byte[] data = Encoding.ASCII.GetBytes(Convert.ToBase64String(buffer, 0, count));
					reqStream.Write(data, 0, data.Length);
					sent += data.Length;
					fileDone += count;
					if (fileLength > 0)
					{
						// Stays within 0..100. Skipped when the file is empty to avoid dividing by
						// zero.
						progressValue = (int)(fileDone * 100 / fileLength);
					}

					//update UI, at most once a second
					if ((DateTime.Now - lastTrayTime).TotalMilliseconds >= 1000)
					{
						lastTrayTime = DateTime.Now;
						setTrayStatus();
					}

					//upload speed limit
					if (bytesPerSecond > 0)
					{
						// Milliseconds the bytes sent so far should have taken, minus the time
						// elapsed; the header counts too. At 100000 bytes/s, 200000 bytes sent
						// after 1500 ms gives a 500 ms sleep.
						double due = sent * 1000.0 / bytesPerSecond - (DateTime.Now - start_time).TotalMilliseconds;
						if (due > 0)
						{
							Thread.Sleep((int)due);
						}
					}
					// A partly filled buffer means end of file, so no further read is needed. An
					// empty file exits earlier with count 0 and sends only head and tail.
					if (count < buffer.Length) { break; }
				}
				reqStream.Write(tail, 0, tail.Length);
				// The request body must be closed before GetResponse.
				reqStream.Close();
				reqStream = null;
				fs.Close();
				fs = null;

				webResponse = uploadwebRequest.GetResponse();
				string result;
				using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
				{
					result = sr.ReadToEnd();
				}
				webResponse.Close();
				webResponse = null;
				setTrayStatus();

				DateTime end_time = DateTime.Now;
				// Seconds since the Unix epoch.
				lastActionTime = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
				lastActionDelta = (long)(end_time - start_time).TotalMilliseconds;
				lastActionCommand = url;
				lastActionLength = fileLength;
				return result;
			}
			catch (Exception)
			{
				// network (or file) failure: the caller retries
				return "";
			}
			finally
			{
				// Anything already closed on the normal path was set to null, so nothing is closed
				// twice.
				if (reqStream != null) { try { reqStream.Close(); } catch { } }
				if (rk != null) { rk.Close(); }
				if (fs != null) { fs.Close(); }
				if (webResponse != null) { webResponse.Close(); }
			}
		}

		// the tray animates while SystemTrayStatus is recent
		void setTrayStatus()
		{
			RegistryKey rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
			rk.SetValue("SystemTrayStatus", DateTime.Now.ToString());
			rk.Close();
		}
	}
}
