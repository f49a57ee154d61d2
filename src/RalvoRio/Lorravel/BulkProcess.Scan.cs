/*
 * Turns file-system trigger events and full folder scans into uploads for backup or sync, and
 * keeps per-chunk CRC32 fingerprints of backup files. triggerProcess reads the instance fields
 * triggerfullPath and triggerBackupStatus, so these must be set before it is called. It picks one
 * of five static lock objects by matching the path against the special folder lists. It drops the
 * event if automation is off, then either falls back to a full scan when the parent folder ID is
 * unknown or uploads the folder or file with retries. scanSyncFolders, under lockerSync, resolves
 * missing remote folder IDs and walks each sync root through scanAFolder, which either tallies
 * statistics or uploads files and hands subfolders to uploadFolder. The retry loops share the
 * lasterror, multi_retry and lastChangeSeq fields with the upload code.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Windows.Forms;
using System.Security.Policy;
using Obsaza.Utility;
using System.Threading;
using Microsoft.Win32;

namespace RalvoRio.Lorravel
{
	/// <summary>
	/// Declares no members in this file.
	/// </summary>
	public class ServicePortal
	{
		
	}
	
	public class ServiceGateway
	{
		
	}
    public class FileRelay
    {
    }
	
	public class InfoRelay
    {
    }
    partial class BulkProcess
    {
        /// <summary>
        /// The five static locks are shared by every BulkProcess instance. Each serializes one kind
        /// of work: sync, backup, big-packer, calendar or bookmark folders. An event for one kind
        /// therefore waits only for other work of the same kind. scanSyncFolders also takes
        /// lockerSync.
        /// </summary>
        private static object lockerSync = new object();
        private static object lockerBackup = new object();
        private static object lockerBigPacker = new object();
        private static object lockerCalendar = new object();
        private static object lockerBookmark = new object();

        private enum LOGCONFIG
        {
            normal = 0,
            backup = 1,
            sync = 2
        }

        /// <summary>
        /// Handles one change event for triggerfullPath. It keeps the matching status flag
        /// ("BackupEventStatus" or "SyncEventStatus") at "1" while the upload runs. It resets the
        /// flag to "0" and stamps the last-event and last-run times on normal completion, on an
        /// excluded path and on an unexpected exception.
        /// </summary>
        public void triggerProcess()
        {
            debugLog("INFO", "triggerProcess start, triggerFullPath = " + triggerfullPath);

            try
            {
                object _locker = null;
                if (triggerBackupStatus)
                {
                    debugLog("INFO", "backup trigger:" + triggerfullPath);
                    _locker = lockerBackup;
                }
                else
                {
                    // Sync is the default lock. The loop replaces it only when the path lies under
                    // a special folder. The first matching list entry wins, and the test is a
                    // plain string prefix match on the local path.
                    _locker = lockerSync;
                    for (int i = 0; i < specialFolderListCount; i++)
                    {
                        if (specialFolderDisplayList[i] == "BIGPACKER")
                        {
                            if (triggerfullPath.StartsWith(specialFolderLocalPathList[i]))
                            {
                                debugLog("INFO", "bigPacker trigger:" + triggerfullPath);
                                _locker = lockerBigPacker;
                                break;
                            }
                        }
                        else if (specialFolderDisplayList[i] == "CALENDAR")
                        {
                            if (triggerfullPath.StartsWith(specialFolderLocalPathList[i]))
                            {
                                debugLog("INFO", "calendar trigger:" + triggerfullPath);
                                _locker = lockerCalendar;
                                break;
                            }
                        }
                        else if (specialFolderDisplayList[i] == "IE_FAVORITES" || specialFolderDisplayList[i] == "CHROME_BOOKMARK" || specialFolderDisplayList[i] == "FF3_BOOKMARK")
                        {
                            if (triggerfullPath.StartsWith(specialFolderLocalPathList[i]))
                            {
                                debugLog("INFO", "bookmark trigger:" + triggerfullPath);
                                _locker = lockerBookmark;
                                break;
                            }
                        }

                    }
                }

                // This log line is reached only when no special folder matched, so it marks events
                // in the main sync folder.
                if (_locker == lockerSync)
                {
                    debugLog("INFO", "mySyncFolder trigger:" + triggerfullPath);
                }
                    // Both automation checks run before the lock is taken, so a dropped event
                    // never waits behind running work. The sync switch drops only plain sync
                    // events. Big-packer, calendar and bookmark events still go ahead when
                    // "DisableSyncAutomation" is "1".
                    if (triggerBackupStatus && getAutomation("DisableBackupAutomation") == "1")
                    {

                        debugLog("INFO", "backup trigger and backupautomation is false, drop.");
                        return;
                    }
                    if (!triggerBackupStatus && getAutomation("DisableSyncAutomation") == "1" && _locker == lockerSync)
                    {
                        debugLog("INFO", "mysyncfolder trigger and syncautomation is false, drop.");
                        return;
                    }
                // Lock objects are reentrant for the same thread, so a fallback to scanSyncFolders
                // while holding lockerSync does not block. With another lock held, the scan takes
                // lockerSync as well.
                lock (_locker)
                {
                    // Reset so the count read at the end covers only the uploads made for this
                    // event.
                    triggerMainSyncUploadFileCount = 0;
                    triggerParentFolderID = getFolderID(System.IO.Path.GetDirectoryName(triggerfullPath));
                    // An empty ID means the parent directory has no known remote folder. In that
                    // case the whole backup or sync set is rescanned instead of uploading just
                    // this path. The status flag and timestamps are then left untouched.
                    if (triggerParentFolderID == "")
                    {
                        debugLog("INFO", "triggerParentFolderID == null " + triggerfullPath);
                        debugLog("INFO", "force backup or sync scan");
                        if (triggerBackupStatus)
                        {
                            scanBackupFolders();
                        }
                        else
                        {
                            scanSyncFolders();
                        }
                    }
                    else
                    {
                        if (triggerBackupStatus)
                        {
                            setStatus("BackupEventStatus", "1");
                        }
                        else
                        {
                            setStatus("SyncEventStatus", "1");
                        }
                        // Excluded paths skip the upload but still fall through to the status
                        // reset and timestamp update below.
                        if (!isInExcludeList(triggerfullPath, triggerBackupStatus))
                        {
                            // A directory goes to uploadFolder as a whole. Any other path is
                            // treated as a file, even if it no longer exists.
                            if (System.IO.Directory.Exists(triggerfullPath))
                            {
                                uploadFolder(triggerfullPath, triggerParentFolderID, triggerBackupStatus, false, true);
                            }
                            else
                            {
                                bool upload_result = true;
                                // Up to 10 attempts while multi_retry is true. lasterror is
                                // checked before each attempt, so it reflects an earlier upload.
                                // "224" clears the error and stops. "NOT_EXIST" stops. "218" stops
                                // and, for backup, calls PCFolderNotExist when CheckPCFolder
                                // returns false. Setting i before these breaks has no effect on
                                // the outcome because the loop is left at once.
                                for (int i = 0; i < 10 && multi_retry == true; i++)
                                {
                                    if (lasterror == "224")
                                    {
                                        i = 10;
                                        lasterror = "";
                                        break;
                                    }
                                    if (lasterror == "NOT_EXIST")
                                    {
                                        i = 10;
                                        break;
                                    }
                                    if (lasterror == "218")
                                    {
                                        i = 9;
                                        if (triggerBackupStatus && !CheckPCFolder())
                                        {
                                            PCFolderNotExist();
                                            i = 10;
                                        }
                                        break;
                                    }
                                    // The size is read on every attempt, so the totals use the
                                    // size seen just before the first counted attempt.
                                    long thisFileSize = getFileSize(triggerfullPath);
                                    // The "FILE_STAT" mirror marker makes the total counters grow
                                    // only once per path, however many attempts or events touch
                                    // it. Each stat is added for the path's rule and again under
                                    // the empty key.
                                    if (getMirrorValue("FILE_STAT", triggerfullPath) == "")
                                    {
                                        addRuleStatValue(triggerfullPath, "TotalFiles", 1);
                                        addRuleStatValue(triggerfullPath, "TotalSize", thisFileSize);
                                        addRuleStatValue("", "TotalFiles", 1);
                                        addRuleStatValue("", "TotalSize", thisFileSize);

                                        setMirrorValue("FILE_STAT", triggerfullPath, "1");
                                    }

                                    upload_result = uploadFile(triggerfullPath, triggerParentFolderID, triggerBackupStatus, false, true, true);
                                    // Checked after every attempt. Any of these conditions stops
                                    // the event at once: backup globally disabled, real-time
                                    // backup off for a backup event, sync disabled for a sync
                                    // event, or the schedule stop time reached. The status flag is
                                    // cleared, but the last-event times are not stamped.
                                    if (getBackupEnable() == "0" || (getRealBackEnable() == false && triggerBackupStatus == true) || (getDisableSync() == "1" && triggerBackupStatus == false) || checkIfNeedDropBackupBecauseofScheduleStopTime() == true)
                                    {
                                        setStatus(triggerBackupStatus ? "BackupEventStatus" : "SyncEventStatus", "0");
                                        return; //強制停止
                                    }
                                    if (upload_result == true)
                                    {
                                        // The "FILE_STAT2" marker does the same job for the
                                        // processed counters, so a file uploaded by several events
                                        // is counted once.
                                        if (getMirrorValue("FILE_STAT2", triggerfullPath) == "")
                                        {
                                            addRuleStatValue(triggerfullPath, "ProcessedFiles", 1);
                                            addRuleStatValue(triggerfullPath, "ProcessedSize", thisFileSize);
                                            addRuleStatValue("", "ProcessedFiles", 1);
                                            addRuleStatValue("", "ProcessedSize", thisFileSize);

                                            setMirrorValue("FILE_STAT2", triggerfullPath, "1");
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        // After a failed upload, a read-only open tests whether
                                        // another process is holding the file.
                                        if (System.IO.File.Exists(triggerfullPath))
                                        {
                                            try
                                            {
                                                System.IO.FileStream fs = null;
                                                fs = System.IO.File.Open(triggerfullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                                fs.Close();
                                            }
                                            catch (Exception)
                                            {
                                                // A locked file costs a 3-second wait and moves i to
                                                // 7 unless it is already higher. Traced: i becomes
                                                // 7, the loop increments it to 8, so only attempts 8
                                                // and 9 remain, which is two more tries.
                                                System.Threading.Thread.Sleep(3000);

                                                if (i < 7)
                                                {
                                                    i = 7;
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // A file that vanished after a failed upload ends the
                                            // retries with upload_result still false, so it is
                                            // recorded as a failure below.
                                            break;
                                        }

                                        debugLog("INFO", "trigger upload file error! retry=" + Convert.ToString(i) + " " + triggerfullPath);
                                        Thread.Sleep(100);
                                    }

                                }
                                // After all retries fail, a sync event also clears lastChangeSeq,
                                // and the failure is written to the history for the matching mode.
                                if (upload_result == false)
                                {
                                    if (triggerBackupStatus == false)
                                    {
                                        lastChangeSeq = "";
                                    }
                                    addHistory("upload:" + triggerfullPath, "Fail", triggerBackupStatus);
                                }
                            }
                        }
                        if (triggerBackupStatus)
                        {
                            setStatus("BackupEventStatus", "0");
                            setLastProcessingTime("LastBackupEventTime");
                            setLastProcessingTime("LastBackupTime");
                        }
                        else
                        {
                            setStatus("SyncEventStatus", "0");
                            setLastProcessingTime("LastSyncEventTime");
                            setLastProcessingTime("LastSyncTime");
                        }
                        // Shows the sync upload count in a bubble message, replacing %value%. For
                        // example, 3 uploads give a message with "3". It is skipped when the count
                        // is zero or "HideMySyncFolderPopUP" is "1".
                        if (triggerMainSyncUploadFileCount > 0 && getBackupSettingValue("HideMySyncFolderPopUP") != "1")
                        {
                            sendBubbleMessage(MSG3.Replace("%value%", Convert.ToString(triggerMainSyncUploadFileCount)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the error, then repeats the normal end-of-event bookkeeping so the status
                // flag does not stay at "1" after a crash.
                debugLog("Error", "triggerProcess() unexpected error." + e.Message + "\n" + e.Source);
                if (triggerBackupStatus)
                {
                    setStatus("BackupEventStatus", "0");
                    setLastProcessingTime("LastBackupEventTime");
                    setLastProcessingTime("LastBackupTime");
                }
                else
                {
                    setStatus("SyncEventStatus", "0");
                    setLastProcessingTime("LastSyncEventTime");
                    setLastProcessingTime("LastSyncTime");
                }
            }
        }

        /// <summary>
        /// Compares a file's current 16 KB chunks with the CRC32 values stored for fileID. It
        /// returns "sequence|crc" entries for chunks that changed, numbered from 1. If an exception
        /// occurs, the error is logged and the entries found so far are returned.
        /// </summary>
        private List<String> findBackupCRC32Difference(string filePath, string fileID)
        {
            List<String> retList = new List<String>();
            System.IO.FileStream fs = null;
            try
            {
                debugLog("INFO", "findBackupCRC32Difference :" + filePath);


                System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
                long originalFileSize = fi.Length;
                fi = null;

                // Ceiling division by 16384. For example, a 40,000-byte file gives 2 full chunks
                // plus a remainder of 7,232 bytes, so 3 chunks.
                int numOfIteration = (int)(originalFileSize / (16 * 1024));
                if ((originalFileSize % (16 * 1024)) != 0)
                {
                    numOfIteration++;
                }
                // An empty file still gets one chunk, an empty buffer, so it has a stored value to
                // compare against.
                if (originalFileSize == 0)
                {
                    numOfIteration = 1;
                }
                debugLog("INFO", "trunk count:" + Convert.ToString(numOfIteration));
                
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                fs = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

                for (int trunkSequence = 1; trunkSequence <= numOfIteration; trunkSequence++)
                {
                    // The position is set explicitly for each chunk. ReadBytes returns fewer bytes
                    // for the last, partial chunk.
                    fs.Position = (long)(trunkSequence - 1) * 16 * 1024;

                    byte[] buffer = br.ReadBytes(16 * 1024);
                    String base64 = Convert.ToBase64String(buffer);

                    String newCRC32 = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(buffer));

                    // A changed last chunk also clears the stored value for the chunk after it,
                    // which may be left over from an earlier, longer version of the file.
                    if (getCRC32Value(fileID, Convert.ToString(trunkSequence)) != newCRC32)
                    {
                        debugLog("INFO", "trunk sequence:" + Convert.ToString(trunkSequence) + " has difference!, old = " + getCRC32Value(fileID, Convert.ToString(trunkSequence)) + ", new=" + newCRC32);
                        retList.Add(Convert.ToString(trunkSequence) + "|" + newCRC32);
                        if (trunkSequence == numOfIteration) ClearCRC32Value(fileID, trunkSequence + 1);
                    }
                    else
                    {
                        if (trunkSequence == numOfIteration)
                        {
                            // An unchanged last chunk is still reported when a stored value exists
                            // past it. This means the file is now shorter than the stored record.
                            // ClearCRC32Value is then called with this chunk's number.
                            if (getCRC32Value(fileID, Convert.ToString(trunkSequence+1)) != "")
                            {
                                debugLog("INFO", "Shorten trunk! trunk sequence:" + Convert.ToString(trunkSequence));
                                retList.Add(Convert.ToString(trunkSequence) + "|" + newCRC32);
                                
                                ClearCRC32Value(fileID, trunkSequence);
                            }


                        }

                    }

                }

                br.Close();
                fs.Close();
                fs.Dispose();
                fs = null;
                debugLog("INFO", "findBackupCRC32Difference ok!");
            }
            catch (Exception e)
            {
                debugLog("ERROR", "program error, message = " + e.Message + ", stack trace = " + e.StackTrace);
            }

            // Closes the stream if the try block ended before its own close. Errors while closing
            // are ignored.
            try
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
            }
            catch { }
            return retList;
        }

        /// <summary>
        /// Records the CRC32 of every 16 KB chunk of the file under fileID and the chunk number as
        /// a string. It uses the same chunk count rules as findBackupCRC32Difference, so the two
        /// stay aligned. Errors are logged, and values already written stay in place.
        /// </summary>
        private void generateBackupCRC32Value(string filePath, string fileID)
        {
            System.IO.FileStream fs = null;
            try
            {
                debugLog("INFO", "generateBackupCRC32Value :" + filePath);

                System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
                long originalFileSize = fi.Length;
                fi = null;
                
                int numOfIteration = (int)(originalFileSize / (16*1024));
                if ((originalFileSize % (16*1024)) != 0)
                {
                    numOfIteration++;
                }
                if (originalFileSize == 0)
                {
                    numOfIteration = 1;
                }
                debugLog("INFO", "trunk count:" + Convert.ToString(numOfIteration));

                fs = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
                
                for (int trunkSequence = 1; trunkSequence <= numOfIteration; trunkSequence++)
                {
                    fs.Position = (long)(trunkSequence-1) * 16*1024;

                    byte[] buffer = br.ReadBytes(16*1024);
                    String base64 = Convert.ToBase64String(buffer);

                    String newCRC32 = Convert.ToString(Obsaza.Utility.CRC32.CalcCRC32Byte(buffer));

                    setCRC32Value(fileID, Convert.ToString(trunkSequence), newCRC32);

                }

                br.Close();
                fs.Close();
                fs.Dispose();
                fs = null;
                debugLog("INFO", "generateBackupCRC32Value ok!");
            }
            catch (Exception e)
            {
                debugLog("ERROR", "program error, message = " + e.Message + ", stack trace = " + e.StackTrace);
            }

            try
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
            }
            catch { }
        }


        /// <summary>
        /// Handles one path for a scan. In stat mode (computeStat true) it only counts totals and
        /// processed files. Otherwise it uploads files into the remote folder currentID with the
        /// same retry rules as triggerProcess. A file path is handled on its own. For a directory,
        /// only its top level is listed here, and subfolders go to uploadFolder.
        /// </summary>
        public void scanAFolder(string uploadPath, string currentID, bool isBackup, bool computeStat)
        {
            // Uploads need a remote folder ID, so an empty ID ends the call unless only statistics
            // are wanted.
            if (currentID == "")
            {
                if (computeStat == false)
                {
                    return;
                }
            }
            try
            {
                if (System.IO.File.Exists(uploadPath))
                {
                    if (!isInExcludeList(uploadPath, isBackup))
                    {
                        if (computeStat)
                        {
                            // The 5 ms pause per file slows the statistics pass down.
                            Thread.Sleep(5);
                            System.IO.FileInfo fi = new System.IO.FileInfo(uploadPath);
                            long thisFileSize = fi.Length;
                            fi = null;

                            addRuleStatValue(uploadPath, "TotalFiles", 1);
                            addRuleStatValue(uploadPath, "TotalSize", thisFileSize);
                            addRuleStatValue("", "TotalFiles", 1);
                            addRuleStatValue("", "TotalSize", thisFileSize);
                            setMirrorValue("FILE_STAT", uploadPath, "1");

                            // A presentation value of "1" counts the file as already processed. An
                            // empty value resets the processed marker and sets presentation to
                            // "0". That write is skipped for backup when PCFolderID is "-10000".
                            if (getPresentation(uploadPath) == "1")
                            {
                                addRuleStatValue(uploadPath, "ProcessedFiles", 1);
                                addRuleStatValue(uploadPath, "ProcessedSize", thisFileSize);
                                addRuleStatValue("", "ProcessedFiles", 1);
                                addRuleStatValue("", "ProcessedSize", thisFileSize);

                                setMirrorValue("FILE_STAT2", uploadPath, "1");
                            }
                            else if (getPresentation(uploadPath) == "")
                            {
                                setMirrorValue("FILE_STAT2", uploadPath, "");
                                if (!(PCFolderID == "-10000" && isBackup == true))
                                {
                                    setPresentation(uploadPath, "0");
                                }
                            }
                        }
                        else
                        {
                            bool upload_result = true;
                            for (int i = 0; i < 10 && multi_retry == true; i++)
                            {
                                if (lasterror == "224")
                                {
                                    i = 10;
                                    lasterror = "";
                                    break;
                                }
                                if (lasterror == "NOT_EXIST")
                                {
                                    i = 10;
                                    break;
                                }
                                if (lasterror == "218")
                                {
                                    i = 9;
                                    if (isBackup && !CheckPCFolder())
                                    {
                                        PCFolderNotExist();
                                        i = 10;
                                    }
                                    break;
                                }
                                upload_result = uploadFile(uploadPath, currentID, isBackup, false, true, false);
                                // Unlike triggerProcess, this stop check has no schedule stop-time
                                // condition. It leaves the status flags to the caller.
                                if (getBackupEnable() == "0" || (getRealBackEnable() == false && isBackup == true) || (getDisableSync() == "1" && isBackup == false))
                                {
                                    return; //強制停止
                                }

                                if (upload_result == true)
                                {
                                    break;
                                }
                                debugLog("INFO", "Scan a folder upload file error! retry=" + Convert.ToString(i) + " " + uploadPath);
                                Thread.Sleep(100);
                            }
                            if (upload_result == false)
                            {
                                if (isBackup == false)
                                {
                                    lastChangeSeq = "";
                                }
                                addHistory("upload:" + uploadPath, "Fail", isBackup);
                            }
                        }
                    }
                    // A file path never continues to the directory handling below.
                    return;
                }

                // The first folder ID recorded for a path is kept. Later scans do not overwrite
                // it. A path that is neither a file nor a directory only gets this mapping.
                if (getMirrorValue("FOLDER_ID", uploadPath) == "")
                {
                    setMirrorValue("FOLDER_ID", uploadPath, currentID);
                }

                if (System.IO.Directory.Exists(uploadPath))
                {
                    // Files are handled before subfolders. A failed upload of one file is recorded
                    // and the loop moves on to the next file.
                    string[] list_file = System.IO.Directory.GetFiles(uploadPath, "*.*");
                    string[] list_folder = System.IO.Directory.GetDirectories(uploadPath, "*");
                    for (int idx = 0; idx < list_file.Length; idx++)
                    {
                        if (!isInExcludeList(list_file[idx], isBackup))
                        {
                            if (computeStat)
                            {

                                Thread.Sleep(5);
                                System.IO.FileInfo fi = new System.IO.FileInfo(list_file[idx]);
                                long thisFileSize = fi.Length;
                                fi = null;

                                addRuleStatValue(list_file[idx], "TotalFiles", 1);
                                addRuleStatValue(list_file[idx], "TotalSize", thisFileSize);
                                addRuleStatValue("", "TotalFiles", 1);
                                addRuleStatValue("", "TotalSize", thisFileSize);
                                setMirrorValue("FILE_STAT", list_file[idx], "1");
                                if (getPresentation(list_file[idx]) == "1")
                                {
                                    addRuleStatValue(list_file[idx], "ProcessedFiles", 1);
                                    addRuleStatValue(list_file[idx], "ProcessedSize", thisFileSize);
                                    addRuleStatValue("", "ProcessedFiles", 1);
                                    addRuleStatValue("", "ProcessedSize", thisFileSize);

                                    setMirrorValue("FILE_STAT2", list_file[idx], "1");
                                }
                                else if (getPresentation(list_file[idx]) == "")
                                {
                                    setPresentation(list_file[idx], "0");
                                    setMirrorValue("FILE_STAT2", list_file[idx], "");
                                }
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(1);
                                bool upload_result = true;
                                for (int i = 0; i < 10 && multi_retry == true; i++)
                                {
                                    if (lasterror == "224")
                                    {
                                        i = 10;
                                        lasterror = "";
                                        break;
                                    }
                                    if (lasterror == "NOT_EXIST")
                                    {
                                        i = 10;
                                        break;
                                    }
                                    if (lasterror == "218")
                                    {
                                        i = 9;
                                        if (isBackup && !CheckPCFolder())
                                        {
                                            PCFolderNotExist();
                                            i = 10;
                                        }
                                        break;
                                    }
                                    // The fifth argument is true only for the last file in the
                                    // listing. For example, with 4 files it is true when idx is 3.
                                    upload_result = uploadFile(list_file[idx], currentID, isBackup, computeStat, idx + 1 == list_file.Length, false);
                                    if (getBackupEnable() == "0" || (getRealBackEnable() == false && isBackup == true) || (getDisableSync() == "1" && isBackup == false))
                                    {
                                        return; //強制停止
                                    }

                                    if (upload_result == true)
                                    {
                                        break;
                                    }
                                    debugLog("INFO", "Scan a folder upload file error! retry=" + Convert.ToString(i) + " " + list_file[idx]);
                                    Thread.Sleep(100);
                                }
                                if (upload_result == false)
                                {
                                    if (isBackup == false)
                                    {
                                        lastChangeSeq = "";
                                    }
                                    addHistory("upload:" + list_file[idx], "Fail", isBackup);
                                }
                            }
                        }
                    }
                    // Subfolders are passed the parent's ID and computeStat unchanged, with the
                    // final flag set to false.
                    for (int idx = 0; idx < list_folder.Length; idx++)
                    {
                        if (!isInExcludeList(list_folder[idx], isBackup))
                        {
                            uploadFolder(list_folder[idx], currentID, isBackup, computeStat, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the scan of this path after logging. Files already handled
                // stay done.
                debugLog("ERROR", "Scan a folder error, message = " + e.Message + ", stack trace = " + e.StackTrace);
            }
        }

        /// <summary>
        /// Writes the GetStat value under the current user's registry key built from
        /// lorravelKeyPath, userID and "BackupSetting". CreateSubKey creates the key if it does not
        /// exist.
        /// </summary>
        private void setGetStat(String status)
        {
            Microsoft.Win32.RegistryKey subkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + System.IO.Path.DirectorySeparatorChar + userID + System.IO.Path.DirectorySeparatorChar + "BackupSetting");
            subkey.SetValue("GetStat", status);
            subkey.Close();
            subkey = null;
        }

        /// <summary>
        /// Runs a full sync pass under lockerSync, so it never overlaps a sync trigger on another
        /// thread. The main sync folder is scanned first, then each special folder, all in upload
        /// mode.
        /// </summary>
        public void scanSyncFolders()
        {

            lock (lockerSync)
            {
                // "DO_NOT_APPLY" skips the main sync folder but still scans the special folders.
                if (mainSyncFolder != "DO_NOT_APPLY")
                {
                    if (!System.IO.Directory.Exists(mainSyncFolderPath))
                    {
                        sendBubbleMessage(MSG6 + "\n" + mainSyncFolderPath);
                    }
                    else
                    {

                        debugLog("SYNCINFO", "Scan a folder start:" + mainSyncFolderPath);

                        // A missing ID is fetched with getCurrentFolderID. On "NETWORK_ERROR" the
                        // ID stays empty, so the scanAFolder call below returns at once without
                        // uploading.
                        if (mainSyncFolderID == "")
                        {
                            debugLog("SYNCINFO", "mainSyncFolderID = null");
                            String tmpMainSyncFolderID = getCurrentFolderID(mainSyncFolder, "-5", false);
                            debugLog("SYNCINFO", "get mainSyncFolderID = " + tmpMainSyncFolderID);
                            if (tmpMainSyncFolderID != "NETWORK_ERROR")
                            {
                                mainSyncFolderID = tmpMainSyncFolderID;
                                setChangeSeq(mainSyncFolderID, mainSyncFolder);
                            }
                        }
                        scanAFolder(mainSyncFolderPath, mainSyncFolderID, false, false);

                        debugLog("SYNCINFO", "Scan a folder complete:" + mainSyncFolderPath);
                    }
                }

                // Special folders follow the same ID lookup. Their local paths are not checked for
                // existence first, and scanAFolder skips a missing path after recording its folder
                // ID.
                for (int i = 0; i < specialFolderListCount; i++)
                {
                    debugLog("SYNCINFO", "Scan a special folder start:" + specialFolderLocalPathList[i]);
                    if (specialFolderIDList[i] == "")
                    {
                        String tmpspecialFolderID = getCurrentFolderID(specialFolderDisplayList[i], "-5", false);
                        if (tmpspecialFolderID != "NETWORK_ERROR")
                        {
                            specialFolderIDList[i] = tmpspecialFolderID;
                            setChangeSeq(specialFolderIDList[i], specialFolderDisplayList[i]);
                        }
                    }
                    scanAFolder(specialFolderLocalPathList[i], specialFolderIDList[i], false, false);
                    debugLog("SYNCINFO", "Scan a folder complete:" + specialFolderLocalPathList[i]);
                }
            }
        }
    }
}
