using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Diagnostics;
using System.Threading; 
using Obsaza.Utility;
using Microsoft.Win32;


namespace RalvoRio.Lorravel
{
    partial class BulkProcess
    {
        // Utility
        public string SizeStrFromLength(long length)
        {
            // Units are decimal (1000, not 1024) and rounded to whole numbers with the current
            // culture's group separator. 1,234,567 gives "1 MB", exactly 1,000,000 gives "1,000
            // KB", and 1000 gives "1000 Byte".
            float tmpLength = (float)length;
            if (length > 1000000)
            {
                return String.Format("{0:#,0}", tmpLength / 1000000) + " MB";
            }
            else
            {
                if (length > 1000)
                {
                    return String.Format("{0:#,0}", tmpLength / 1000) + " KB";
                }
                else
                {
                    return Convert.ToString(length) + " Byte";
                }
            }
        }

        private void deleteBigPackerOutbox(string messageID)
        {
            try
            {
                // CreateSubKey opens the Outbox key, creating it if absent. DeleteSubKeyTree
                // throws when messageID is not there, and that is swallowed, so removing a missing
                // entry does nothing. The path relies on Path.DirectorySeparatorChar being the
                // backslash the registry uses on Windows.
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BigPacker" + Path.DirectorySeparatorChar + @"Outbox" + Path.DirectorySeparatorChar);
                subkey.DeleteSubKeyTree(messageID);
                subkey.Close();
                subkey = null;
            }
            catch (Exception)
            {
            }
        }

        private void setRealBackEnable(bool enabled)
        {
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
                // Flags are stored as the strings "0" and "1", and readers compare against those
                // strings.
                if (enabled == false)
                {
                    subkey.SetValue("BackupEnable", "0");
                }
                else
                {
                    subkey.SetValue("BackupEnable", "1");
                }
                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
        }

        private void setOldAWSServiceEnable(bool enabled)
        {
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
                if (enabled == false)
                {
                    subkey.SetValue("OldAWSEnable", "0");
                }
                else
                {
                    subkey.SetValue("OldAWSEnable", "1");
                }
                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
        }

        private void setBackupEnable(bool enabled)
        {
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
                if (enabled == false)
                {
                    subkey.SetValue("AWSEnable", "0");
                }
                else
                {
                    subkey.SetValue("AWSEnable", "1");
                }
                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
        }

        private bool getRealBackEnable()
        {
            // A missing value or any registry error reads as false.
            bool result = false;
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
                string strkey = (string)subkey.GetValue("BackupEnable");
                subkey.Close();
                if (strkey != null && strkey == "1")
                {
                    result = true;
                }
                subkey = null;
            }
            catch
            {
            }
            return result;
        }

        private string getBackupEnable()
        {
            string strAWSSetting;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
            // Returns null when AWSEnable has never been written.
            strAWSSetting = (string)subkey.GetValue("AWSEnable");
            subkey.Close();
            subkey = null;
            return strAWSSetting;
        }

        private string getOldAWSEnable()
        {
            string strAWSSetting;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
            strAWSSetting = (string)subkey.GetValue("OldAWSEnable");
            subkey = null;
            return strAWSSetting;
        }

