/*
 * Keeps local folders in step with a remote store and records what is known about each local item
 * in hidden INI record files under mirrorFolderPath. syncFromServer compares the change sequences
 * from getAllChangeSeq with those saved in the registry and calls downloadFolder for each folder
 * whose sequence differs, then saves the new values. getMirrorValue and setMirrorValue map a local
 * path to one record file for its parent directory. deleteProcess and renameProcess use those
 * records to find remote IDs before calling the remote delete or rename, and hold lockerSync or
 * lockerBackup while they do. Shared state lives in fields that these methods change, such as
 * syncFromServerinProcess and the special-folder arrays indexed by position, and in registry
 * values under lorravelKeyPath and userID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Obsaza.Utility;

namespace RalvoRio.Lorravel
{
    partial class BulkProcess
    {
        /// <summary>
        /// syncFromServer主程序, 從server端取回changeseq與目前之changeseq做比對, 
        /// 如果不同則呼叫downloadFolder進行同步
        /// </summary>
        public void syncFromServer()
        {
            // A DisableSync value of "1" skips the whole run. Any other value, including a missing
            // one (null), lets the sync go on.
            if (getDisableSync() == "1") return;
            try
            {
                // lockerSync is also taken by deleteProcess and renameProcess for non-backup
                // items, so those cannot run against sync folders while this method runs.
                // deleteProcess reads syncFromServerinProcess and, while it is true, clears mirror
                // entries but skips the remote delete.
                lock (lockerSync)
                {
                    syncFromServerinProcess = true;
                    debugLog("Info", "SyncFromServer Start");
                    setStatus("SyncScanStatus", "1");
                    // Refills lastChangeSeq and specialFolderLastChangeSeq from the registry, so
                    // every comparison below is against what the last completed run saved.
                    loadChangeSeq();

                    Hashtable changeSeqTable = getAllChangeSeq();
                    // A null table ends the run before any folder is touched. The flag and the
                    // status are reset so the scan does not stay marked as running, and the saved
                    // change sequences are left as they were.
                    if (changeSeqTable == null)
                    {
                        syncFromServerinProcess = false;
                        setStatus("SyncScanStatus", "0");
                        return;
                    }

                    bool firstSyncFlag = false;
                    // A mainSyncFolder of "DO_NOT_APPLY" skips only the main folder. The special
                    // folders in the loop below are still processed.
                    if (mainSyncFolder != "DO_NOT_APPLY")
                    {
                        // The main folder ID is looked up once, under parent "-5", and kept in
                        // memory. On "NETWORK_ERROR" it stays empty, the check before the download
                        // then skips the main folder, and the next run tries the lookup again.
                        if (mainSyncFolderID == "")
                        {
                            string tmpMainSyncFolderID = getCurrentFolderID(mainSyncFolder, "-5", false);
                            if (tmpMainSyncFolderID != "NETWORK_ERROR")
                            {
                                mainSyncFolderID = tmpMainSyncFolderID;
                                setChangeSeq(mainSyncFolderID, mainSyncFolder);
                            }
                        }

                        // If the table has no entry for the ID, the result is null. That is not
                        // "NETWORK_ERROR", so with a non-empty ID the null is compared like any
                        // other value and normally causes a download.
                        string tempResultChangeSeq = (string)changeSeqTable[mainSyncFolderID];
                        if (tempResultChangeSeq != "NETWORK_ERROR" && mainSyncFolderID != "")
                        {
                            currentChangeSeq =  tempResultChangeSeq;
                            // A download happens when the server value differs from the saved one,
                            // or when the server value is empty. Example: saved "41" and server
                            // "42" gives a download and stores "42"; saved "42" and server "42"
                            // gives none. lastChangeSeq is updated before downloadFolder runs. If
                            // that call throws, the catch skips saveChangeSeq, so the registry
                            // keeps the old value and the next run reloads it and retries.
                            if (this.lastChangeSeq != this.currentChangeSeq || this.currentChangeSeq == "")
                            {
                                firstSyncFlag = true;
                                this.lastChangeSeq = this.currentChangeSeq;
                                debugLog("INFO", "change sequence modified, need sync! " + this.mainSyncFolder);
                                // Ensures downloadFolder always gets a local directory that
                                // exists.
                                if (!Directory.Exists(this.mainSyncFolderPath))
                                {
                                    Directory.CreateDirectory(this.mainSyncFolderPath);
                                }
                                downloadFolder(this.mainSyncFolderPath, this.mainSyncFolderID);
                            }
                        }
                    }
                    // Entry i is the same item across specialFolderDisplayList,
                    // specialFolderLocalPathList, specialFolderIDList and
                    // specialFolderLastChangeSeq, so these arrays must stay aligned.
                    for (int i = 0; i < specialFolderListCount; i++)
                    {
                        // For the two bookmark entries the local path is a file. Its containing
                        // directory is used as the key for the mirror record and as the download
                        // target. For all other entries the path itself is the directory.
                        if (specialFolderDisplayList[i] == "CHROME_BOOKMARK" || specialFolderDisplayList[i] == "FF3_BOOKMARK")
                        {
                            // The ID is read again from the mirror record on every run, so a
                            // FOLDER_ID cleared by deleteProcess leads to a fresh lookup below.
                            specialFolderIDList[i] = getMirrorValue("FOLDER_ID", Path.GetDirectoryName(specialFolderLocalPathList[i]));
                        }
                        else
                        {
                            specialFolderIDList[i] = getMirrorValue("FOLDER_ID", specialFolderLocalPathList[i]);
                        }

                        if (specialFolderIDList[i] == "")
                        {
                            // Same lookup under "-5" as for the main folder. A successful result
                            // is written to the mirror record so later runs skip the lookup. On a
                            // network error the ID stays empty and the folder is skipped this run.
                            string specialFolderID = getCurrentFolderID(specialFolderDisplayList[i], "-5", false);
                            if (specialFolderID != "NETWORK_ERROR")
                            {
                                if (specialFolderDisplayList[i] == "CHROME_BOOKMARK" ||
                                    specialFolderDisplayList[i] == "FF3_BOOKMARK")
                                {
                                    setMirrorValue("FOLDER_ID", Path.GetDirectoryName(specialFolderLocalPathList[i]), specialFolderID);
                                }
                                else
                                {
                                    setMirrorValue("FOLDER_ID", specialFolderLocalPathList[i], specialFolderID);
                                }
                                specialFolderIDList[i] = specialFolderID;
                                setChangeSeq(specialFolderIDList[i], specialFolderDisplayList[i]);
                            }
                        }
                        string tempResultSpecial = (string)changeSeqTable[specialFolderIDList[i]];
                        if (tempResultSpecial != "NETWORK_ERROR" && specialFolderIDList[i] != "")
                        {
                            string resultChangeSeq = tempResultSpecial;

                            // Same rule as for the main folder, using the saved value for entry i.
                            // loadChangeSeq turns a missing registry value into "", so the first
                            // run with a non-empty server value always downloads.
                            if (specialFolderLastChangeSeq[i] != resultChangeSeq || resultChangeSeq == "")
                            {
                                firstSyncFlag = true;
                                specialFolderLastChangeSeq[i] = resultChangeSeq;
                                debugLog("INFO", "change sequence modified, need sync! " + this.specialFolderDisplayList[i]);
                                if (specialFolderDisplayList[i] == "FF3_BOOKMARK" || specialFolderDisplayList[i] == "CHROME_BOOKMARK")
                                {
                                    downloadFolder(Path.GetDirectoryName(specialFolderLocalPathList[i]), specialFolderIDList[i]);
                                }
                                else
                                {
                                    if (!Directory.Exists(specialFolderLocalPathList[i]))
                                    {
                                        Directory.CreateDirectory(specialFolderLocalPathList[i]);
                                    }
                                    downloadFolder(specialFolderLocalPathList[i], specialFolderIDList[i]);
                                }
                            }
                        }
                    }
                    // Values are saved only after every folder has been handled. An exception
                    // anywhere before this line means nothing is saved.
                    saveChangeSeq();

                    changeSeqTable = null;
                    setStatus("SyncScanStatus", "0");
                    setLastProcessingTime("LastSyncFromServerTime");
                    setLastProcessingTime("LastSyncTime");
                    syncFromServerinProcess = false;
                    // dropSyncFromServer is only acted on after a completed run.
                    // resetMySyncFolderChangeSeq is then called and the flag is cleared.
                    if (dropSyncFromServer)
                    {
                        resetMySyncFolderChangeSeq();
                    }
                    dropSyncFromServer = false;
                    debugLog("Info", "SyncFromServer Complete");
                }
            }
            catch (Exception ex)
            {
                // Clears the in-process flag and the status so later calls are not blocked or left
                // marked as running. The lock has already been released by leaving the lock block.
                syncFromServerinProcess = false;
                setStatus("SyncScanStatus", "0");
                debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                return;
            }
        }
        /// <summary>
        /// 設定某名稱的最後執行時間為系統現在時間
        /// </summary>
        private void setLastProcessingTime(string name)
        {
            try
            {
                // Creates the Stat key if it does not exist. DateTime is not a native registry
                // type, so SetValue stores the value's string form. Any failure is only logged.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "Stat");
                userRoot.SetValue(name, DateTime.Now);
                userRoot.Close();
                userRoot = null;
            }
            catch(Exception ex)
            {
                debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
        }
        /// <summary>
        /// 將changeseq存回registory
        /// </summary>
        private void saveChangeSeq()
        {
            try
            {
                // The main folder is stored under the value name "MySyncFolder" and each special
                // folder under its display name. A null sequence is written as "" because SetValue
                // does not accept null.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "ChangeSeq");
                if (lastChangeSeq != null)
                {
                    userRoot.SetValue("MySyncFolder", lastChangeSeq);
                }
                else
                {
                    userRoot.SetValue("MySyncFolder", "");
                }
                // The display names are used as value names, so two entries with the same display
                // name share one value and the later write wins. loadChangeSeq reads the values
                // back by the same names.
                for (int i = 0; i < specialFolderListCount; i++)
                {
                    if (specialFolderLastChangeSeq[i] != null)
                    {
                        userRoot.SetValue(this.specialFolderDisplayList[i], specialFolderLastChangeSeq[i]);
                    }
                    else
                    {
                        userRoot.SetValue(this.specialFolderDisplayList[i], "");
                    }
                }
                userRoot.Close();
                userRoot = null;
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
        }
        /// <summary>
        /// 讀取changeseq
        /// </summary>
        public void loadChangeSeq()
        {
            try
            {
                // CreateSubKey also works on the first run, when the key does not exist. Missing
                // values come back as null: lastChangeSeq keeps that null, while special-folder
                // entries are turned into "". Example: on a first run lastChangeSeq is null and
                // the server returns "5", which differs, so syncFromServer downloads. If an
                // exception occurs, the fields keep whatever they held before.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "ChangeSeq");
                lastChangeSeq = (string)userRoot.GetValue("MySyncFolder");
                for (int i = 0; i < specialFolderListCount; i++)
                {
                    specialFolderLastChangeSeq[i] = (string)userRoot.GetValue(this.specialFolderDisplayList[i]);
                    if (specialFolderLastChangeSeq[i] == null)
                    {
                        specialFolderLastChangeSeq[i] = "";
                    }
                }
                userRoot.Close();
                userRoot = null;
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Writes zero to the five counters of one rule. The empty rule name "" holds the overall
        /// totals that getStat and deleteProcess also update.
        /// </summary>
        private void resetRuleStat(string rule)
        {
            updateRuleStatValue(rule, "TotalFiles", 0L);
            updateRuleStatValue(rule, "TotalFolders", 0L);
            updateRuleStatValue(rule, "TotalSize", 0L);
            updateRuleStatValue(rule, "ProcessedFiles", 0L);
            updateRuleStatValue(rule, "ProcessedSize", 0L);
        }
        /// <summary>
        /// Removes every subkey under Stat but not the values stored on Stat itself, so the times
        /// written by setLastProcessingTime survive. There is no try here, so errors go to the
        /// caller.
        /// </summary>
        private void deleteAllRuleStat()
        {
            RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "Stat");
            string[] subkeyList = userRoot.GetSubKeyNames();
            for (int i = 0; i < subkeyList.Length; i++)
            {
                userRoot.DeleteSubKeyTree(subkeyList[i]);
            }
            userRoot.Close();
            userRoot = null;
        }
        /// <summary>
        /// 取得現有的files數,folders數,transferfile數及transferfolder數
        /// </summary>
        public void getStat()
        {
            // Order matters: all rule counters are wiped, then the overall total is zeroed, then
            // each rule is zeroed just before its folder is scanned. The third argument to
            // scanAFolder is true for backup entries and false for sync entries. The fourth
            // argument is true here and false in scanBackupFolders.
            debugLog("INFO", "getStatistics start");
            deleteAllRuleStat();
            debugLog("INFO", "delete all rule stat ok!");
            resetRuleStat("");
            for (int i = 0; i < backupFolderListCount; i++)
            {
                resetRuleStat(this.backupFolderLocalPathList[i]);
                scanAFolder(backupFolderLocalPathList[i], backupFolderIDList[i], true, true);
            }
            debugLog("INFO", "getBackupStatistics ok");
            
            if (this.mainSyncFolder != "DO_NOT_APPLY")
            {
                resetRuleStat(mainSyncFolderPath);
                // Uses the IDs kept from the last syncFromServer. An ID still empty at that point
                // is passed on unchanged.
                scanAFolder(mainSyncFolderPath, mainSyncFolderID, false, true);
            }
            for (int i = 0; i < specialFolderListCount; i++)
            {
                resetRuleStat(this.specialFolderLocalPathList[i]);
                scanAFolder(this.specialFolderLocalPathList[i], this.specialFolderIDList[i], false, true);
            }
            // setGetStat is given "3" only after all three groups of folders have been scanned.
            setGetStat("3");
            debugLog("INFO", "getSyncStatistics ok");
        }
        /// <summary>
        /// syncFromBackup主程序, 讀取要備份的目錄進行FolderID的取得與對初次進行備份的目錄先進行scanAFolder
        /// 之後再根據Key進行相對應的上傳檔案或建立資料夾動作
        /// </summary>
        public void scanBackupFolders()
        {
            //讀取要備份的目錄
            lock (lockerBackup)
            {
                // lockerBackup is also held by deleteProcess and renameProcess for backup items.
                // BackupFirstRun becomes "1" for the pass unless an earlier pass already left it
                // at "2". It is set to "2" after the loop even if single items failed.
                setStatus("BackupScanStatus", "1");
                if (getBackupFirstRun() != "2")
                {
                    setBackupFirstRun("1");
                }

                for (int i = 0; i < this.backupFolderListCount; i++)
                {
                    try
                    {

                        debugLog("BACKUPINFO", "Scan a backup folder start:" + this.backupFolderLocalPathList[i]);
                        // An empty ID is resolved by walking the path from PCFolderID, one
                        // component at a time, each looked up under the one before. Example:
                        // "C:\Data\Docs" splits into "C:", "Data", "Docs"; after removing ":"
                        // these become "C", "Data", "Docs" and are resolved in that order. For an
                        // existing file, such as "C:\Data\a.txt", the last part is skipped, so the
                        // ID is that of "C:\Data".
                        if (backupFolderIDList[i] == "")
                        {
                            string currentFolderID = "";
                            string[] pathParts = backupFolderLocalPathList[i].Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                            currentFolderID = this.PCFolderID;
                            if (File.Exists(backupFolderLocalPathList[i]))
                            {
                                for (int j = 0; j < pathParts.Length - 1; j++)
                                {
                                    currentFolderID = getCurrentFolderID(pathParts[j].Replace(":", ""), currentFolderID, true);
                                }
                            }
                            else
                            {
                                for (int j = 0; j < pathParts.Length; j++)
                                {
                                    currentFolderID = getCurrentFolderID(pathParts[j].Replace(":", ""), currentFolderID, true);
                                }
                            }
                            // The result is kept in backupFolderIDList whatever it is, and later
                            // runs take the else branch with it. Only the scan just below is held
                            // back for "", "system.notfund" and "NETWORK_ERROR".
                            backupFolderIDList[i] = currentFolderID;
                            if (currentFolderID != "" && 
                                currentFolderID != "system.notfund" &&
                                currentFolderID != "NETWORK_ERROR")
                            {
                                scanAFolder(backupFolderLocalPathList[i], currentFolderID, true, false);
                            }
                        }
                        else
                        {
                            scanAFolder(backupFolderLocalPathList[i], backupFolderIDList[i], true, false);
                        }
                        // The bubble message is sent only when the backup setting
                        // ShowBackupPopUP_ItemFinish is "1".
                        if (getBackupSettingValue("ShowBackupPopUP_ItemFinish") == "1")
                        {
                            sendBubbleMessage("Backuped up item: " + backupFolderLocalPathList[i] + " completed!");
                        }

                        debugLog("BACKUPINFO", "Scan a backup folder complete:" + this.backupFolderLocalPathList[i]);
                    }
                    catch (Exception ex)
                    {
                        // The try wraps each entry on its own, so one failing folder is logged and
                        // the loop moves on to the next.
                        debugLog("BACKUPINFO", "Scan a backup folder error:" + ex.Message);
                    }
                }
                setBackupFirstRun("2");
                setStatus("BackupScanStatus", "0");
                setLastProcessingTime("LastBackupScanTime");
                setLastProcessingTime("LastBackupTime");
            }
        }
        /// <summary>
        /// 讀取某路徑項目在Mirror檔中的記錄值
        /// </summary>
        /// <param name="section">Mirror檔中的區段名稱</param>
        /// <param name="key">所要取得的檔案或資料夾路徑</param>
        /// <returns>記錄值, 找不到時為空字串</returns>
        private string getMirrorValue(string section, string key)
        {
            try
            {
                // The record for a path lives in a folder under mirrorFolderPath named after the
                // path's parent directory with ":" removed. Example: "C:\Data\a.txt" is looked up
                // in mirrorFolderPath\C\Data\.awo\{userID}_{PCFolderID}_info.eeesync under the
                // entry "a.txt". A root path gives a null directory name; calling Replace on it
                // throws, and the outer catch then returns "".
                string tmpSection = Path.GetDirectoryName(key).Replace(":", "");
                // A folder name longer than 215 characters is shortened. Its first 50 characters
                // are lowercased, run through CRC32 over their UTF-16 bytes, and replaced by the
                // decimal CRC followed by "_". Example: a 300-character name becomes the CRC
                // digits, "_" and the last 250 characters. renameMirror, deleteMirror,
                // resetMirrorPath and setMirrorValue use the same formula, and it must match
                // everywhere for records to be found.
                if (tmpSection.Length > 215)
                {
                    tmpSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpSection.Substring(0, 50).ToLower()))) + "_" + tmpSection.Substring(50);
                }
                // Without a usable PCFolderID, no record is read and "" is returned.
                if (PCFolderID == "" || PCFolderID == "NOT_EXIST")
                {
                    return "";
                }
                else
                {
                    try
                    {
                        //獲取PathKey
                        string result, pathkey;
                        string recordFilePath = mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo" + Path.DirectorySeparatorChar + userID + "_" + PCFolderID + "_info.eeesync";
                        if (!File.Exists(recordFilePath))
                        {
                            return "";
                        }
                        Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(recordFilePath);
                        pathkey = ini.IniReadValue("PATHKEY", "PATHKEY");
                        // A PATHKEY without a trailing separator, including an empty one, is fixed
                        // once. Escape sequences in it are reverted, a separator is appended and
                        // written back, and every entry in the four sections is blanked. The local
                        // pathkey still lacks the separator, so the prefix check below in this
                        // same call uses the unterminated form.
                        if (!pathkey.EndsWith(Convert.ToString(Path.DirectorySeparatorChar)))
                        {
                            pathkey = pathkey.Replace("*?", "=");
                            pathkey = pathkey.Replace("*<", "[");
                            pathkey = pathkey.Replace("*>", "]");
                            ini.IniWriteValue("PATHKEY", "PATHKEY", pathkey + Path.DirectorySeparatorChar);
                            List<string> allkeys;

                            allkeys = ini.IniGetKeys("FILE_MODIFIEDTIME");
                            for (int i = 0; i < allkeys.Count; i++)
                            {
                                ini.IniWriteValue("FILE_MODIFIEDTIME", allkeys[i], "");
                            }
                            allkeys = ini.IniGetKeys("PRESENTATION");
                            for (int i = 0; i < allkeys.Count; i++)
                            {
                                ini.IniWriteValue("PRESENTATION", allkeys[i], "");
                            }
                            allkeys = ini.IniGetKeys("FILE_ID");
                            for (int i = 0; i < allkeys.Count; i++)
                            {
                                ini.IniWriteValue("FILE_ID", allkeys[i], "");
                            }
                            allkeys = ini.IniGetKeys("FOLDER_ID");
                            for (int i = 0; i < allkeys.Count; i++)
                            {
                                ini.IniWriteValue("FOLDER_ID", allkeys[i], "");
                            }
                        }
                        // "=", "[" and "]" are part of INI syntax, so they are stored as "*?",
                        // "*<" and "*>". Example: "a[1].txt" becomes "a*<1*>.txt". setMirrorValue
                        // uses the same mapping.
                        string tmpKey = Path.GetFileName(key);
                        tmpKey = tmpKey.Replace("=", "*?");
                        tmpKey = tmpKey.Replace("[", "*<");
                        tmpKey = tmpKey.Replace("]", "*>");
                        string fullPath = Path.GetDirectoryName(key) + Path.DirectorySeparatorChar + tmpKey; 
                        result = ini.IniReadValue(section, tmpKey);
                        // If the escaped full path does not start with PATHKEY, the record is
                        // treated as belonging to another directory. PATHKEY is cleared and "" is
                        // returned. The next setMirrorValue into this file stamps its own
                        // directory. The comparison is case-sensitive.
                        if (!fullPath.StartsWith(pathkey))
                        {
                            ini.IniWriteValue("PATHKEY", "PATHKEY", "");
                            ini = null;
                            return "";
                        }
                        ini = null;
                        return result;
                    }
                    catch (Exception ex)
                    {
                        debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                        return "";
                    }
                }
            }
            catch
            {
                // Any failure outside the inner block is returned as "" without logging, the same
                // as a missing entry.
                return "";
            }
        }
        /// <summary>
        /// 將舊的路徑更改為新的路徑(含檔名),同時更改Mirror檔內容
        /// </summary>
        /// <param name="oldPath">舊的路徑</param>
        /// <param name="newPath">新的路徑</param>
        private void renameMirror(string oldPath, string newPath)
        {
            try
            {
                // The whole path, not its parent, is turned into a mirror folder name here. So the
                // folder moved is the one holding the records of oldPath's children.
                string tmpOldSection = oldPath.Replace(":", "");
                string tmpNewSection = newPath.Replace(":", "");
                if (tmpOldSection.Length > 215)
                {
                    tmpOldSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpOldSection.Substring(0, 50).ToLower()))) + "_" + tmpOldSection.Substring(50);
                }
                if (tmpNewSection.Length > 215)
                {
                    tmpNewSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpNewSection.Substring(0, 50).ToLower()))) + "_" + tmpNewSection.Substring(50);
                }
                // Directory.Move throws if the source is missing or the target exists. The empty
                // catch then also skips the presentation copy and the PATHKEY reset.
                Directory.Move(mirrorFolderPath + Path.DirectorySeparatorChar + tmpOldSection, mirrorFolderPath + Path.DirectorySeparatorChar + tmpNewSection);
                setPresentation(newPath, getPresentation(oldPath));
                // Only directories need their PATHKEYs rewritten, so that the prefix check in
                // getMirrorValue passes under the new location.
                if (Directory.Exists(newPath))
                {
                    resetMirrorPath(newPath);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 刪除某個目錄的Mirror
        /// </summary>
        /// <param name="oldPath">目錄路徑</param>
        private string deleteMirror(string oldPath)
        {
            try
            {
                // Returns "1" both when the mirror folder was deleted and when it did not exist,
                // and "0" only on an exception. deleteProcess clears entries only on "1".
                string tmpOldSection = oldPath.Replace(":", "");
                if (tmpOldSection.Length > 215)
                {
                    tmpOldSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpOldSection.Substring(0, 50).ToLower()))) + "_" + tmpOldSection.Substring(50);
                }
                if (Directory.Exists(mirrorFolderPath + Path.DirectorySeparatorChar + tmpOldSection))
                {
                    Directory.Delete(mirrorFolderPath + Path.DirectorySeparatorChar + tmpOldSection, true);
                    return "1";
                }
                else
                {
                    return "1";
                }
            }
            catch
            {
                return "0";
            }
        }
        /// <summary>
        /// 重設某個目錄及其子目錄Mirror檔的PATHKEY, 在Function: renameMirror中有用到
        /// </summary>
        private void resetMirrorPath(string path)
        {
            try
            {
                // The folder name for path is built with the same shortening rule as
                // getMirrorValue.
                string tmpSection = path.Replace(":", "");
                if (tmpSection.Length > 215)
                {
                    tmpSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpSection.Substring(0, 50).ToLower()))) + "_" + tmpSection.Substring(50);
                }
                string recordFilePath = mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo" + Path.DirectorySeparatorChar + userID + "_" + PCFolderID + "_info.eeesync";
                if (File.Exists(recordFilePath))
                {
                    Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(recordFilePath);
                    // A drive root such as "C:\" already ends with a backslash and is stored as
                    // is. Any other directory gets a separator added, matching the rule in
                    // setMirrorValue.
                    if (path.EndsWith(":\\"))
                    {
                        ini.IniWriteValue("PATHKEY", "PATHKEY", path);
                    }
                    else
                    {
                        ini.IniWriteValue("PATHKEY", "PATHKEY", path + Path.DirectorySeparatorChar);
                    }
                    ini = null;
                }
                // The recursion follows the real subdirectories of path, not the mirror tree.
                // Directories without a record file are passed over, and an exception stops that
                // branch silently.
                string[] subdirs = System.IO.Directory.GetDirectories(path, "*");
                for (int i = 0; i < subdirs.Length; i++)
                {
                    resetMirrorPath(subdirs[i]);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 設置某個路徑項目的metadata檔
        /// </summary>
        /// <param name="section">Mirror檔中的區段名稱</param>
        /// <param name="key">項目路徑</param>
        /// <param name="value">要寫入的值</param>
        private void setMirrorValue(string section, string key, string value)
        {
            try
            {
                // Record location and name shortening are the same as in getMirrorValue, so reads
                // and writes hit the same file.
                string tmpSection = Path.GetDirectoryName(key).Replace(":", "");
                if (tmpSection.Length > 215)
                {
                    tmpSection = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(Encoding.Unicode.GetBytes(tmpSection.Substring(0, 50).ToLower()))) + "_" + tmpSection.Substring(50);
                }
                if (PCFolderID == "" || PCFolderID == "NOT_EXIST")
                {
                    return;
                }
                else
                {
                    string pathkey;
                    string recordFilePath = mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo" + Path.DirectorySeparatorChar + userID + "_" + PCFolderID + "_info.eeesync";
                    // The first write for a directory creates its mirror folder and the .awo
                    // subfolder, both set Hidden and System, and then the record file.
                    if (!File.Exists(recordFilePath))
                    {
                        if (!Directory.Exists(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection))
                        {
                            Directory.CreateDirectory(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection);
                            DirectoryInfo dirInfo = new DirectoryInfo(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection);
                            dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.System;
                            dirInfo = null;
                        }
                        if (!Directory.Exists(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo"))
                        {
                            Directory.CreateDirectory(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo");
                            DirectoryInfo dirInfo = new DirectoryInfo(mirrorFolderPath + Path.DirectorySeparatorChar + tmpSection + Path.DirectorySeparatorChar + ".awo");
                            dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.System;
                            dirInfo = null;
                        }
                        // The new file starts with the bytes 0xFF and 0xFE before any INI content
                        // is written. If creating it fails, the value is not written and the
                        // method returns.
                        FileStream dataFile = null;
                        try
                        {
                            dataFile = File.Create(recordFilePath);
                            dataFile.WriteByte(0xff);
                            dataFile.WriteByte(0xfe);
                            dataFile.Close();
                        }
                        catch
                        {
                            try
                            {
                                dataFile.Close();
                            }
                            catch
                            {
                            }
                            debugLog("ERROR", "Create Error");
                            return;
                        }

                        
                        try
                        {
                            File.SetAttributes(recordFilePath, FileAttributes.Hidden | FileAttributes.System); //set attributes to hide
                        }
                        catch
                        {
                            debugLog("ERROR", "SetAttributes Error");
                            return;
                        }
                    }

                    Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(recordFilePath);
                    pathkey = ini.IniReadValue("PATHKEY", "PATHKEY");
                    // An empty PATHKEY is stamped with this key's parent directory. Example:
                    // "C:\Data\a.txt" gives "C:\Data\", while "C:\a.txt" keeps "C:\". This is how
                    // a record cleared by getMirrorValue's mismatch check gets a new owner; its
                    // other entries are left as they are.
                    if (pathkey == "")
                    {
                        ini = null;
                        ini = new Obsaza.Utility.IniFile(recordFilePath);
                        string originalDir = Path.GetDirectoryName(key);
                        if (originalDir.EndsWith(":\\"))
                        {
                            ini.IniWriteValue("PATHKEY", "PATHKEY", originalDir);
                        }
                        else
                        {
                            ini.IniWriteValue("PATHKEY", "PATHKEY", originalDir + Path.DirectorySeparatorChar);
                        }
                    }
                    string tmpKey = Path.GetFileName(key);
                    tmpKey = tmpKey.Replace("=", "*?");
                    tmpKey = tmpKey.Replace("[", "*<");
                    tmpKey = tmpKey.Replace("]", "*>");
                    // Writing "" is how callers clear an entry, and getMirrorValue then returns ""
                    // for it.
                    ini.IniWriteValue(section, tmpKey, value);
                    ini.Flush();
                    ini = null;
                }
            }
            catch (Exception)
            {
            }
        }
        private void setCRC32Value(string fileID, string key, string value)
        {
            // Each fileID has its own "<fileID>.unique" record in trunkFolderPath, with values
            // under the TRUNKVALUE section.
            string destName = trunkFolderPath + Path.DirectorySeparatorChar + fileID + ".unique";
            Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(destName);
            ini.IniWriteValue("TRUNKVALUE", key, value);
            ini = null;
        }
        private string getCRC32Value(string fileID, string key)
        {
            string value;
            string destName = trunkFolderPath + Path.DirectorySeparatorChar + fileID + ".unique";
            Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(destName);
            value = ini.IniReadValue("TRUNKVALUE", key);
            ini = null;
            return value;
        }
        private void ClearCRC32Value(string fileID, int key)
        {
            // Blanks consecutive numeric keys from key upward and stops at the first empty one.
            // Example: with values at 3, 4, 5 and 7 and key 3, entries 3 to 5 are cleared and 7
            // stays.
            int i = key;
            string destName = trunkFolderPath + Path.DirectorySeparatorChar + fileID + ".unique";

            Obsaza.Utility.IniFile ini = new Obsaza.Utility.IniFile(destName);
            while (ini.IniReadValue("TRUNKVALUE", i.ToString()) != "")
            {
                ini.IniWriteValue("TRUNKVALUE", i.ToString(), "");
                i++;
            }
            ini = null;
        }
        private void deleteCRC32File(string fileID)
        {
            try
            {
                string destName = trunkFolderPath + Path.DirectorySeparatorChar + fileID + ".unique";
                // File.Delete does not throw when the file is missing, so the log entry is written
                // only on other failures.
                File.Delete(destName);
            }
            catch
            {
                debugLog("ERROR", "DeleteCRC32 Error");
            }
        }
        private bool checkCRC32File(string fileID)
        {
            string destName = trunkFolderPath + Path.DirectorySeparatorChar + fileID + ".unique";
            return File.Exists(destName);
        }
        /// <summary>
        /// 將某個檔案或目錄的Mirror檔及雲端同時刪除
        /// </summary>
        /// <param name="path">檔案或目錄路徑</param>
        /// <param name="isBackup">是否為備份項目</param>
        public void deleteProcess(string path, bool isBackup)
        {
            debugLog("INFO", "deleteProcess start:" + path);
            if (getDisableSync() == "1")
            {
                debugLog("INFO", "disable sync = 1, drop this process");
                return;
            }
            string targetId;
            object locker;
            // Sync items take lockerSync and backup items take lockerBackup, so each call is
            // serialized with syncFromServer or with scanBackupFolders.
            if (!isBackup)
            {
                locker = lockerSync;
            }
            else
            {
                locker = lockerBackup;
            }
            lock (locker)
            {
                // Whether the path is a folder or a file is decided from the mirror record, not
                // the file system: a non-empty FOLDER_ID means folder.
                if (getMirrorValue("FOLDER_ID", path) != "")
                {
                    debugLog("INFO", "delete a folder");
                    targetId = getMirrorValue("FOLDER_ID", path);
                    if (targetId == "") return;
                    // The folder's own mirror subtree is removed first, then its entries in the
                    // parent record are cleared. If deleteMirror returns "0", nothing else
                    // happens.
                    if (deleteMirror(path) == "1")
                    {
                        setMirrorValue("FOLDER_ID", path, "");
                        setMirrorValue("PRESENTATION", path, "");
                        debugLog("INFO", "modify presentation ok");
                        // While syncFromServer is running, only the local mirror state is cleared.
                        // No remote delete is made and no history entry is added.
                        if (syncFromServerinProcess) return;
                        if (deleteFolderFile("FOLDER", targetId, isBackup) == "1")
                        {
                            debugLog("INFO", "delete ok");
                            addHistory("delete:" + path, "OK", isBackup);
                        }
                        else
                        {
                            debugLog("INFO", "delete fail");
                            addHistory("delete:" + path, "Fail", isBackup);
                        }
                    }
                }
                else
                {
                    debugLog("INFO", "delete a file");
                    // When FILE_STAT is "1", the file's counters are reduced in both the path's
                    // rule and the overall "" rule. This happens before the FILE_ID check, so it
                    // still applies when no FILE_ID is stored.
                    if (getMirrorValue("FILE_STAT", path) == "1")
                    {
                        addRuleStatValue(path, "TotalFiles", -1L);
                        addRuleStatValue("", "TotalFiles", -1L);
                        addRuleStatValue(path, "ProcessedFiles", -1L);
                        addRuleStatValue("", "ProcessedFiles", -1L);
                    
                    }
                
                    targetId = getMirrorValue("FILE_ID", path);
                    string tmp = getPresentation(path);
                    if (targetId == "") return;
                    // All eight per-file entries are blanked before the remote call, so later
                    // lookups no longer see the file.
                    setMirrorValue("FILE_ID", path, "");
                    setMirrorValue("PRESENTATION", path, "");
                    setMirrorValue("FILE_MODIFIEDTIME", path, "");
                    setMirrorValue("FILE_STAT", path, "");
                    setMirrorValue("FILE_STAT2", path, "");
                    setMirrorValue("FILE_DEVICE", path, "");
                    setMirrorValue("FILE_LASTPROCESSINGTIME", path, "");
                    setMirrorValue("FILE_HEADVERSION", path, "");

                    debugLog("INFO", "modify presentation ok");
                    if (syncFromServerinProcess) return;
                    if (deleteFolderFile("FILE", targetId, isBackup) == "1")
                    {
                        debugLog("INFO", "delete ok");
                        addHistory("delete:" + path, "OK", isBackup);
                    }
                    else
                    {
                        debugLog("INFO", "delete fail");
                        addHistory("delete:" + path, "Fail", isBackup);
                    }
                }
            }
        }
        /// <summary>
        /// 將某個檔案或目錄的Mirror檔及雲端同時重新命名或搬移
        /// </summary>
        /// <param name="newPath">新的路徑</param>
        /// <param name="oldPath">舊的路徑</param>
        /// <param name="isBackup">是否為備份項目</param>
        public void renameProcess(string newPath, string oldPath, bool isBackup)
        {
            debugLog("INFO", "renameProcess start:" + oldPath + "->" + newPath);
            if (getDisableSync() == "1")
            {
                debugLog("INFO", "disable sync = 1, drop this process");
                return;
            }
            string targetId;

            object locker;
            if (!isBackup)
            {
                locker = lockerSync;
            }
            else
            {
                locker = lockerBackup;
            }
            lock (locker)
            {
                if (getMirrorValue("FOLDER_ID", oldPath) != "")
                {
                    debugLog("INFO", "rename a folder");
                    targetId = getMirrorValue("FOLDER_ID", oldPath);

                    if (targetId == "") return;
                    // Only the last component of newPath is sent to renameFolderFile. A result of
                    // "0" is handled as success.
                    string result = renameFolderFile("FOLDER", Path.GetFileName(newPath), targetId, isBackup);
                    if (result == "0")
                    {
                        debugLog("INFO", "rename ok!");
                        // Order: move the child records first, then carry FOLDER_ID over to the
                        // new name in the parent record and clear the old name's entries.
                        renameMirror(oldPath, newPath);
                        setMirrorValue("FOLDER_ID", newPath, targetId);
                        setMirrorValue("FOLDER_ID", oldPath, "");
                        setMirrorValue("PRESENTATION", oldPath, "");
                        changePresentation(newPath, "1", isBackup);
                        debugLog("INFO", "modify presentation ok!");
                        addHistory("rename:" + oldPath + " -> " + newPath, "OK", isBackup);
                    }
                    else if (result == "218")
                    {
                        debugLog("INFO", "rename fail, parent folder id error");
                        //retry process
                        setMirrorValue("PRESENTATION", Path.GetDirectoryName(newPath), "0");
                        setMirrorValue("FOLDER_ID", Path.GetDirectoryName(newPath), "0");
                        debugLog("INFO", "modify presentation ok!");
                        addHistory("rename:" + oldPath + " -> " + newPath, "Fail", isBackup);
                    }
                    else
                    {
                        debugLog("INFO", "rename fail");
                        addHistory("rename:" + oldPath + " -> " + newPath, "Fail", isBackup);
                    }
                }
                else
                {
                    debugLog("INFO", "rename a file");
                    targetId = getMirrorValue("FILE_ID", oldPath);
                    if (targetId == "") return;
                    string result = renameFolderFile("FILE", Path.GetFileName(newPath), targetId, isBackup);

                    if (result == "0")
                    {
                        debugLog("INFO", "rename ok!");
                        // Only FILE_ID and FILE_MODIFIEDTIME move to the new name. The old
                        // modified time is read before it is cleared, so these lines must keep
                        // this order.
                        setMirrorValue("FILE_ID", newPath, targetId);
                        setMirrorValue("FILE_ID", oldPath, "");
                        setMirrorValue("FILE_MODIFIEDTIME", newPath, getMirrorValue("FILE_MODIFIEDTIME", oldPath));
                        setMirrorValue("FILE_MODIFIEDTIME", oldPath, "");
                        setMirrorValue("PRESENTATION", oldPath, "");
                        changePresentation(newPath, "1", isBackup);
                        debugLog("INFO", "modify presentation ok!");
                        addHistory("rename:" + oldPath + " -> " + newPath, "OK", isBackup);
                    }
                    else if (result == "218")
                    {
                        debugLog("INFO", "rename fail, parent folder id error");
                        //retry process
                        setMirrorValue("PRESENTATION", Path.GetDirectoryName(newPath), "0");
                        setMirrorValue("FOLDER_ID", Path.GetDirectoryName(newPath), "0");
                        debugLog("INFO", "modify presentation ok!");
                        addHistory("rename:" + oldPath + " -> " + newPath, "Fail", isBackup);
                    }
                    else
                    {
                        debugLog("INFO", "rename fail");
                        addHistory("rename:" + oldPath + " -> " + newPath, "Fail", isBackup);
                    }
                }
            }
        }
        private void debugLog(string type, string log)
        {
            StreamWriter logWriter = null;
            try
            {
                // webStorageApplicationDataPath is joined straight to "log.txt", so it must end
                // with a separator. Each line is the time (yyyy-MM-dd HH:mm:ss:fff), then the
                // type, then the message, separated by commas.
                logWriter = new StreamWriter(webStorageApplicationDataPath + "log.txt", true);
                logWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "," + type + "," + log);
                logWriter.Close();
                logWriter = null;
                // Once getFileSize reports more than 10000000, the file is deleted after the
                // write, so the next entry starts a new log.
                if (getFileSize(webStorageApplicationDataPath + "log.txt") > 10000000)
                {
                    File.Delete(webStorageApplicationDataPath + "log.txt");
                }
            }
            catch
            {
                // Every failure is swallowed, so logging never raises an error into its callers.
                try
                {
                    logWriter.Close();
                }
                catch
                {
                }
            }
        }
        public string getDisableSync()
        {
            string result = "";
            try
            {
                // Returns null when DisableSync is missing and "" when the registry read fails.
                // Callers compare the result with "1", so both of these mean sync is enabled.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "BackupSetting");
                result = (string)userRoot.GetValue("DisableSync");
                userRoot.Close();
                userRoot = null;
            }
            catch {
            
            }
            return result;
        }
        public void setDisableSync(string value)
        {
            try
            {
                // Failures are swallowed, so a lost write shows only as getDisableSync returning
                // the old value.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + "BackupSetting");
                userRoot.SetValue("DisableSync", value);
                userRoot.Close();
                userRoot = null;
            }
            catch { 
                
            }
        
        
        }
        public void sendBubbleMessage(string message)
        {
            try
            {
                // Written to the shared lorravelKeyPath key, not the per-user one. Each call
                // overwrites the previous Smsg value.
                RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                userRoot.SetValue("Smsg", message);
                userRoot.Close();
                userRoot = null;
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "trsendBubbleMessage error:" + ex.Message);
            }
        }
    }
}
