/*
 * Removes folders or files on a remote relay service and downloads files from it, resuming
 * interrupted downloads through per-user transaction records kept in the current user's registry.
 * downloadFile looks up or creates a transaction ID keyed by the target path plus server creation
 * time and size. It then calls downloadFileFromWeb to stream the data into a temp file named after
 * that ID, appending from the partial file's length when resuming. After that it copies the result
 * to its final path, sets times and attributes, and records mirror values. Progress is reported by
 * writing registry values rather than touching any form, and the lastAction fields written after
 * each download are sent as cookie values on the next direct download. CheckPCFolder and
 * PCFolderNotExist look up or reset the backup folder ID held in PCFolderID.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Web;
using System.Net; //contains the web classes
using System.Diagnostics;
using System.Threading;
using System.Xml; //xml parsing
using Obsaza.Utility;
using Microsoft.Win32;

namespace RalvoRio.Lorravel {
	public partial class BulkProcess {
		/// <summary>
		/// Posts a remove request to the folder endpoint when type is exactly "FOLDER" and to the
		/// file endpoint for any other value. It returns "1" when the reply contains a zero status
		/// and "0" otherwise, and returns an empty string without posting when there is no token.
		/// </summary>
		public string deleteFolderFile(string type, string currentID, bool isBackup)
		{
			if (this.tokenString == string.Empty) { return string.Empty; }
			// The replacement is written back to the field, so every later request in this class
			// also sends "system.new" until a reply supplies a new scrip.
			if (this.etagString == string.Empty) { this.etagString = "system.new"; }

			string strPostData;
			string strResponse;
			XmlDocument myXmlDocument = new XmlDocument();

			string computerSeqString = string.Empty;
			// The computer sequence element is sent only for backup requests; isBackup is also
			// passed on to postData.
			if (isBackup)
			{
				//for Backup Setting, add computer seq
				computerSeqString = "<computerseq>" + this.ComputerSeq + "</computerseq>";
			}

			strPostData = "<remove><token>" + this.tokenString
					+ "</token><scrip>" + this.etagString
					+ "</scrip><userid>" + this.userID
					+ "</userid>"
					+ computerSeqString + "<id>" + currentID + "</id>"
					+ "<isencrypted>0</isencrypted>"
					+ "<issharing>0</issharing>"
					+ "</remove>";

			if (type=="FOLDER") {
				strResponse = this.postData(this.infoRelayURL + "/folder/remove/", strPostData, isBackup);
			} else {
				strResponse = this.postData(this.infoRelayURL + "/file/remove/", strPostData, isBackup);
			}

			//find <status>0</status>
			if (strResponse.IndexOf("<status>0</status>") != -1)
			{
				return "1";
			}
			  else
			{
				return "0";
			}
		}

		/// <summary>
		/// Streams remoteUrl into localFilename in 1 KB chunks and returns the total byte count
		/// including offset. It returns -888 on a WebException and -999 when stopped by the backup
		/// or sync flags or on any other error; downloadFile relies on these two values. For
		/// example, with offset 4096 and 10000 new bytes it returns 14096.
		/// </summary>
		public long downloadFileFromWeb(string remoteUrl, string localFilename, string originalFilename, long offset)
		{
			DateTime start_time;
			DateTime end_time;

			// Counting from offset makes both the return value and the percentage cover the whole
			// file, not just this request.
			long numBytesDownloaded = offset; //set currentBytesDownloaded as the offset

			Stream resStream = null; //For Receiving File
			FileStream fs = null;
			WebResponse webResponse = null;

			this.setToolTip("Download " + Path.GetFileName(originalFilename));

			//open file
			try
			{
				HttpWebRequest downloadwebRequest = (System.Net.HttpWebRequest)WebRequest.Create(remoteUrl);

				// The values recorded at the end of the previous download are sent only when that
				// download was also a direct download; otherwise the cookie carries just the
				// version and machine fields.
				if (this.lastActionCommand.Contains("/webrelay/directdownload"))
				{
					downloadwebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
						+ "a=" + this.lastActionCommand
						+ ";t=" + this.lastActionTime
						+ ";d=" + this.lastActionDelta
						+ ";l=" + this.lastActionLength
						+ ";c=0;v=" + this.versionString + ";BRIVETIX_MANU=" + this.stringManufacturer +
						";BRIVETIX_PROD=" + this.stringProductName +
						";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
						";sid=" + this.sequenceID);
				}
				else
				{
					downloadwebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;c=0;v=" + this.versionString + ";BRIVETIX_MANU=" + this.stringManufacturer +
						";BRIVETIX_PROD=" + this.stringProductName +
						";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
						";sid=" + this.sequenceID);
				}

				//no time out
				downloadwebRequest.Timeout = -1;

				//read network setting
				int uploadSpeedInKbps = 0;
				string useProxy = "";
				string proxyUID = "";
				string proxyPassword = "";
				string proxyUrl = "";
				string proxyPort = "";
				string proxyDomain = "";
				// CreateSubKey creates the settings key if it is absent. A missing value reads as
				// null, so useProxy is not "Y" and no proxy is used. If any read throws, for
				// example a non-numeric speed, every setting falls back to the no-proxy defaults.
				RegistryKey rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
				try {
				uploadSpeedInKbps = Convert.ToInt32((string)rk.GetValue("UploadSpeedInKbps", "0"));
				useProxy = (string)rk.GetValue("UseProxy");
				proxyUID = (string)rk.GetValue("ProxyUID");
				proxyPassword = (string)rk.GetValue("ProxyPassword");
				proxyUrl = (string)rk.GetValue("ProxyUrl");
				proxyPort = (string)rk.GetValue("ProxyPort");
				} catch (Exception)
				{
					uploadSpeedInKbps = 0;
					useProxy = "N";
					proxyUID = "";
					proxyPassword = "";
					proxyUrl = "";
					proxyPort = "";
				}

				if (useProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					string proxyString = "http://" + proxyUrl + ":" + proxyPort + "/";
					WebProxy proxyObject = new WebProxy(proxyString);
					if (proxyUID.Length > 0) {
						NetworkCredential networkCredential = new NetworkCredential(proxyUID, proxyPassword);
						if (proxyDomain.Length > 0) {
							networkCredential.Domain = proxyDomain;
						}
						proxyObject.Credentials = networkCredential;
					}

					downloadwebRequest.Proxy = proxyObject;
				}
				else
				{
					//must set it to null to overwrite default Windows Proxy Setting
					downloadwebRequest.Proxy = null;
				}

				downloadwebRequest.UserAgent = "Mozilla 5.0";

				start_time = System.DateTime.Now;
				if (downloadwebRequest != null)
				{
					// GetResponse throws WebException on HTTP or connection failures, which the
					// first catch turns into -888.
					webResponse = downloadwebRequest.GetResponse();
					// ContentLength is -1 when the server sends no length, so the percentage then
					// stays at 0.
					long fileLength = webResponse.ContentLength;

					if (webResponse != null)
					{
						resStream = webResponse.GetResponseStream();
						// Offset 0 creates or truncates the target; any other offset appends, so
						// the bytes continue the partial file.
						if (offset == 0)
						{
							fs = File.Create(localFilename);
						}
						else
						{
							fs = new FileStream(localFilename, FileMode.Append);
						}

						// Define buffer and buffer size
						byte[] buffer = new byte[1024];
						int currentBytesDownloaded;

						// Read from response and write to file
						do
						{
							//break if the background worker is stopped
							if (this.getBackupEnable() == "0" || this.getDisableSync()=="1") {
								//Stop the thread
								if (webResponse != null)
								{
									webResponse.Close();
								}
								if (resStream != null)
								{
									resStream.Close();
								}
								if (fs != null)
								{
									fs.Close();
								}
								return -999; //self stop return
							}

							// The loop ends when Read returns 0; writing those 0 bytes changes
							// nothing.
							currentBytesDownloaded = resStream.Read(buffer, 0, buffer.Length);
							fs.Write(buffer, 0, currentBytesDownloaded);
							numBytesDownloaded += currentBytesDownloaded;
							//update UI
							rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
							rk.SetValue("SystemTrayStatus", DateTime.Now.Year.ToString()
								+ "/" + DateTime.Now.Month.ToString()
								+ "/" + DateTime.Now.Day.ToString()
								+ " " + DateTime.Now.Hour.ToString()
								+ ":" + DateTime.Now.Minute.ToString()
								+ ":" + DateTime.Now.Second.ToString());

							int percent = 0;
							if (fileLength > 0)
							{
								// The server's length covers only the bytes after offset, so
								// offset is added back. Example: offset 4096 and fileLength 5904,
								// after one 1024-byte chunk, gives 5120*100/10000 = 51 after
								// integer division.
								percent = System.Convert.ToInt32((numBytesDownloaded * 100) / (fileLength + offset));
							}
							string filename = Path.GetFileName(originalFilename);
							// Names longer than 30 characters are cut to 30 and followed by "..."
							// to keep the message short.
							if (filename.Length > 30)
							{
								filename = filename.Substring(0, 30) + "...";
							}
							this.setToolTip(filename + " "
								+ System.Convert.ToString(percent) + "%");

						} while (currentBytesDownloaded > 0);
					}
					this.setToolTip("");
					end_time = System.DateTime.Now;
					// lastActionTime is seconds since unix_start_time, lastActionDelta is this
					// download's duration in milliseconds, and lastActionLength is the total byte
					// count. The next call sends these values in its cookie.
					this.lastActionTime = Convert.ToInt64((end_time - unix_start_time).TotalSeconds);
					this.lastActionDelta = (long)(end_time - start_time).TotalMilliseconds;
					this.lastActionCommand = remoteUrl;
					this.lastActionLength = numBytesDownloaded;
				}

				//close all the object
				if (webResponse != null)
				{
					webResponse.Close();
				}
				if (resStream != null)
				{
					resStream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				rk.Close();
				rk = null;

				return numBytesDownloaded;
			}
			catch (WebException e)
			{
				this.debugLog("ERROR", "downloadFileFromWeb web error"
					+ ", message = " + e.Message
					+ ", stack trace = " + e.StackTrace);

				//close all the object
				if (webResponse != null)
				{
					webResponse.Close();
				}
				if (resStream != null)
				{
					resStream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				// downloadFile returns at once on -888 instead of retrying.
				return -888; //network return
			}
			catch (Exception e)
			{
				this.debugLog("ERROR", "downloadFileFromWeb error"
					+ ", message = " + e.Message
					+ ", stack trace = " + e.StackTrace);

				//close all the object
				if (webResponse != null)
				{
					webResponse.Close();
				}
				if (resStream != null)
				{
					resStream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				return -999; //error return
			}
		}

		/// <summary>
		/// Writes msg to the Smsg value, under the WorkID subkey when WorkID is non-empty and
		/// otherwise under the base key; passing "" clears the message.
		/// </summary>
		public void setToolTip(string msg)
		{
			RegistryKey rk;
			if (this.WorkID.Length > 0)
			{
				rk = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel\" + this.WorkID);
			}
			else
			{
				rk = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel");
			}
			rk.SetValue("Smsg", msg); //ToolTipText
			rk.Close();
			rk = null;
		}


		/// <summary>
		/// The key name is the path with separators turned into underscores, cut to 150 characters,
		/// then the hash appended uncut. For example, "C:\a\b.txt" becomes "C:_a_b.txt". The method
		/// returns "" when the key or its TransID value is missing, or on any error.
		/// </summary>
		private string getDownloadTransID(string filePath, string hashValue)
		{
			try
			{
				string transID = "";
				filePath = filePath.Replace(Path.DirectorySeparatorChar,'_');
				if (filePath.Length > 150)
				{
					filePath = filePath.Substring(0, 150);
				}
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID + Path.DirectorySeparatorChar + "DownloadTransaction" + Path.DirectorySeparatorChar + filePath + hashValue);
				if (rk == null)
				{
					return "";
				}
				else
				{
					transID = (string)rk.GetValue("TransID");
					if (transID == null)
					{
						rk.Close();
						return "";
					}
				}

				rk.Close();
				rk = null;

				return transID;
			}
			catch (Exception e)
			{
				debugLog("Error", "getDownloadTransID error:" + e.Message);
				return "";
			}
		}

		/// <summary>
		/// Stores value as LastDownloadFile under BackupSetting, inside the WorkID subkey when one
		/// is set; every error is swallowed.
		/// </summary>
		private void setLastDownloadFile(string value)
		{
			try
			{
				RegistryKey rk;

				if (this.WorkID.Length > 0)
				{
					rk = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel\" + this.WorkID + @"\" + userID + @"\BackupSetting\");
				}
				else
				{ //for sync
					rk = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel\" + userID + @"\BackupSetting\");
				}
				rk.SetValue("LastDownloadFile", value);
				rk.Close();
				rk = null;
			}
			catch (Exception)
			{
				;
			}
		}

		/// <summary>
		/// Must derive the key name exactly as getDownloadTransID does, or lookups will not find
		/// what this method stores. An empty transactionID deletes the record's key tree, and if
		/// that key is absent the exception is swallowed by the catch.
		/// </summary>
		private void setDownloadTransID(string filePath, string hashValue, string transactionID)
		{
			try
			{
				filePath = filePath.Replace(Path.DirectorySeparatorChar, '_');
				if (filePath.Length > 150)
				{
					filePath = filePath.Substring(0, 150);
				}
				if (transactionID == "")
				{
					//remove
					RegistryKey rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID + Path.DirectorySeparatorChar + "DownloadTransaction");
					rk.DeleteSubKeyTree(filePath + hashValue);
					rk.Close();
					rk = null;
					return;
				}

				RegistryKey transactionKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID + Path.DirectorySeparatorChar + "DownloadTransaction" + Path.DirectorySeparatorChar + filePath + hashValue);
				transactionKey.SetValue("TransID", transactionID);
				// Time is written only when absent, so replacing the TransID keeps the first
				// recorded time.
				if (((string)transactionKey.GetValue("Time")) == null)
				{
					transactionKey.SetValue("Time", System.DateTime.Now);
				}

				transactionKey.Close();
				transactionKey = null;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Always returns ""; the outcome shows only in logs, history, mirror values and registry
		/// state. It returns early when server sync is dropped or no token is held.
		/// </summary>
		public string downloadFile(string downloadPath, string fileID, uint modified_time, bool do_not_sync, string parentID, string machineName, long fileSize, string strAttr, string server_created_time)
		{
			//break if drop sync is enabled
			if (this.dropSyncFromServer) { return ""; }

			if (this.tokenString == string.Empty) { return ""; }
			if (this.etagString == string.Empty) { this.etagString = "system.new"; }

			/*TransID*/
			string hash = server_created_time + Convert.ToString(fileSize);
			string transactionID = this.getDownloadTransID(downloadPath, hash);
			string extraString = "";
			long offset = 0;
			if (transactionID == "")
			{
				transactionID = System.Guid.NewGuid().ToString();
				this.setDownloadTransID(downloadPath, hash, transactionID);
			}
			else
			{
				// Resumes only when the temp file for the stored ID still exists. Its length
				// becomes the offset and the &of= query value, so the server starts from there. If
				// the temp file is gone, the record is replaced with a fresh GUID.
				if (File.Exists(this.downloadTempPath + Path.DirectorySeparatorChar + transactionID)) 
				{
					//existing file
					FileInfo partialFile = new FileInfo(this.downloadTempPath + Path.DirectorySeparatorChar + transactionID);
					offset = partialFile.Length;
					extraString = "&of=" + System.Convert.ToString(partialFile.Length);
					partialFile = null;
				}
				else
				{
					this.setDownloadTransID(downloadPath, hash, "");
					transactionID = System.Guid.NewGuid().ToString();
					this.setDownloadTransID(downloadPath, hash, transactionID);
				}
			}

			if (do_not_sync) {
				this.setMirrorValue("FILE_NOTSYNC", downloadPath, "DO_NOT_SYNC_THIS_FILE");
			}



			XmlDocument myXmlDocument = new XmlDocument();

			this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FilePath", downloadPath);

			// This prefix test ignores case; the test before the recent-file list update is
			// case-sensitive.
			if (downloadPath.ToLower().StartsWith(this.mainSyncFolderPath.ToLower()))
			{
				this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Direction", "DOWNLOAD");
				this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FilePath", downloadPath);
				this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "ProcessedSize", "");
				this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FileSize", fileSize.ToString());
			}

			try
			{
				bool downloadState = false;
				int retryCount = 0;
				long downloadResult = 0;
				// A -888 result returns at once, and any other result except -999 counts as
				// success. After -999 the loop retries every 3 seconds up to 20 times. On the 21st
				// failure it logs up to 100 more times, 3 seconds apart unless stopped, then
				// breaks with downloadState still false.
				while (downloadState == false)
				{
					downloadResult = 0;
					downloadResult = this.downloadFileFromWeb(webRelayURL + "/webrelay/" + "directdownload" + "/" + tokenString + "/?fi=" + fileID + extraString, this.downloadTempPath + Path.DirectorySeparatorChar + transactionID, downloadPath,offset);
					if (downloadResult == -888) { return ""; }
					if (downloadResult != -999)
					{
						downloadState = true;
					}
					else
					{
						retryCount++;
						if (getBackupEnable() == "0" || getDisableSync() == "1") {
							return "";
						}
						if (retryCount <= 20)
						{
							Thread.Sleep(3000);
						}
						else
						{
							for (int i = 0; i < 100; i++)
							{
								this.debugLog("Error", "downloading error, retry:" + i.ToString());
								if (getBackupEnable() == "0" || getDisableSync() == "1") {
									break;
								}
								Thread.Sleep(3000);
							}
							break;
						}
					}
				}
				retryCount = 0;

				if (downloadState == false)
				{
					return "";
				}

				this.debugLog("INFO", "download file ok!:" + downloadPath);


				// The record is removed before the copy, so a failure after this point leads to a
				// fresh download next time rather than a resume.
				this.setDownloadTransID(downloadPath, hash, "");

				if (downloadPath.StartsWith(this.mainSyncFolderPath))
				{
					this.updateRecentSyncFileList(Path.GetFileName(downloadPath) + "|" + DateTime.Now + "|" + machineName + "|" + SimpleBase64.Encode(downloadPath));
					this.scanMainSyncDownloadFileCount++;
				}

				//override the last file first
				this.setLastDownloadFile(downloadPath + Convert.ToString(modified_time));

				// Overwrites any existing file at downloadPath, then deletes the temp copy.
				File.Copy(this.downloadTempPath + Path.DirectorySeparatorChar + transactionID, downloadPath, true);
				File.Delete(this.downloadTempPath + Path.DirectorySeparatorChar + transactionID);

				FileInfo DownloadedFile = new FileInfo(downloadPath);

				long created_long = 0;
				long modified_long = 0;

				int timezone_offset = 0;

				// The two DateTime.Now reads are taken back to back, so the difference truncates
				// to 0 and modified_long normally equals created_long.
				System.TimeSpan diff = DateTime.Now - DateTime.Now;
				timezone_offset = (int)diff.TotalSeconds;

				// modified_time is seconds after unix_start_time; there are 10,000,000 ticks per
				// second, so 60 gives a time one minute after unix_start_time.
				created_long = (modified_time * (System.Int64)10000000) + unix_start_time.Ticks;
				modified_long = ((modified_time - timezone_offset) * (System.Int64)10000000) + unix_start_time.Ticks;

				DateTime createdDateTime;
				DateTime modifiedDateTime;
				createdDateTime = new DateTime(created_long);
				modifiedDateTime = new DateTime(modified_long);

				// A zero time leaves the file's own timestamps; otherwise all three are set, as
				// UTC, to the server's modified time.
				if (modified_time != 0)
				{
					DownloadedFile.CreationTimeUtc = modifiedDateTime;
					DownloadedFile.LastAccessTimeUtc = modifiedDateTime;
					DownloadedFile.LastWriteTimeUtc = modifiedDateTime;
				}

				DownloadedFile = null;

				// Hidden replaces all attributes while ReadOnly is ORed in afterwards, so ReadOnly
				// must come second or setting Hidden would clear it.
				if (strAttr.IndexOf("hidden") != -1)
				{
					// HIDDEN
					File.SetAttributes(downloadPath, FileAttributes.Hidden);
				}
				if (strAttr.IndexOf("readonly") != -1)
				{
					// READONLY
					File.SetAttributes(downloadPath, File.GetAttributes(downloadPath) | FileAttributes.ReadOnly);
				}

				if (strAttr == "NETWORK_ERROR")
				{
					this.debugLog("Error", "getFileAttr() in downloadFile(): Network Error.");
				}

				this.setMirrorValue("FILE_ID", downloadPath, fileID);
				this.setMirrorValue("FILE_DEVICE", downloadPath, machineName);
				// With no server time, the file's last write time is read back and stored as
				// seconds since unix_start_time.
				if (modified_time != 0)
				{
					this.setMirrorValue("FILE_MODIFIEDTIME", downloadPath, Convert.ToString(modified_time));
				}
				else
				{
					FileInfo FileLastModified = new FileInfo(downloadPath);
					this.setMirrorValue("FILE_MODIFIEDTIME", downloadPath, Convert.ToString(Convert.ToUInt64((FileLastModified.LastWriteTimeUtc - unix_start_time).TotalSeconds)));
					FileLastModified = null;
				}
				debugLog("INFO", "change local mirror info ok!");
				addHistory("download:" + downloadPath, "OK", false);
				return "";
			}
			catch (Exception)
			{
				this.debugLog("ERROR", "downloadFile: Unexpected Error.");

				return "";
			}
		}

		//Called by mainLoop()
		private bool CheckPCFolder()
		{
			// Searches under parent -3 for the Base64-encoded backup folder name. It returns false
			// only when the reply has status 0, parses, and its type is not "system.folder". Every
			// other outcome returns true, and status 2 also clears the token.
			this.debugLog("INFO", "CheckPCFolder(). PCFolderID = " + this.PCFolderID + " BackupFolderName = " + this.BackupFolderName);

			string strPostData;
			string strResponse;
			
			XmlDocument myXmlDocument = new XmlDocument();

			//Folder
			strPostData = "<propfind><token>" + this.tokenString
				+ "</token><scrip>" + this.etagString
				+ "</scrip><userid>" + this.userID 
				+ "</userid><parent>-3</parent><find>" + Obsaza.Utility.SimpleBase64.Encode(this.BackupFolderName) + "</find>"
				+ "<type>system.folder</type></propfind>";
			strResponse = this.postData(this.infoRelayURL + "/find/propfind/", strPostData, true);

			//status=2 -> invalid u/p
			if (strResponse.IndexOf("<status>2</status>") != -1)
			{
				debugLog("Error", "getCurrentFolderID: Invalid username / password.");
				this.setToken("");
				return true;
			}

			//status=999 -> cannot connect to ws
			if (strResponse.IndexOf("<status>999</status>") != -1)
			{
				debugLog("Error", "Unknow status on network. Will be handled again in next loop.");
				return true;
			}

			//status=0 -> success
			if (strResponse.IndexOf("<status>0</status>") == -1)
			{
				debugLog("Error", "getCurrentFolderID: Unexcepted result.");
				return true;
			}

			XmlNodeList myFolderIDNodeList;

			try
			{
				myXmlDocument.LoadXml(strResponse);
				myFolderIDNodeList = myXmlDocument.SelectNodes("propfind");
				// The reply's scrip replaces etagString, so later requests send the updated value.
				this.etagString = myFolderIDNodeList.Item(0).SelectNodes("scrip").Item(0).InnerText;
		
				string type = myFolderIDNodeList.Item(0).SelectNodes("type").Item(0).InnerText;
				String now = Convert.ToString(Convert.ToUInt64((System.DateTime.Now - unix_start_time).TotalSeconds));				
			}
			catch
			{
				debugLog("Error", "getCurrentFolderID: Invalid XML.");
				return true;
			}

			// The try block above has already read this node, so reaching here means it exists.
			string folderType = myFolderIDNodeList.Item(0).SelectNodes("type").Item(0).InnerText;
			if (folderType == "system.folder") {
				// PCFolderID is updated only when the found entry is a system folder.
				this.PCFolderID = myFolderIDNodeList.Item(0).SelectNodes("id").Item(0).InnerText;
				return true;
			}
			return false;
		}

		private void PCFolderNotExist() {
			//kill all subkey
			if (this.PCFolderID == "-10000") {
				debugLog("INFO", "PCFolder not initialized.");
				return ;
			}else {
				try{
					RegistryKey rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
					rk.SetValue("PC218", "1");
					try {
						// Each deletion has its own try, so a failure removing sync does not stop
						// the Stat tree from being removed.
						rk.DeleteSubKey("sync");
					} catch {
						debugLog("ERROR", "Delete Subkey Failed.");
					}
					try {
						rk.DeleteSubKeyTree("Stat");
					} catch {
						debugLog("ERROR", "Delete SubKeyTree Failed.");
					}
					rk.Close();
					rk = null;

					rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "BackupSetting");
					// These values tell other readers of BackupSetting that the folder is gone and
					// the database must be reloaded.
					rk.SetValue("PCFolderID", "NOT_EXIST");
					rk.SetValue("DBNeedReload", "1");
					//reset PCFolderID
					this.PCFolderID = "-10000";
					this.lasterror = "NOT_EXIST";

					rk.Close();
					rk = null;
				}catch {
					debugLog("ERROR", "Unexpetced registry error. 218 returned from server.");
				}

				//Remove all files in trunk folder
				try {
					// Only top-level files are listed; if one delete throws, the files after it
					// are left in place.
					string[] filePaths = Directory.GetFiles(trunkFolderPath, "*.*");
					foreach (string filePath in filePaths)
					{
						File.Delete(filePath);
					}
				}catch {
					debugLog("ERROR", "Fail to remove UNIQUE files. 218 returned from server.");
				}
				return;
			}
		}
	}
}