        private string getBackupSettingValue(string name)
        {
            string value;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
            value = (string)subkey.GetValue(name);
            subkey = null;
            return value;
        }
        private string getBackupFirstRun()
        {
            string strFlag;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"Stat");
            strFlag = (string)subkey.GetValue("BackupFirstRun");
            subkey = null;
            return strFlag;
        }

        private long getFileSize(string path) {
            // Any error, such as a missing file or denied access, is logged and reported as 0
            // bytes.
            try
            {
                long tmp;
                FileInfo tmpInfo = new FileInfo(path);
                tmp = tmpInfo.Length;
                tmpInfo = null;
                return tmp;
            }
            catch (Exception e)
            {
                debugLog("ERROR", "getFileSize error:" + path + "==" + e.Message);
                return 0;
            }
        }

        public bool uploadFolder(string folderFullPath, string parentFolderID, bool isBackup, bool computeStat, bool isTriggered)
        {
            try
            {
                // "system.notfund" stands for a parent that was not found, and nothing can be
                // created under it.
                if (parentFolderID == "system.notfund")
                {
                    debugLog("ERROR", "uploadFolder(): invalid parentFolderID");
                    return false;
                }

                // Counting passes (computeStat true) make no requests, so the ID, enable, token
                // and etag checks below apply only to uploads.
                if (computeStat == false)
                {
                    try
                    {
                        //sanity check: is parentFolderID an Integer?
                        Convert.ToInt32(parentFolderID);
                    }
                    catch
                    {
                        //if parentFolderID is NOT an integer, do nothing here
                        debugLog("ERROR!", "parentFolderID error: " + parentFolderID);
                        return false;
                    }
                }

                if (computeStat == false)
                {
                    // The walk ends before any request if backup is disabled ("0"), real backup is
                    // off for a backup run, or sync is disabled for a sync run. A missing
                    // AWSEnable value reads as null and counts as enabled.
                    if (getBackupEnable() == "0" || (getRealBackEnable() == false && isBackup == true) || (getDisableSync() == "1" && isBackup == false))
                    {
                        return false;
                    }
                }

                if (computeStat == false)
                {
                    // An empty token means the session ended, for instance after a status 2 reply
                    // cleared it.
                    if (tokenString == "")
                    {
                        return false;
                    }
                }

                if (computeStat == false)
                {
                    if (etagString == "")
                    {
                        etagString = "system.new";  // set ETag value of free user
                    }
                }

                string[] files, directories;
                string folderName;
                string folderID = "";
                // create folder
                string[] folders = folderFullPath.Split(Path.DirectorySeparatorChar);
                // The last path component becomes the display name, e.g. "C:\Data\Photos" gives
                // "Photos". A trailing separator would give an empty name.
                folderName = folders[folders.Length - 1];
                string mirrorFolderID;

                // A cached FOLDER_ID means the folder was created in an earlier pass. It is
                // reused, and no create request is sent.
                mirrorFolderID = getMirrorValue("FOLDER_ID", folderFullPath); // check if already compute hash values
                if (computeStat == false)
                {
                    if ((mirrorFolderID == "") && (mirrorFolderID != "system.folder"))
                    {
                        string requestData;
                        string computerSeqData;
                        string response="";
                        XmlDocument xResponse = new XmlDocument();

                        // The folder is marked as not yet presented before any request, so a
                        // failure leaves it at "0".
                        changePresentation(folderFullPath, "0", isBackup);
                        if (isBackup == true)
                        {

                            // Only backup folders carry the computer sequence.
                            computerSeqData = "<computerseq>" + ComputerSeq + "</computerseq>";
                        }
                        else
                        {
                            computerSeqData = "";
                        }

                        string refer_local_creation_time;

                        TimeSpan span = DateTime.UtcNow - unix_start_time;
                        // All three timestamps are the upload time, not the folder's own times,
                        // given as whole seconds since unix_start_time. Convert.ToUInt64 rounds to
                        // the nearest integer with halves going to even, so 12.5 gives 12 and 12.6
                        // gives 13.
                        refer_local_creation_time = Convert.ToString(Convert.ToUInt64(span.TotalSeconds));

                        string finfo = "";
                        try
                        {
                            DirectoryInfo fInfos = new DirectoryInfo(folderFullPath);
                            // The enum's flag names are joined and lower-cased, e.g. "hidden,
                            // directory". The value is left empty if the attributes cannot be
                            // read.
                            finfo = fInfos.Attributes.ToString().ToLower();
                            fInfos = null;
                        }
                        catch
                        {
                        }

                        // Only status 999 is retried, up to 50 times and 5 s apart, about 250 s in
                        // all. If every try gets 999, the response falls through to the final else
                        // and the method returns false.
                        for (int tryCount = 0; tryCount < 50; tryCount++)
                        {
                            requestData = "<create>" +
                                         "<token>" + this.tokenString + "</token>" +
                                         "<scrip>" + this.etagString + "</scrip>" +
                                         "<userid>" + this.userID + "</userid>" +
                                         "<parent>" + parentFolderID + "</parent>" +
                                         computerSeqData +
                                         "<display>" + SimpleBase64.Encode(folderName) + "</display>" +
                                         "<isencrypted>0</isencrypted>" +
                                         "<attribute><creationtime>" + refer_local_creation_time +
                                         "</creationtime><lastaccesstime>" + refer_local_creation_time +
                                         "</lastaccesstime><lastwritetime>" + refer_local_creation_time +
                                         "</lastwritetime><finfo>" + finfo +
                                         "</finfo><clienttype>" + GetSID(isBackup) + "</clienttype>" + "</attribute>" +
                                         "<issharing>0</issharing></create>";

                            response = postData(infoRelayURL + "/folder/create/", requestData, isBackup);

                            // Statuses are matched as substrings of the raw reply rather than
                            // parsed, so each check relies on the exact "<status>n</status>" text.
                            // "<status>2</status>" does not match "<status>214</status>" because
                            // the closing tag must follow the digit directly.
                            if (response.IndexOf("<status>999</status>") != -1)
                            {
                                // when pcloud is out of order...
                                // it will cause postdata error..
                                Thread.Sleep(5000);
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (response.IndexOf("<status>2</status>") != -1)
                        {
                            // token expired
                            this.tokenString = "";
                            return false;
                        }
                        else if (response.IndexOf("<status>218</status>") != -1)
                        {
                            // The parent's cached folder ID and the presentation marks of the
                            // parent and this folder are wiped, so the next pass starts this
                            // branch over.
                            xResponse = null;
                            setMirrorValue("FOLDER_ID", Path.GetDirectoryName(folderFullPath), "");
                            setMirrorValue("PRESENTATION", Path.GetDirectoryName(folderFullPath), "");
                            setMirrorValue("PRESENTATION", folderFullPath, "");
                            this.uploadingFlag = false;
                            return false;
                        }
                        else if (response.IndexOf("<status>214</status>") != -1)
                        {
                            // status = 214, OBS_REACH_MAX_CONNECT_CNT
                            // we need to use propfind to get the folder id
                            requestData = "<propfind>" + 
                                       "<token>" + this.tokenString + "</token>" +
                                       "<scrip>" + this.etagString + "</scrip>" +
                                       "<userid>" + this.userID + "</userid>" +
                                       "<parent>" + parentFolderID + "</parent>" +
                                       "<find>" + SimpleBase64.Encode(folderName) + "</find>" +
                                       "<type>system.folder</type>" +
                                       "</propfind>";

                            // Status 214: the folder is looked up by its encoded name under the
                            // same parent, and its ID is reused instead of creating another.
                            response = postData(infoRelayURL + "/find/propfind/", requestData, isBackup);

                            if (response.IndexOf("<status>2</status>") != -1)
                            {
                                // token expired
                                this.tokenString = "";
                                return false;
                            }

                            if (response.IndexOf("<status>999</status>") != -1)
                            {
                                // Web Exception!!
                                // we should leave this function immediately!!
                                this.tokenString = "";
                                return false;
                            }

                            // The reply must hold scrip, type and id under propfind. A missing
                            // node throws, and the outer catch returns false.
                            xResponse.LoadXml(response);
                            XmlNodeList xResItems = xResponse.SelectNodes("propfind");
                            this.etagString = xResItems.Item(0).SelectNodes("scrip").Item(0).InnerText;
                            string tmpType = xResItems.Item(0).SelectNodes("type").Item(0).InnerText;
                            if (tmpType == "system.folder")
                            {
                                folderID = xResItems.Item(0).SelectNodes("id").Item(0).InnerText;
                                debugLog("INFO", "reused folder, folderID = " + folderID);
                            }
                            else
                            {
                                // A match of any other type means the name is taken by something
                                // that is not a folder. Clearing the token makes the caller's
                                // loops stop.
                                this.tokenString = "";
                                return false;
                            }
                        }
                        else if (response.IndexOf("<status>0</status>") != -1)
                        {
                            xResponse.LoadXml(response);
                            XmlNodeList xResItems = xResponse.SelectNodes("create");
                            // Every successful reply carries a new scrip, which replaces
                            // etagString so the next request sends the latest value.
                            this.etagString = xResItems.Item(0).SelectNodes("scrip").Item(0).InnerText;
                            folderID = xResItems.Item(0).SelectNodes("id").Item(0).InnerText;
                            debugLog("INFO", "created a new folder, folderID = " + folderID);
                        }
                        else
                        {
                            // Not logged in or other error
                            return false;
                        }
                        // The ID is cached only after create or propfind succeeded, so a failed
                        // folder is created again on the next pass. This folder's counter and the
                        // global one (empty path) each grow by one.
                        setMirrorValue("FOLDER_ID", folderFullPath, folderID);
                        addRuleStatValue(folderFullPath, "TotalFolders", 1);
                        addRuleStatValue("", "TotalFolders", 1);
                        xResponse = null;
                    }
                    else
                    {
                        folderID = mirrorFolderID;
                    }
                }
                else
                {
                    string tmpFolderID;
                    // In counting mode only folders that already have a server ID are counted.
                    tmpFolderID = getMirrorValue("FOLDER_ID", folderFullPath);
                    if (tmpFolderID != "")
                    {
                        addRuleStatValue(folderFullPath, "TotalFolders", 1);
                        addRuleStatValue("", "TotalFolders", 1);
                    }
                }

                if (Directory.Exists(folderFullPath))
                {
                    // Only direct children are listed; deeper levels come from the recursion
                    // below.
                    files = Directory.GetFiles(folderFullPath, "*.*");
                    directories = Directory.GetDirectories(folderFullPath, "*");

                    for (int i = 0; i < files.Length; i++)
                    {
                        if (isInExcludeList(files[i], isBackup) == true)
                        {
                            continue;
                        }
                        if (computeStat == true)
                        {
                            // sleep 5ms, CPU thresold of backup service is 10%
                            Thread.Sleep(5);
                            
                            // An unreadable file counts as 0 bytes, since getFileSize returns 0 on
                            // error.
                            long tmpSize = getFileSize(files[i]);
                            addRuleStatValue(files[i], "TotalFiles", 1);
                            addRuleStatValue(files[i], "TotalSize", tmpSize);
                            addRuleStatValue("", "TotalFiles", 1);
                            addRuleStatValue("", "TotalSize", tmpSize);

                            setMirrorValue("FILE_STAT", files[i], "1");
                            // Presentation "1" counts the file as processed. An empty value is set
                            // to "0" with FILE_STAT2 cleared. Any other value leaves FILE_STAT2 as
                            // it was.
                            if (getPresentation(files[i]) == "1")
                            {
                                addRuleStatValue(files[i], "ProcessedFiles", 1);
                                addRuleStatValue(files[i], "ProcessedSize", tmpSize);
                                addRuleStatValue("", "ProcessedFiles", 1);
                                addRuleStatValue("", "ProcessedSize", tmpSize);
                                setMirrorValue("FILE_STAT2", files[i], "1");
                            }
                            else if (getPresentation(files[i]) == "")
                            {
                                setPresentation(files[i], "0");
                                setMirrorValue("FILE_STAT2", files[i], "");
                            }
                        }
                        else
                        {
                            // sleep 1ms, CPU thresold of lorravel agent is 5%
                            Thread.Sleep(1);
                            
                            bool isUploadSucceeded = true;

                            // start to upload files
                            for (int retryCount = 0; retryCount < 10 && multi_retry == true; retryCount++)
                            {
                                // The lasterror checks run before uploadFile, so they act on the
                                // error left by the previous attempt or file. Only "224" is
                                // cleared here, which lets the next file try again.
                                if (lasterror == "224") // pc__224StorageLimitation
                                {
                                    // Never retry when backup storage is limited
                                    retryCount = 10;
                                    lasterror = "";
                                    break;
                                }
                                else if (lasterror == "NOT_EXIST")
                                {
                                    // source file not exist
                                    // don't retry
                                    retryCount = 10;
                                    break;
                                }
                                else if (lasterror == "218")
                                {
                                    // connection error
                                    // we need to keep retrying until the machine get online
                                    retryCount = 9;
                                    // For backups, a missing PC folder is reported through
                                    // PCFolderNotExist instead of being retried.
                                    if (isBackup == true && CheckPCFolder() == false)
                                    {
                                        PCFolderNotExist();
                                        retryCount = 10;
                                    }
                                    break;
                                }

                                // The fifth argument is true only for the last entry of files,
                                // e.g. with 3 files only when i is 2.
                                isUploadSucceeded = uploadFile(files[i], folderID, isBackup, computeStat, (((i + 1) == files.Length)), isTriggered);

                                // This is rechecked after every attempt so that turning backup or
                                // sync off stops the walk promptly. It returns true, so the
                                // caller's folder loop takes this as success and does not retry.
                                if (getBackupEnable() == "0" || (getRealBackEnable() == false && isBackup == true) || (getDisableSync() == "1" && isBackup == false))
                                {
                                    return true;
                                }

                                if (isUploadSucceeded == true)
                                {
                                    break;
                                }

                                // A source file that vanished between listing and upload is not
                                // retried and ends as a failure.
                                if (File.Exists(files[i]) == false)
                                {
                                    // this status was caused by source file not found
                                    break;
                                }
                                else
                                {
                                    try
                                    {
                                        if (isTriggered == true)
                                        {
                                            FileStream fs = null;
                                            fs = File.Open(files[i], FileMode.Open, FileAccess.Read);
                                            fs.Close();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Thread.Sleep(3000);
                                        // A file that cannot be opened for reading is taken as
                                        // held by another process. After a 3 s wait the counter
                                        // jumps to 7, and the loop's increment makes it 8, so at
                                        // most two more attempts follow. A failure on attempt 0
                                        // therefore leaves attempts 8 and 9, three in all.
                                        if (retryCount < 7)
                                        {
                                            retryCount = 7;
                                        }
                                    }

                                    debugLog("INFO", "upload file error! retry=" + Convert.ToString(retryCount) + " " + files[i]);
                                    // Ordinary failures are retried up to 10 times, 100 ms apart.
                                    Thread.Sleep(100);
                                }
                            }

                            if (isUploadSucceeded == false)
                            {
                                // Sync failures also discard lastChangeSeq, while backup failures
                                // keep it.
                                if (isBackup == false)
                                {
                                    lastChangeSeq = "";
                                }
                                addHistory("upload:" + files[i], "Fail", isBackup);
                            }
                        }
                    }               

                    for (int i = 0; i < directories.Length; i++)
                    {
                        if (isInExcludeList(directories[i], isBackup) == true)
                        {
                            continue;
                        }

                        bool isUploadSucceeded = true;

                        // Subfolders are reached only through this loop. When multi_retry is false
                        // no subfolder is descended into, in the counting pass as well.
                        for (int retryCount = 0; retryCount < 10 && multi_retry == true; retryCount++)
                        {
                            if (lasterror == "224") // pc__224StorageLimitation
                            {
                                // Never retry when backup storage is limited
                                retryCount = 10;
                                lasterror = "";
                                break;
                            }
                            else if (lasterror == "NOT_EXIST")
                            {
                                // source file not exist
                                // don't retry
                                retryCount = 10;
                                break;
                            }
                            else if (lasterror == "218")
                            {
                                retryCount = 9;
                                if (isBackup == true)
                                {
                                    if (this.CheckPCFolder() == false)
                                    {
                                        PCFolderNotExist();
                                    }
                                    retryCount = 10;
                                }
                                break;
                            }

                            // Recursion depth follows folder depth. In the counting pass folderID
                            // is "" here, which is accepted because the integer check on the
                            // parent is skipped when computeStat is true.
                            isUploadSucceeded = uploadFolder(directories[i], folderID, isBackup, computeStat, isTriggered);

                            if (isUploadSucceeded == true)
                            {
                                break;
                            }
                            // An empty token means status 2 was seen deeper down. Stopping here
                            // avoids 5 s retries that cannot succeed.
                            if (tokenString == "" || getBackupEnable() == "0" || (getRealBackEnable() == false && isBackup == true) || (getDisableSync() == "1" && isBackup == false))
                            {
                                return false;
                            }
                            debugLog("INFO", "upload folder error! retry=" + Convert.ToString(retryCount));
                            // Each failed subfolder is retried up to 10 times, 5 s apart, so one
                            // folder can hold the walk for about 50 s.
                            Thread.Sleep(5000);
                        }
                    }
                }
                files = null;
                directories = null;
                folders = null;
                return true;
            }
            catch (Exception e)
            {
                debugLog("ERROR", "upload folder error:" + folderFullPath + "==" + e.Message);
                // Any exception, including a malformed server reply, leaves this folder marked "0"
                // and reports failure.
                changePresentation(folderFullPath, "0", isBackup);
                return false;
            }
        }

        // including file and folder
        private string[] readBackupRule()
        {
            string[] keys;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupRule");
            keys = subkey.GetValueNames();
            subkey.Close();
            subkey = null;
            return keys;
        }

        private bool CheckBackupRules(string uploadPath)
        {
            string[] keys = readBackupRule();
            // BackupRule value names are paths. A file rule needs an exact, case-sensitive match.
            // A folder rule matches paths below it, and the added separator means "C:\Data" covers
            // "C:\Data\a.txt" but neither "C:\Database\a.txt" nor the folder path itself. Rules
            // whose path no longer exists on disk match nothing.
            for (int i = 0; i < keys.Length; i++)
            {
                if (File.Exists(keys[i]) == true) 
                {
                    // single file case
                    if (uploadPath == keys[i])
                    {
                        return true;
                    }
                }
                else if (Directory.Exists(keys[i]) == true) 
                {
                    // folder case
                    if (uploadPath.StartsWith(keys[i] + Path.DirectorySeparatorChar) == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private string[] readBackupExcluRule()
        {
            string[] keys;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupExcluRule");
            keys = subkey.GetValueNames();
            subkey.Close();
            subkey = null;
            return keys;
        }

        private string GetBackupRule(string path) {
            string rule = "";
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupRule");
                string[] keys = subkey.GetValueNames();
                for (int i = 0; i < keys.Length; i++)
                {
                    // Only the rule name is lower-cased, so path must already be lower case. The
                    // prefix has no separator, and the first match in value enumeration order
                    // wins. The result is "" when nothing matches or on error.
                    if (path.StartsWith(keys[i].ToLower()) == true)
                    {
                        rule = (string)subkey.GetValue(keys[i]);
                        break;
                    }
                }
                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
            return rule;
        }

        private void updateRecentSyncFileList(string input)
        {
            try
            {
                int NumberOfFiles = 8;
                string[] tmplist = new string[NumberOfFiles];

                tmplist[0] = input;

                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"RecentSyncFiles");
                // Convert.ToInt32 turns a missing value (null) into 0, which falls back to 8. A
                // non-numeric value throws, and the whole update is skipped.
                NumberOfFiles = Convert.ToInt32((string)subkey.GetValue("NumberOfFiles"));
                if (NumberOfFiles <= 0)
                {
                    NumberOfFiles = 8;
                }
                // Array.Resize keeps the new entry at index 0.
                Array.Resize(ref tmplist, NumberOfFiles);
                subkey.Close();

                subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"RecentSyncFiles" + Path.DirectorySeparatorChar + "Files");
                // Slots "0" to N-2 move down one place, so with N = 8 old "6" becomes "7" and old
                // "7" is dropped. The input is not checked against existing entries, so a repeat
                // appears twice.
                for (int i = 0; i < NumberOfFiles; i++)
                {
                    if (i >= NumberOfFiles - 1)
                    {
                        break;
                    }
                    tmplist[i + 1] = (string)subkey.GetValue(Convert.ToString(i));
                }
                for (int i = 0; i < tmplist.Length; i++)
                {
                    // A missing old slot leaves whatever that value name held before.
                    if (tmplist[i] == null)
                    {
                        // Do nothing
                    }
                    else
                    {
                        subkey.SetValue(Convert.ToString(i), tmplist[i]);
                    }
                }

                subkey.Close();
                subkey = null;
            }
            catch (Exception)
            {
            }
        }

        private void updateRecentSyncBookmarkList(string input)
        {
            try
            {
                int NumberOfFiles = 8;
                string[] tmplist = new string[NumberOfFiles];

                tmplist[0] = input;

                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"RecentSyncBookmark");
                NumberOfFiles = Convert.ToInt32((string)subkey.GetValue("NumberOfFiles"));
                if (NumberOfFiles <= 0)
                {
                    NumberOfFiles = 8;
                }
                Array.Resize(ref tmplist, NumberOfFiles);
                subkey.Close();

                subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"RecentSyncBookmark" + Path.DirectorySeparatorChar + "Files");
                string[] valueNames = subkey.GetValueNames();
                for (int i = 0; i < valueNames.Length; i++)
                {
                    if (i >= NumberOfFiles - 1)
                    {
                        break;
                    }
                    // Old entries are taken in value enumeration order, not by their numeric
                    // names.
                    tmplist[i + 1] = (string)subkey.GetValue(valueNames[i]);
                }
                for (int i = 0; i < tmplist.Length; i++)
                {
                    subkey.SetValue(Convert.ToString(i), tmplist[i]);
                }

                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
        }

        private string GetBackupExcluRule(string path)
        {
            string rule = "";
            try
            {
                RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupExcluRule");
                string[] keys = subkey.GetValueNames();
                for (int i = 0; i < keys.Length; i++)
                {
                    // As in GetBackupRule, path must be lower case, a plain prefix is used, the
                    // first match wins, and the result is "" otherwise.
                    if (path.StartsWith(keys[i].ToLower()) == true)
                    {
                        rule = (string)subkey.GetValue(keys[i]);
                        break;
                    }
                }
                subkey.Close();
                subkey = null;
            }
            catch
            {
            }
            return rule;
        }

        private bool CheckBackupExcluRule(string uploadPath)
        {
            string[] keys = readBackupExcluRule();
            for (int i = 0; i < keys.Length; i++)
            {
               // Only the exact path matches, case-sensitive; entries beneath an excluded folder
               // are not matched here.
               if (uploadPath == keys[i] ) 
                {
                    return true;
                }
            }
            return false;
        }

        private string[] readExcludeFileType()
        {
            string fileTypes;
            RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
            fileTypes = (string)subkey.GetValue("ExcludeFileType");
            if (fileTypes == null)
            {
                fileTypes = "";
            }
            subkey.Close();
            subkey = null;
            // With no setting the split yields one empty element; "a|b" yields "a" and "b".
            return fileTypes.Split('|');
        }

        private bool isOfficeTempFile(string path)
        {
            path = path.ToLower();
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.Hidden) ==
                   FileAttributes.Hidden)
                {
                    // Only hidden files can qualify, and of those only the ".tmp" and ".doc"
                    // extensions.
                    if (Path.GetExtension(path) == ".tmp")
                    {
                        return true;
                    }
                    if (Path.GetExtension(path) == ".doc")
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // A path whose attributes cannot be read counts as a temp file.
                return true;
            }
        }

        private bool isInExcludeList(string path, bool isBackup)
        {
            try
            {
                if (File.Exists(path) == true)
                {
                    try
                    {
                        if ((File.GetAttributes(path) & FileAttributes.System) ==
                           FileAttributes.System)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        debugLog("ERROR", "isInExcludeList: Unexpected Error.");
                        // If the attributes cannot be read, the file is kept rather than excluded.
                        return false;
                    }

                    if (path.ToLower().EndsWith(".ds_store"))
                    {
                        return true;
                    }
                    // Names starting with a dot are skipped.
                    if (Path.GetFileName(path).StartsWith("."))
                    {
                        return true;
                    }
                    // The name compared is "icon" followed by a carriage return (char 13), after
                    // lower-casing, so any capitalisation of it matches.
                    if (Path.GetFileName(path).ToLower() == "icon" + (char)13)
                    {
                        return true;
                    }
                }
                else
                {
                    // Anything that is not an existing file lands here, including a missing path,
                    // which throws and is reported as not excluded. Only the System attribute
                    // excludes a folder, so dot-named folders are kept.
                    DirectoryInfo tmpInfo = new DirectoryInfo(path);
                    if ((tmpInfo.Attributes & FileAttributes.System) ==
                           FileAttributes.System)
                    {
                        return true;
                    }
                }
                return false;

            }
            catch (Exception e)
            {
                debugLog("isInExcludeList Error:", e.Message);
                return false;
            }
        }

        public string setChangeSeq(string currentFolderID, string currentFolderName)
        {
            RegistryKey subkey;
            string registryChangeSeq;

            try
            {
                subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"ChangeSeq");
                registryChangeSeq = (string)subkey.GetValue(currentFolderName);
                subkey.Close();
                subkey = null;

                // A non-empty stored value means the sequence was already set for this folder
                // name, so no request is sent. An empty value, as written by
                // resetMySyncFolderChangeSeq, does not count. A registry error falls through to
                // the request.
                if (registryChangeSeq != null && registryChangeSeq != "")
                {
                    return "";
                }
            }
            catch
            {
                //do nothing
            }


            if (this.tokenString == "")
            {
                return "";
            }
            if (this.etagString == "")
            {
                etagString = "system.new";  // set ETag value of free user
            }

            string requestData, response;
            XmlDocument xResponse = new XmlDocument();
            requestData = "<setchangeseq>" +
                          "<token>" + this.tokenString + "</token>" +
                          "<scrip>" + this.etagString + "</scrip>" +
                          "<folderid>" + currentFolderID + "</folderid>" +
                       "</setchangeseq>";
            response = postData(infoRelayURL + "/folder/setchangeseq/", requestData, true);

            // Every path returns ""; a status 2 reply also clears the token.
            if (response.IndexOf("<status>2</status>") != -1)
            {
                // token expired
                xResponse = null;
                this.tokenString = "";
                return "";
            }
            else if (response.IndexOf("<status>0</status>") == -1)
            {
                // Not logged in or other error
                xResponse = null;
                return "";
            }
            else
            {
                //the new folder has been synced and its changeseq is 1
                return "";
            }
        }

        // "-1" stands for 'My sync folder not found'
        public string getMySyncFolderChangeSeq() {
            try {

                Hashtable changeSeqTable = getAllChangeSeq();
                if (mainSyncFolder != "DO_NOT_APPLY"){
                    if (this.mainSyncFolderID == "")
                    {
                        string tmpID = getCurrentFolderID(this.mainSyncFolder, "-5", false);
                        // "NETWORK_ERROR" is not cached, so the lookup runs again on the next
                        // call. Until then the empty ID is used as the table key.
                        if (tmpID != "NETWORK_ERROR")
                        {
                            this.mainSyncFolderID = tmpID;
                        }
                    }
                    // If getAllChangeSeq returned null, indexing it throws and the catch returns
                    // "-1". If the folder ID is absent from the table, the Hashtable indexer
                    // yields null instead.
                    return (string)changeSeqTable[this.mainSyncFolderID];
                }
                else {
                    return "-1";
                }
            }
            catch {
                return "-1";
            }
        }

        public Hashtable getAllChangeSeq()
        {
            Hashtable tableCS = new Hashtable();
            // Returns null, not an empty table, in several cases: there is no token, the token
            // expired (which also clears it), the status is 999 or any other non-zero value, or
            // the reply cannot be parsed.
            if (this.tokenString == "")
            {
                return null;
            }
            if (this.etagString == "")
            {
                etagString = "system.new";  // set ETag value of free user
            }

            string requestData, response, scanInterval;
            XmlDocument xResponse = new XmlDocument();
            XmlNodeList xResItems; // ArrayList of XmlNodes

            requestData = "<getallchangeseq>" +
                          "<token>" + this.tokenString + "</token>" +
                          "<scrip>" + this.etagString + "</scrip>" +
                       "</getallchangeseq>";

            response = postData(infoRelayURL + "/folder/getallchangeseq/", requestData, true);

            if (response.IndexOf("<status>2</status>") != -1)
            {
                // token expired
                xResponse = null;
                this.tokenString = "";
                return null;
            }
            else if (response.IndexOf("<status>999</status>") != -1)
            {
                debugLog("Error", "getAllChangeSeq(): Unexcepted Network Error.");
                xResponse = null;
                return null;
            }
            else if (response.IndexOf("<status>0</status>") == -1)
            {
                // Not logged in or other error
                xResponse = null;
                return null;
            }
            else
            {
                //if everyting goes well
                //then parsing scrip
                //and check if folders' changeseq have changed
                try
                {
                    xResponse.LoadXml(response);
                    xResItems = xResponse.SelectNodes("getallchangeseq");
                    // etagString is updated before the remaining nodes are read, so it keeps the
                    // new value even if later parsing fails.
                    this.etagString = xResItems.Item(0).SelectNodes("scrip").Item(0).InnerText;
                    XmlNodeList xResFolderList = xResItems.Item(0).SelectNodes("syncfolder");

                    // A missing syncinterval node throws and yields null. The interval is saved to
                    // BackupSetting as SyncScanInterval.
                    scanInterval = xResItems.Item(0).SelectNodes("syncinterval").Item(0).InnerText;
                    setBackupSettingValue("SyncScanInterval", scanInterval);

                    for (int i = 0; i < xResFolderList.Count; i++)
                    {
                        // Hashtable.Add throws on a repeated folderid, and the catch below turns
                        // that into a null result for the whole table.
                        tableCS.Add(xResFolderList.Item(i).SelectNodes("folderid").Item(0).InnerText,
                            xResFolderList.Item(i).SelectNodes("changeseq").Item(0).InnerText);
                    }
                    return tableCS;
                }
                catch
                {
                    debugLog("ERROR", "getAllChangeSeq: Unexcepted Error.");
                    return null;
                }
            }
        }

        private void setBackupSettingValue(string name, string value)
        {
            RegistryKey subkey;
            // There is no catch here, so a registry error propagates to the caller.
            subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"BackupSetting");
            subkey.SetValue(name, value);
            subkey.Close();
            subkey = null;
        }

        private void resetMySyncFolderChangeSeq() {
            RegistryKey subkey;
            subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"ChangeSeq");
            // The value is emptied, not deleted, and setChangeSeq treats an empty value as not yet
            // set.
            subkey.SetValue("MySyncFolder", "");
            subkey.Close();
            subkey = null;
        }
        
        private void addHistory(string log, string status, bool isBackup)
        {
            debugLog(isBackup ? "BACKUPHISTORY" : "HISTORY", status + "," + log);
        }
        
        private string getPresentation(string fileFullPath) {
            return getMirrorValue("PRESENTATION", fileFullPath);
        }

        public string getFolderID(string folderFullPath)
        {
            return getMirrorValue("FOLDER_ID", folderFullPath);
        }

        private void setPresentation(string fileFullPath, string presentation)
        {
            setMirrorValue("PRESENTATION", fileFullPath, presentation);
        }

        public void presetPresentation(string path, bool isBackup)
        {
            try
            {
                // The folder itself is always reset to "0". Files keep any existing mark, and only
                // empty ones become "0". Exclusions are applied to subfolders only.
                setMirrorValue("PRESENTATION", path, "0");
                if (Directory.Exists(path) == true)
                {
                    string[] files = Directory.GetFiles(path, "*.*");
                    string[] directories = Directory.GetDirectories(path, "*");
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (getMirrorValue("PRESENTATION", files[i]) == "")
                        {
                            setMirrorValue("PRESENTATION", files[i], "0");
                        }
                    }
                    for (int i = 0; i < directories.Length; i++)
                    {
                        if (isInExcludeList(directories[i], isBackup) == false)
                        {
                            presetPresentation(directories[i], isBackup);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                debugLog("ERROR", "program error, message = " + err.Message + ", stack trace = " + err.StackTrace);
            }
        }

        private void changePresentation(string fileFullPath, string presentation, bool isBackup)
        {
            setPresentation(fileFullPath, presentation);
        }

        public static void refreshExplore(string path)
        {
        }
    }
}
