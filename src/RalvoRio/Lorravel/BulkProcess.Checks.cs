/*
 * Decides whether a scheduled backup run should be skipped and how a local entry stands against
 * its cloud copy. The schedule check applies only when the automation setting
 * "DisableBackupAutomation" is "1". It then reads allowed days and a start/stop time window from
 * the user's registry key. The cloud check posts an XML entry query to the relay and maps the
 * reply to 1, 2 or 3.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace RalvoRio.Lorravel
{
	partial class BulkProcess
	{
		private bool checkIfNeedDropBackupBecauseofScheduleStopTime(){

			bool dropThis = false;
			//本機自行備份設定
			if (this.getAutomation("DisableBackupAutomation") == "1") {
				//讀取排程設定
				RegistryKey k = Registry.CurrentUser.CreateSubKey (this.lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "BackupSetting");
				string BackupDay;
				string BackupStartTime;
				string BackupStopTime;

				try {
					BackupDay = (string)k.GetValue("BackupDay");
					BackupStartTime = (string)k.GetValue("BackupStartTime");
					BackupStopTime = (string) k.GetValue("BackupStopTime");
				}
				catch{
					// A read failure falls back to every day, all day, the same defaults used for
					// missing values below.
					BackupDay = "1,2,3,4,5,6,7";
					BackupStartTime = "00:00";
					BackupStopTime = "23:59";
				}
				
				if(BackupDay == null)BackupDay = "1,2,3,4,5,6,7";
				if(BackupStartTime == null)BackupStartTime = "00:00";
				if(BackupStopTime == null)BackupStopTime = "23:59";

				k.Close ();
				k = null;

				//取得日期
				string dayOfWeek;
				// DayOfWeek counts Sunday as 0, so Sunday becomes "7" to match the 1–7 numbering
				// in BackupDay.
				dayOfWeek = Convert.ToString ((int)DateTime.Now.DayOfWeek);
				if (dayOfWeek == "0")
					dayOfWeek = "7";//將 dayOfWeek 1,2,3,4,5,6,7 分別轉為一~日

				// Zero-padded "HH:mm" lets the ordinal string compares below order times
				// correctly.
				String currentTime = string.Format ("{0:00}", DateTime.Now.Hour) + ":" + String.Format ("{0:00}", DateTime.Now.Minute);

				//跨週 EX:08-07 (till the stop time the window is the one that began yesterday)
				bool crossesMidnight = string.Compare (BackupStopTime, BackupStartTime) <= 0;
				// Before the stop time of a window that crosses midnight, yesterday's day decides;
				// e.g. 22:00–06:00 on Monday at 03:00 checks day 7.
				if (crossesMidnight && string.Compare (currentTime, BackupStopTime) <= 0) {
					int day = (int)DateTime.Now.DayOfWeek - 1;
					if (day == -1)
						day = 6;
					if (day == 0)
						day = 7;
					if (BackupDay.Contains (Convert.ToString (day))) {
						return false;
					}
					return true;
				}

				if (!BackupDay.Contains (dayOfWeek))
					dropThis = true;
				// After the stop time the run is dropped, unless the window crosses midnight and
				// the start is already reached; e.g. 22:00–06:00 at 23:00 is kept.
				if (string.Compare (currentTime, BackupStopTime) > 0 && !(crossesMidnight && string.Compare (currentTime, BackupStartTime) >= 0))
					dropThis = true; //排除禁止用時段
			}
			return dropThis;
		}

		public int checkIfFileOrFolderInCloud(string isFolder, string id, Boolean isBackup, string parentid)
		{
			String httpQueryString = ""
				   +	"<getentryinfo>"
				   +		"<token>"		+ this.tokenString 	+ "</token>"
				   +		"<scrip>"		+ this.etagString	+ "</scrip>"
				   +		"<entryid>"		+ id				+ "</entryid>"
				   +		"<isfolder>"	+ isFolder			+ "</isfolder>"
				   +		"<userid>"		+ this.userID		+ "</userid>"
				   +	"</getentryinfo>"
				   ;

			String reStr;
			// 3 means an unknown status or a failed request.
			int r = 3;
			try{
				reStr = postData(infoRelayURL + "/fsentry/getentryinfo/", httpQueryString, isBackup);

				if(reStr.IndexOf("<status>0</status>") != -1){
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					xmlDoc.LoadXml(reStr);
					XmlNodeList xmlTarget = xmlDoc.SelectNodes("getentryinfo");
					//解析getentryinfo 回傳的XML
					String newParentID = xmlTarget.Item(0).SelectNodes("parent").Item(0).InnerText;
					// 1 means the cloud parent matches; 2 means the entry was moved, is missing or
					// was deleted.
					if(parentid != newParentID) r = 2; //parent 與 Local 不符， 代表使用者從 WebStorage 移動  
					else r = 1;// parent 相同， 上傳檔案
				}else if(reStr.IndexOf("<status>218</status>") != -1)//The resource is not exist.
				{
					r = 2;// 沒有這檔案在Cloud
				}else if(reStr.IndexOf("<status>219</status>") != -1){ //Remote entry was deleted.
					r = 2;
				}else{
					r = 3;
				}
			}catch (Exception){
				r = 3;
			}
			return r;
		}
	}
}
