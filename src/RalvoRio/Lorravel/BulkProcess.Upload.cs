/*
 * Uploads one local file to the remote store during a bulk pass and keeps the local mirror records
 * for that file in line with the outcome. The method returns early when the file is gone, when its
 * last write time equals the time stored in the mirror, when the backup or sync switches are off,
 * or when a triggered file is still held open by another writer. It then asks the server for an
 * entry with the same name or stored id. Depending on the answer it rebuilds the mirror without
 * uploading, picks an entry to overwrite, renames the local file, or, for a backup file already
 * known to the server, sends only the 16384-byte blocks whose checksums changed. Otherwise it
 * copies the file to a temporary buffer and hands that copy to an upload helper, retrying until
 * the helper returns a response. The shared etagString, mirror values and locked-file marker carry
 * state between these requests and across calls.
 */
using System;
using System.Collections.Generic;
using System.Timers;

using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace RalvoRio.Lorravel {
    public partial class BulkProcess {
        // called by bulk process
        public bool uploadFile(string fileFullPath, string parentFolderID, bool isBackup, bool computeStat, bool lastFile, bool isTriggered)
        {
            // When computeStat is false, the parent folder id must parse as a 32-bit integer; the
            // parsed value is discarded and only the check matters. For example "123" passes,
            // while "abc" logs an error and returns false before the file is touched.
            if (!computeStat)
            {
                try
                {
                    Convert.ToInt32(parentFolderID);
                }
                catch
                {
                    debugLog("ERROR!", "parentFolderID error: " + parentFolderID);
                    return false;
                }
            }
            // Set from the temporary copy's last write time right after the copy is made. After
            // the upload it is compared with the source file's current last write time to detect
            // edits made while the upload was running.
            DateTime binaryCheckTime;
            String httpQueryString;
            // Running total of bytes read in the differential block loop; it feeds the progress
            // values and counts only the blocks actually sent, not the file size.
            long transferredBytes = 0;
            int diffIndex;
            string httpResult = "";
            string fileName;
            long fileSize;
            // Transaction id returned by the allocate request on the differential path; every
            // block post quotes it.
            string transid = "";
            // Number of blocks the file splits into. It is first derived from realTrunkSize and
            // recomputed with a fixed 16384-byte block on the differential path.
            int trunkcount;
            FileStream fs = null;
            BinaryReader br = null;
            byte[] arrayOfBytesUploadFile;
            string base64encodingString;
            String uploadedFileID = "";
            // Set inside the block retry loop when the path matches an exclusion rule or matches
            // no backup rule; once set, the method drops the upload and returns true.
            bool skipFlag = false;
            // A vanished file only clears the locked-file marker and returns false; no mirror
            // value is changed.
            if (!File.Exists(fileFullPath))
            {
                // normal case. client has moved this file when uploading. do nothing.
                setLockedFile("", isBackup);
                debugLog("INFO", "file does not exist, abort this upload");
                return false;
            }
            FileInfo fileInfo = new FileInfo(fileFullPath);
            fileSize = fileInfo.Length;
            // Stored modified time from the mirror, as a string of whole seconds. It is compared
            // verbatim with the value computed below.
            string localMirrorModifiedTimeStr = getMirrorValue("FILE_MODIFIEDTIME", fileFullPath);
            String localModifiedTimeStr = "";
            String localCreationTimeStr = "";
            String localLastAccessTimeStr = "";
            try
            {
                // Each of the three time strings is computed from the file's last write time
                // relative to unix_start_time, so all three hold the same value whenever the
                // conversion succeeds. Convert.ToUInt64 rounds the double seconds, and a span
                // before unix_start_time throws an overflow that the empty catch turns into an
                // empty string. For example, a write 1,000.4 seconds after the epoch gives "1000".
                TimeSpan ts = fileInfo.LastWriteTimeUtc - unix_start_time;
                localLastAccessTimeStr = Convert.ToString(Convert.ToUInt64(ts.TotalSeconds));
            }
            catch { };
            try
            {
                TimeSpan ts = fileInfo.LastWriteTimeUtc - unix_start_time;
                localCreationTimeStr = Convert.ToString(Convert.ToUInt64(ts.TotalSeconds));
            }
            catch { };
            // Only this conversion logs a failure; the other two fail silently and keep their
            // empty defaults.
            try
            {
                TimeSpan ts = fileInfo.LastWriteTimeUtc - unix_start_time;
                localModifiedTimeStr = Convert.ToString(Convert.ToUInt64(ts.TotalSeconds));
            }
            catch
            {
                debugLog("ERROR", "Invalid integer conversion.");
            };
            fileInfo = null;
            // A matching stored time means the file has not changed since it was last recorded.
            // The method returns true without touching the lock marker or the server. For example,
            // a mirror value of "1000" and a current value of "1000" end the call here.
            if (localModifiedTimeStr == localMirrorModifiedTimeStr)
            {
                //nothing needs to be updated
                fileInfo = null;
                return true;
            }
            // check if it is locked by checking if the file is DO_NOT_SYNC_THIS_FILE
            String fileID = getMirrorValue("FILE_ID", fileFullPath);
            const String localMirrorTempuploadStr = "FILE_NOTSYNC";
            // Holds the per-file flag read from the mirror; the value DO_NOT_SYNC_THIS_FILE is
            // handled further down.
            String tempUpload = getMirrorValue(localMirrorTempuploadStr, fileFullPath);

            // Each call builds a fresh GUID-based name under uploadTempPath. Concurrent or
            // repeated uploads of the same file therefore never share a buffer. The file itself is
            // created only by the File.Copy calls later.
            string uploadTempFile = uploadTempPath + System.IO.Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".buffer";

            fileName = System.IO.Path.GetFileName(fileFullPath); // without path
            // The switches are skipped when only statistics are computed. Otherwise the call
            // returns false without clearing the lock when backup is globally off ("0"), when a
            // backup run finds real backup disabled, or when a sync run finds sync disabled ("1").
            if (!computeStat)
            {
                if ((getBackupEnable() == "0") || ((getRealBackEnable() == false) && (isBackup == true)) || ((getDisableSync() == "1") && (isBackup == false)))
                {
                    return false;
                }
            }
            // case : DO_NOT_SYNC_THIS_FILE
            if ((tempUpload == "DO_NOT_SYNC_THIS_FILE") && (!computeStat))
            {
                debugLog("INFO", "DO_NOT_SYNC_THIS_FILE:" + fileFullPath);
                if (localMirrorModifiedTimeStr != localCreationTimeStr)
                {
                    setMirrorValue("FILE_NOTSYNC", fileFullPath, "");
                    setMirrorValue("PRESENTATION", fileFullPath, "0");
                }
                else
                {
                    fileInfo = null;
                    setLockedFile("", isBackup);
                    return true;
                }
            }

            try
            {
                // Opening with write access and closing at once works as a probe. If another
                // process still holds the file, the open throws and control goes to the catch
                // below.
                if (isTriggered == true)
                {
                    fs = System.IO.File.Open(fileFullPath, FileMode.Open, FileAccess.Write);
                    fs.Close();
                }
            }
            catch (Exception)
            {
                // A busy triggered file is left with presentation "0" and the call returns false,
                // so nothing is copied or sent while the file is being written.
                debugLog("INFO", "File is triggered and is opend, skip this change. :" + fileFullPath);
                changePresentation(fileFullPath, "0", isBackup);
                setLockedFile("", isBackup);

                return false;
            }

            // etagString is shared across calls and goes out as the scrip element of every
            // request. It is seeded with system.new when empty and replaced by the scrip value of
            // each successful response.
            if (etagString == "")
                etagString = "system.new";


            // realTrunkSize is counted in units of 1024 bytes, and a partial final block adds one.
            // For example, with realTrunkSize 64 a 150,000-byte file gives 150000 / 65536 = 2 with
            // a remainder, so 3 blocks. An empty file still counts as 1 block.
            trunkcount = (int)(fileSize / (realTrunkSize * 1024));
            if ((fileSize % (realTrunkSize * 1024)) != 0)
                trunkcount++;
            if (fileSize == 0)
                trunkcount = 1;

            // get fileName and get file ID
            fileInfo = null;
            string backupSeqStr;
            string serverFileID;
            string fileSizeString = "";
            // Server-side sync time. The default "0" lets the later unsigned comparison succeed
            // when the server entry has no attribute data, so any local time counts as newer.
            string creationtimeString = "0";
            // Head version written to the mirror. It stays "1" unless a getentryinfo response
            // supplies one.
            string fileHeadVersion = "1";
            // Entry id handed to the upload helper. system.new is kept for a fresh entry and
            // replaced by an existing id when the code decides to overwrite.
            string targetFileID = "system.new";
            // 6.6.9 process backupseq
            if (isBackup)
                backupSeqStr = "<computerseq>" + ComputerSeq + "</computerseq>";
            else
                backupSeqStr = "";
            if (getPresentation(fileFullPath) == "0") {
                // need to add this file to local mirror before migration, in other way PresetTable.ComputerSeq will always be null
                changePresentation(fileFullPath, "0", isBackup);
            }
            // Any exception not caught locally, including XML parsing of a malformed response and
            // numeric conversion of an empty time string, ends up in the catch at the bottom. That
            // catch logs, clears the lock and returns false.
            try
            {
                    XmlDocument xmlResult = new XmlDocument();
                    // Looks up the server entry with this name under the parent folder. The
                    // literal NETWORK_ERROR marks a failed lookup and an empty string means no
                    // such entry.
                    serverFileID = getCurrentFileID(parentFolderID, fileName);
                    if (serverFileID == "NETWORK_ERROR")
                    {
                        debugLog("ERROR", "network error. fetch fileid from server failed.");
                        setLockedFile("", isBackup);
                        return false;
                    }
                    else if ((fileID == "") && (serverFileID != ""))
                    {
                        // Asks for the details of the server entry found by name, sending the
                        // current scrip value and the user id.
                        httpQueryString = "<getentryinfo>" +
                                "<token>" + tokenString + "</token>" +
                                "<scrip>" + etagString + "</scrip>" +
                                "<entryid>" + serverFileID + "</entryid>" +
                                "<isfolder>0</isfolder>" +
                                "<userid>" + userID + "</userid>" +
                                "</getentryinfo>";
                        httpResult = postData(infoRelayURL + "/fsentry/getentryinfo/", httpQueryString, isBackup);
                        // The status is tested by substring before parsing. Any non-zero status
                        // skips the whole comparison and falls through to a fresh upload with
                        // targetFileID still system.new.
                        if (httpResult.IndexOf("<status>0</status>") != -1)
                        {
                            xmlResult.LoadXml(httpResult);
                            XmlNodeList xmlResultNodes = xmlResult.SelectNodes("getentryinfo");
                            etagString = xmlResultNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                            fileHeadVersion = xmlResultNodes.Item(0).SelectNodes("headversion").Item(0).InnerText;

                            // Size and sync time are read only when the attribute element has
                            // text. A missing filesize or x-timeforsynccheck node throws inside
                            // the try and resets both values to their defaults, so the identity
                            // test below cannot match.
                            if (xmlResultNodes.Item(0).SelectNodes("attribute").Item(0).InnerText != "")
                            {
                                try
                                {
                                    XmlNodeList xmlAttributeNode = xmlResultNodes.Item(0).SelectNodes("attribute");
                                    fileSizeString = xmlResultNodes.Item(0).SelectNodes("filesize").Item(0).InnerText;
                                    creationtimeString = xmlAttributeNode.Item(0).SelectNodes("x-timeforsynccheck").Item(0).InnerText;
                                }
                                catch (Exception)
                                {
                                    creationtimeString = "0";
                                    fileSizeString = "";
                                }
                            }
                            debugLog("INFO", "get file info from server ok!");
                            // The file counts as identical when the local time string equals the
                            // server's x-timeforsynccheck and the byte counts match as strings.
                            // For example, local "1000" with 2048 bytes against server "1000" and
                            // "2048" rebuilds the mirror and returns true with no upload.
                            if ((localLastAccessTimeStr == creationtimeString) && (Convert.ToString(fileSize) == fileSizeString))
                            {
                                // file info is identital. rebuild local mirror and exit. no need to upload
                                debugLog("INFO", "file info is identical to server info, rebuild local mirror info...");
                                fileInfo = new FileInfo(fileFullPath);
                                // The modified time is recomputed from a fresh FileInfo rather
                                // than reusing localModifiedTimeStr, so the mirror records the
                                // file's time as it is now.
                                setMirrorValue("FILE_MODIFIEDTIME", fileFullPath, Convert.ToString(Convert.ToUInt64((fileInfo.LastWriteTimeUtc - unix_start_time).TotalSeconds)));
                                setMirrorValue("FILE_ID", fileFullPath, serverFileID);
                                setMirrorValue("FILE_LASTPROCESSINGTIME", fileFullPath, Convert.ToString(DateTime.Now));
                                setMirrorValue("FILE_DEVICE", fileFullPath, Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName));
                                setMirrorValue("FILE_HEADVERSION", fileFullPath, fileHeadVersion);

                                // Presentation "1" marks the file as synchronised in the mirror
                                // once every record is written.
                                changePresentation(fileFullPath, "1", isBackup);
                                fileInfo = null;
                                debugLog("INFO", "rebuild local mirror info ok!");
                                setLockedFile("", isBackup);
                                return true;
                            }
                            else
                            {
                                // For a backup, the server copy with no local record is deleted.
                                // Execution then falls through to a fresh upload with targetFileID
                                // still system.new.
                                if (isBackup)
                                {
                                    // if this is a backup file
                                    // the error is due to user had removed the .LocalMirror.
                                    // the new file now mismatches with the one on the server.
                                    // we just need to delete the one on the server and then upload.
                                    debugLog("INFO", "this is a backup file, server has the file, but local has no record. delete the file on the server and then upload!");
                                    deleteFolderFile("FILE", serverFileID, isBackup);
                                }
                                else if (Convert.ToUInt64(localModifiedTimeStr) >= Convert.ToUInt64(creationtimeString))
                                {
                                    // go on overwriting process
                                    targetFileID = serverFileID;
                                }
                                else
                                {
                                    // server file is the latest. file conflict. rename this file.
                                    debugLog("INFO", "file info is NOT identical to server info, conflict 2!");
                                    // The older local copy is renamed to name[machine]_seconds.ext
                                    // and uploaded as a new entry. For example, report.docx on PC1
                                    // at 1000 becomes report[PC1]_1000.docx. File.Delete first
                                    // removes any file already holding that name, and a failed
                                    // move is only logged.
                                    string oldFilename = fileFullPath;
                                    fileFullPath = Path.GetDirectoryName(fileFullPath) + System.IO.Path.DirectorySeparatorChar +
                                        Path.GetFileNameWithoutExtension(fileFullPath) + "[" + Environment.MachineName + "]_" + localLastAccessTimeStr + Path.GetExtension(fileFullPath);
                                    fileName = Path.GetFileName(fileFullPath);
                                    try
                                    {
                                        File.Delete(fileFullPath);
                                        File.Move(oldFilename, fileFullPath);
                                    }
                                    catch (Exception fileex)
                                    {
                                        debugLog("ERROR", "file operation error, message = " + fileex.Message + ", stack trace = " + fileex.StackTrace);
                                    }
                                    debugLog("INFO", "change file name to :" + fileName);
                                }
                            }
                        }
                    }
                    else if ((fileID != "") && (serverFileID != ""))
                    {
                        httpQueryString = "<getentryinfo>" +
                                "<token>" + tokenString + "</token>" +
                                "<scrip>" + etagString + "</scrip>" +
                                "<entryid>" + fileID + "</entryid>" +
                                "<isfolder>0</isfolder>" +
                                "<userid>" + userID + "</userid>" +
                                "</getentryinfo>";
                        httpResult = postData(infoRelayURL + "/fsentry/getentryinfo/", httpQueryString, isBackup);
                        // A non-zero status for the stored id leads to a fresh lookup by name.
                        // When that finds an entry, it becomes the overwrite target; otherwise the
                        // upload creates a new entry.
                        if (httpResult.IndexOf("<status>0</status>") == -1)
                        {
                            // the server has no such file, the file is removed from the share folder 
                            serverFileID = getCurrentFileID(parentFolderID, Path.GetFileName(fileFullPath));
                            if (serverFileID != "")
                                targetFileID = serverFileID;
                        }
                        else
                        {
                            xmlResult.LoadXml(httpResult);
                            XmlNodeList xmlResultNodes = xmlResult.SelectNodes("getentryinfo");
                            etagString = xmlResultNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                            // In this branch the head version is read only when attribute data
                            // exists, and an empty attribute element forces the server time to
                            // "0".
                            if (xmlResultNodes.Item(0).SelectNodes("attribute").Item(0).InnerText != "")
                            {
                                try
                                {
                                    XmlNodeList xmlAttributeNode = xmlResultNodes.Item(0).SelectNodes("attribute");
                                    fileSizeString = xmlResultNodes.Item(0).SelectNodes("filesize").Item(0).InnerText;
                                    creationtimeString = xmlAttributeNode.Item(0).SelectNodes("x-timeforsynccheck").Item(0).InnerText;
                                    fileHeadVersion = xmlResultNodes.Item(0).SelectNodes("headversion").Item(0).InnerText;
                                }
                                catch (Exception)
                                {
                                    creationtimeString = "0";
                                    fileSizeString = "";
                                }
                            }
                            else
                            {
                                creationtimeString = "0";
                            }
                            debugLog("INFO", "get file info from server ok!");
                            // Same identity test as in the branch above, but the mirror keeps the
                            // stored id instead of the looked-up one.
                            if ((localLastAccessTimeStr == creationtimeString) && (Convert.ToString(fileSize) == fileSizeString))
                            {
                                // file info is identital. rebuild local mirror and exit. no need to upload
                                debugLog("INFO", "file info is identical to server info, rebuild local mirror info...");
                                fileInfo = new FileInfo(fileFullPath);
                                setMirrorValue("FILE_MODIFIEDTIME", fileFullPath, Convert.ToString(Convert.ToUInt64((fileInfo.LastWriteTimeUtc - unix_start_time).TotalSeconds)));
                                setMirrorValue("FILE_ID", fileFullPath, fileID);
                                setMirrorValue("FILE_LASTPROCESSINGTIME", fileFullPath, Convert.ToString(DateTime.Now));
                                setMirrorValue("FILE_DEVICE", fileFullPath, Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName));
                                setMirrorValue("FILE_HEADVERSION", fileFullPath, fileHeadVersion);

                                changePresentation(fileFullPath, "1", isBackup);
                                fileInfo = null;
                                debugLog("INFO", "rebuild local mirror info ok!");
                                setLockedFile("", isBackup);
                                return true;
                            }
                            else
                            {
                                // Local time at least equal to the server time means the local
                                // copy wins. For sync the stored id is overwritten; for backup
                                // only the changed blocks are sent. An older local time is handled
                                // further down.
                                if (Convert.ToUInt64(localModifiedTimeStr) >= Convert.ToUInt64(creationtimeString))
                                {
                                    if (!isBackup)
                                        targetFileID = fileID;
                                    else
                                    {
                                        // Differential backup sequence: allocate a transaction for
                                        // the existing id, copy the file to the buffer, compare
                                        // block checksums, post each changed block, then store the
                                        // new checksums and update the mirror.
                                        debugLog("INFO", "differential backup");
                                        xmlResult = new XmlDocument();
                                        // speical difference upload
                                        // 6.6.9 process backupSeq
                                        string fileAttribute = "";
                                        FileInfo diffFileInfo = new FileInfo(fileFullPath);
                                        // The FileAttributes flags are sent as their lower-case
                                        // enum text, for example "archive" or "readonly, archive".
                                        fileAttribute = diffFileInfo.Attributes.ToString().ToLower();
                                        // The allocate request reuses the existing file id and
                                        // sends the same seconds string for creation, access,
                                        // write and sync-check times. Its count element uses the
                                        // block count derived from realTrunkSize.
                                        httpQueryString = "<upload>" +
                                        "<token>" + tokenString + "</token>" +
                                        "<scrip>" + etagString + "</scrip>" +
                                        "<folder>" + parentFolderID + "</folder>" +
                                        "<userid>" + userID + "</userid>" +
                                        "<fileid>" + fileID + "</fileid>" +
                                        "<display>" + Obsaza.Utility.SimpleBase64.Encode(fileName) + "</display>" +
                                        "<count>" + trunkcount + "</count>" +
                                        backupSeqStr +
                                        "<size>" + fileSize + "</size>" +
                                        "<attribute>" +
                                        "<creationtime>" + localLastAccessTimeStr + "</creationtime>" +
                                        "<lastaccesstime>" + localLastAccessTimeStr + "</lastaccesstime>" +
                                        "<lastwritetime>" + localLastAccessTimeStr + "</lastwritetime>" +
                                        "<finfo>" + fileAttribute + "</finfo>" +
                                        "<x-timeforsynccheck>" + localLastAccessTimeStr + "</x-timeforsynccheck>" +
                                        "<x-machinename>" + Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName) + "</x-machinename>" +
                                        "<clienttype>" + GetSID(isBackup) + "</clienttype>" +
                                        "</attribute>" +
                                        "</upload>";
                                        diffFileInfo = null;
                                        httpResult = postData(fileRelayURL + "/file/allocate/", httpQueryString, isBackup);

                                        // 4.3.4 changed, error 224

                                        if (httpResult.IndexOf("<status>224</status>") != -1)
                                        {
                                            debugLog("Error", "Server return 224. Processing error handling...");
                                            xmlResult = null;
                                            setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "0");
                                            setMirrorValue("PRESENTATION", fileFullPath, "0");
                                            setLockedFile("", isBackup);
                                            setDisableSync("1");
                                            setRealBackEnable(false);
                                            try
                                            {
                                                RegistryKey key = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                                                key.SetValue("PC224", "1");
                                                sendBubbleMessage(MSG5);
                                            }
                                            catch
                                            {
                                                debugLog("Error", "Server return 224.");
                                                return false;
                                            }

                                            return false;
                                        }

                                        // Status 226 turns off sync and stores PC226 = "1" in the
                                        // registry before showing MSG4. Unlike 224, it leaves
                                        // presentation and real backup as they are.
                                        if (httpResult.IndexOf("<status>226</status>") != -1)
                                        {
                                            debugLog("Error", "Server return 226. Processing error handling...");
                                            xmlResult = null;
                                            setDisableSync("1");
                                            try
                                            {
                                                RegistryKey key = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                                                key.SetValue("PC226", "1");
                                                sendBubbleMessage(MSG4);
                                            }
                                            catch
                                            {
                                                debugLog("Error", "Server return 226.");
                                                return false;
                                            }

                                            return false;
                                        }

                                        // 3.9.2 changed, forcefully update the parent folder id
                                        if (httpResult.IndexOf("<status>218</status>") != -1)
                                        {
                                            xmlResult = null;
                                            debugLog("Error", "Server return 218.");
                                            setMirrorValue("FOLDER_ID", Path.GetDirectoryName(fileFullPath), "");
                                            debugLog("Error", "clear mirror parent folder id.");
                                            setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "");
                                            setMirrorValue("PRESENTATION", fileFullPath, "");
                                            setLockedFile("", isBackup);
                                            return false;
                                        }

                                        // Any other non-zero status discards the stored block
                                        // checksums for this id via deleteCRC32File, clears
                                        // uploadingFlag and the lock, and returns false.
                                        if (httpResult.IndexOf("<status>0</status>") == -1)
                                        {
                                            debugLog("Error", "Server general error:" + httpResult);
                                            xmlResult = null;
                                            deleteCRC32File(fileID);
                                            uploadingFlag = false;
                                            // initial check error
                                            setLockedFile("", isBackup);
                                            return false;
                                        }

                                        // The allocate response supplies the next scrip value and
                                        // the transaction id that every block post must carry.
                                        xmlResult.LoadXml(httpResult);

                                        xmlResultNodes = xmlResult.SelectNodes("upload");

                                        etagString = xmlResultNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                        transid = xmlResultNodes.Item(0).SelectNodes("transid").Item(0).InnerText;

                                        // The block count is recomputed with the fixed 16384-byte
                                        // size used by the checksum comparison and the seek
                                        // arithmetic below. For example, 40,000 bytes gives 2 full
                                        // blocks plus 1 partial block, so 3.
                                        trunkcount = (int)(fileSize / 16384);
                                        if ((fileSize % 16384) != 0)
                                            trunkcount++;
                                        if (fileSize == 0)
                                            trunkcount = 1;
                                        try
                                        {
                                            // Blocks are read from a copy, not the live file, so
                                            // they come from one snapshot. Normal attributes let a
                                            // read-only source's copy be opened and deleted later.
                                            // A failed copy removes any partial buffer.
                                            System.IO.File.Copy(fileFullPath, uploadTempFile);
                                            binaryCheckTime = System.IO.File.GetLastWriteTimeUtc(uploadTempFile);
                                            System.IO.File.SetAttributes(uploadTempFile, FileAttributes.Normal);
                                        }
                                        catch (Exception ex)
                                        {
                                            debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                                            xmlResult = null;
                                            setLockedFile("", isBackup);
                                            if (File.Exists(uploadTempFile))
                                                File.Delete(uploadTempFile);

                                            return false;
                                        }
                                        // 6.6.9 processing diff file upload
                                        List<string> crc32DiffList = findBackupCRC32Difference(uploadTempFile, fileID);
                                        if (crc32DiffList.Count > 0) {
                                            setMirrorValue("PRESENTATION", fileFullPath, "0");
                                        }
                                        // no trunk changed (only the time): the first trunk is sent as the final one to end the upload
                                        if (crc32DiffList.Count == 0)
                                            crc32DiffList.Add("1|" + getCRC32Value(fileID, "1"));

                                        #region file upload
                                        // open the file

                                        try
                                        {
                                            // If the open fails, br and fs may still be null.
                                            // Their Close calls then throw, and the empty catches
                                            // absorb that before the buffer is removed.
                                            fs = System.IO.File.Open(uploadTempFile, FileMode.Open);
                                            br = new BinaryReader(fs);
                                        }
                                        catch
                                        {
                                            debugLog("ERROR", "uploadFile: file open error");
                                            setLockedFile("", isBackup);
                                            try
                                            {
                                                br.Close();
                                            }
                                            catch { }
                                            try
                                            {
                                                fs.Close();
                                            }
                                            catch { }
                                            if (File.Exists(uploadTempFile))
                                                File.Delete(uploadTempFile);

                                            return false;
                                        }
                                        try
                                        {
                                            diffIndex = 0;
                                            // 6.6.9 upload only the changed trunks
                                            for (diffIndex = 0; diffIndex < crc32DiffList.Count; diffIndex++)
                                            {
                                                #region check some conditions
                                                // The switches are checked again before every block,
                                                // together with the schedule stop time. A backup can
                                                // therefore stop between blocks, with the buffer
                                                // deleted and false returned.
                                                if (!computeStat)
                                                {
                                                    if ((getBackupEnable() == "0") || ((getRealBackEnable() == false) && (isBackup == true)) || ((getDisableSync() == "1") && (isBackup == false)) || checkIfNeedDropBackupBecauseofScheduleStopTime())
                                                    {
                                                        setLockedFile("", isBackup);
                                                        br.Close();
                                                        fs.Close();
                                                        if (File.Exists(uploadTempFile))
                                                            File.Delete(uploadTempFile);

                                                        return false;
                                                    }
                                                }
                                                #endregion


                                                // The position is cast to long before multiplying,
                                                // so files larger than 2 GB do not overflow. For
                                                // example, entry "3|<crc>" seeks to (3 - 1) * 16384
                                                // = 32768 and reads up to 16384 bytes. The last
                                                // block of a file may be shorter.
                                                int trunkSequence = Convert.ToInt32(crc32DiffList[diffIndex].Split('|')[0]);
                                                string checksum = crc32DiffList[diffIndex].Split('|')[1];
                                                fs.Position = (long)(trunkSequence - 1) * 16384;
                                                arrayOfBytesUploadFile = br.ReadBytes(16384);
                                                transferredBytes += arrayOfBytesUploadFile.Length;

                                                // Progress is published under the upload group for
                                                // every file, under the backup group for backups,
                                                // and under the sync-folder group only for sync
                                                // files inside mainSyncFolderPath.
                                                updateOnProcessingFileValue("OnProcessingUploadFile", "FilePath", fileFullPath);
                                                updateOnProcessingFileValue("OnProcessingUploadFile", "ProcessedSize", transferredBytes.ToString());
                                                updateOnProcessingFileValue("OnProcessingUploadFile", "FileSize", getFileSize(fileFullPath).ToString());
                                                if (isBackup)
                                                {
                                                    updateOnProcessingFileValue("OnProcessingUploadFile", "isBackup", "1");
                                                }
                                                else
                                                {
                                                    updateOnProcessingFileValue("OnProcessingUploadFile", "isBackup", "0");
                                                }
                                                updateOnProcessingFileValue("OnProcessingUploadFile", "addTotal", "0");
                                                if (isBackup)
                                                {
                                                    updateOnProcessingFileValue("OnProcessingBackupFile", "FilePath", fileFullPath);
                                                    updateOnProcessingFileValue("OnProcessingBackupFile", "ProcessedSize", transferredBytes.ToString());
                                                    updateOnProcessingFileValue("OnProcessingBackupFile", "FileSize", getFileSize(fileFullPath).ToString());
                                                }
                                                else
                                                {
                                                    if (fileFullPath.StartsWith(mainSyncFolderPath))
                                                    {
                                                        updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Direction", "UPLOAD");
                                                        updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FilePath", fileFullPath);
                                                        updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "ProcessedSize", transferredBytes.ToString());
                                                        updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FileSize", getFileSize(fileFullPath).ToString());
                                                    }
                                                }

                                                // Block bytes travel as Base64 text inside the data
                                                // element of the XML body.
                                                base64encodingString = Convert.ToBase64String(arrayOfBytesUploadFile);

                                                // Only the last entry of the list carries final=1,
                                                // so the transaction closes after the last changed
                                                // block in list order, not after the highest
                                                // sequence in the file.
                                                if (diffIndex == crc32DiffList.Count - 1)
                                                {
                                                    httpQueryString = "<trunk>" +
                                                    "<token>" + tokenString + "</token>" +
                                                    "<scrip>" + etagString + "</scrip>" +
                                                    "<userid>" + userID + "</userid>" +
                                                    "<transid>" + transid + "</transid>" +
                                                    "<sequence>" + trunkSequence + "</sequence>" +
                                                    "<crc>" + checksum + "</crc>" +
                                                    backupSeqStr +
                                                    "<data>" + base64encodingString + "</data>" +
                                                    "<final>1</final>" +
                                                    "</trunk>";
                                                }
                                                else
                                                {
                                                    httpQueryString = "<trunk>" +
                                                    "<token>" + tokenString + "</token>" +
                                                    "<scrip>" + etagString + "</scrip>" +
                                                    "<userid>" + userID + "</userid>" +
                                                    "<transid>" + transid + "</transid>" +
                                                    "<sequence>" + trunkSequence + "</sequence>" +
                                                    "<crc>" + checksum + "</crc>" +
                                                    backupSeqStr +
                                                    "<data>" + base64encodingString + "</data>" +
                                                    "<final>0</final>" +
                                                    "</trunk>";
                                                }
                                                // The post repeats until a response other than
                                                // exactly <status>999</status> arrives. Both a 999
                                                // answer and a thrown exception wait one second
                                                // before the next try, with no upper limit on
                                                // attempts.
                                                bool trunkDone = false;
                                                while (trunkDone != true)
                                                {
                                                    try
                                                    {
                                                        httpResult = postData(fileRelayURL + "/file/trunk/", httpQueryString, isBackup);
                                                        if (httpResult == "<status>999</status>")
                                                        {
                                                            System.Threading.Thread.Sleep(1000);
                                                        }
                                                        else
                                                        {
                                                            trunkDone = true;
                                                        }
                                                        // After each post, the value names under
                                                        // BackupExcluRule for this user act as path prefixes
                                                        // and are compared case-insensitively. For example,
                                                        // a rule "C:\Temp" matches "c:\temp\a.txt" and ends
                                                        // the loop with the file skipped.
                                                        RegistryKey rkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID + Path.DirectorySeparatorChar + "BackupExcluRule");
                                                        String[] ExcluKeys = rkey.GetValueNames();
                                                        rkey.Close();
                                                        for (int i = 0; i < ExcluKeys.Length; i++)
                                                        {
                                                            if (fileFullPath.ToLower().StartsWith(ExcluKeys[i].ToLower()))
                                                            {
                                                                trunkDone = true;
                                                                skipFlag = true;
                                                                break;
                                                            }
                                                        }
                                                        // A path not excluded must still match a prefix
                                                        // under BackupRule. CreateSubKey creates an empty
                                                        // key when none exists, and with no value names
                                                        // every file takes the skip path.
                                                        if (!skipFlag)
                                                        {
                                                            // single backup
                                                            bool cleanRule = false;
                                                            rkey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID + Path.DirectorySeparatorChar + "BackupRule");
                                                            ExcluKeys = rkey.GetValueNames();
                                                            rkey.Close();
                                                            for (int i = 0; i < ExcluKeys.Length; i++)
                                                            {
                                                                if (fileFullPath.ToLower().StartsWith(ExcluKeys[i].ToLower()))
                                                                {
                                                                    cleanRule = true;
                                                                    break;
                                                                }
                                                            }
                                                            if (!cleanRule)
                                                            {
                                                                trunkDone = true;
                                                                skipFlag = true;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        // do nothing and retry
                                                        System.Threading.Thread.Sleep(1000);
                                                    }
                                                }
                                                // A skipped file loses its presentation value, its
                                                // buffer is closed and deleted, and the method
                                                // returns true. Mirror records and stored checksums
                                                // are left unchanged.
                                                if (skipFlag)
                                                {
                                                    // go to File/Folder Filtering
                                                    debugLog("INFO", "File/Folder Excluded: " + fileFullPath);
                                                    setPresentation(fileFullPath, "");
                                                    setLockedFile("", isBackup);
                                                    br.Close();
                                                    fs.Close();
                                                    File.Delete(uploadTempFile);
                                                    return true;
                                                }
                                                // The response is parsed before its status is
                                                // checked, so a reply that is not XML throws into
                                                // the catch below instead of returning here.
                                                xmlResult.LoadXml(httpResult);
                                                if (httpResult.IndexOf("<status>0</status>") == -1)
                                                {
                                                    setLockedFile("", isBackup);
                                                    br.Close();
                                                    fs.Close();
                                                    File.Delete(uploadTempFile);
                                                    return false;
                                                }
                                                // Each accepted block refreshes the scrip value and
                                                // the file id; the id from the final response
                                                // becomes the mirror's FILE_ID.
                                                xmlResultNodes = xmlResult.SelectNodes("trunk");
                                                etagString = xmlResultNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                                uploadedFileID = xmlResultNodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            debugLog("ERROR", "uploadFile: error:" + ex.Message);
                                            setLockedFile("", isBackup);
                                            try
                                            {
                                                br.Close();
                                                fs.Close();
                                            }
                                            catch { };
                                            if (File.Exists(uploadTempFile))
                                                File.Delete(uploadTempFile);

                                            return false;

                                        }
                                        try
                                        {
                                            br.Close();
                                            fs.Close();
                                        }
                                        catch { }
                                        // 6.6.9 upload to cloud
                                        for (diffIndex = 0; diffIndex < crc32DiffList.Count; diffIndex++)
                                        {


                                            string trunkSequence = crc32DiffList[diffIndex].Split('|')[0];
                                            string checksum = crc32DiffList[diffIndex].Split('|')[1];
                                            setCRC32Value(fileID, trunkSequence, checksum);
                                        }
                                        // end of upload to cloud
                                        #endregion

                                        #region mirror and local host side stuff
                                        // if still here, upload the file!
                                        try
                                        {
                                            // Deleting the buffer happens before the mirror
                                            // update. A delete failure returns false even though
                                            // the server already holds the new blocks.
                                            File.Delete(uploadTempFile);
                                        }
                                        catch (Exception ex)
                                        {
                                            debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                                            xmlResult = null;
                                            setLockedFile("", isBackup);
                                            return false;
                                        }
                                        fileInfo = new FileInfo(fileFullPath);
                                        // Mirror records take the new file id and current time,
                                        // and the parent directory's folder id is set to the
                                        // folder used for this upload.
                                        setMirrorValue("FILE_MODIFIEDTIME", fileFullPath, Convert.ToString(Convert.ToUInt64((fileInfo.LastWriteTimeUtc - unix_start_time).TotalSeconds)));
                                        setMirrorValue("FILE_ID", fileFullPath, uploadedFileID);
                                        setMirrorValue("FILE_LASTPROCESSINGTIME", fileFullPath, Convert.ToString(DateTime.Now));
                                        setMirrorValue("FILE_DEVICE", fileFullPath, Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName));
                                        setMirrorValue("FOLDER_ID", Path.GetDirectoryName(fileFullPath), parentFolderID);
                                        setMirrorValue("FILE_HEADVERSION", fileFullPath, fileHeadVersion);
                                        // On this path presentation becomes "1" only for the last
                                        // file of the batch; otherwise the earlier "0" stays in
                                        // place when blocks differed.
                                        if (lastFile == true)
                                            changePresentation(fileFullPath, "1", isBackup);
                                        fileInfo = null;
                                        xmlResult = null;
                                        fs = null;
                                        // end of sync process
                                        setLockedFile("", isBackup);
                                        //4.3.9 added                                        
                                        try
                                        {
                                            // A different last write time on the source means the
                                            // file changed after the copy was taken. Presentation
                                            // goes back to "0" and the call returns true without a
                                            // history entry.
                                            DateTime binaryCheckTimeAfterUpload = System.IO.File.GetLastWriteTimeUtc(fileFullPath);
                                            if (binaryCheckTimeAfterUpload.Ticks != binaryCheckTime.Ticks)
                                            {
                                                setPresentation(fileFullPath, "0");
                                                debugLog("INFO", "Last modify times do not match. " + binaryCheckTimeAfterUpload.ToString() + " " + binaryCheckTime.ToString());
                                                return true;
                                            }
                                        }
                                        catch
                                        {
                                            // When the times cannot be read, the parent
                                            // directory's presentation is reset to "0" instead of
                                            // the file's.
                                            debugLog("ERROR", "Unable to compare last modified time for " + uploadTempPath + " and " + fileFullPath + ".");
                                            setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "0");
                                            return true;
                                        }

                                        #endregion
                                        addHistory("upload:" + fileFullPath, "OK", isBackup);
                                        return true;
                                    }
                                }
                                else if (isBackup)
                                {
                                    debugLog("INFO", "file info is NOT identical to server info, upload this file to server...");
                                }
                                else
                                {
                                    debugLog("INFO", "file info is NOT identical to server info, conflict 1!");
                                    debugLog("INFO", "localtime = " + localModifiedTimeStr);
                                    debugLog("INFO", "servertime = " + creationtimeString);
                                    string oldFilename = fileFullPath;
                                    fileFullPath = Path.GetDirectoryName(fileFullPath) + System.IO.Path.DirectorySeparatorChar +
                                        Path.GetFileNameWithoutExtension(fileFullPath) + "[" + Environment.MachineName + "]_" + localLastAccessTimeStr + Path.GetExtension(fileFullPath);
                                    fileName = Path.GetFileName(fileFullPath);
                                    try
                                    {
                                        File.Delete(fileFullPath);
                                        File.Move(oldFilename, fileFullPath);
                                        setMirrorValue("FILE_ID", oldFilename, "");
                                    }
                                    catch (Exception fileex)
                                    {
                                        debugLog("ERROR", "file operation error, message = " + fileex.Message + ", stack trace = " + fileex.StackTrace);
                                    }
                                    debugLog("INFO", "change file name to :" + fileName);
                                }
                            }
                        }
                    }

                    // Reached for a brand new file, a backup whose server copy was deleted, an
                    // overwrite of an existing id, a renamed conflict copy, or a stored id the
                    // server no longer knows. Each case is distinguished only by targetFileID and
                    // fileFullPath.
                    debugLog("INFO", "prepare to upload a file :" + fileFullPath);

                    #region new allocate file
                    updateOnProcessingFileValue("OnProcessingUploadFile", "FilePath", fileFullPath);
                    updateOnProcessingFileValue("OnProcessingUploadFile", "ProcessedSize", "0");
                    updateOnProcessingFileValue("OnProcessingUploadFile", "FileSize", getFileSize(fileFullPath).ToString());
                    if (isBackup)
                    {
                        updateOnProcessingFileValue("OnProcessingUploadFile", "isBackup", "1");
                    }
                    else
                    {
                        updateOnProcessingFileValue("OnProcessingUploadFile", "isBackup", "0");
                    }
                    // The addTotal value is set to an empty string here, while the differential
                    // block loop writes "0".
                    updateOnProcessingFileValue("OnProcessingUploadFile", "addTotal", "");
                    if (isBackup)
                    {
                        updateOnProcessingFileValue("OnProcessingBackupFile", "FilePath", fileFullPath);
                        updateOnProcessingFileValue("OnProcessingBackupFile", "ProcessedSize", "0");
                        updateOnProcessingFileValue("OnProcessingBackupFile", "FileSize", getFileSize(fileFullPath).ToString());
                    }
                    else
                    {
                        if (fileFullPath.StartsWith(mainSyncFolderPath))
                        {
                            updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Direction", "UPLOAD");
                            updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FilePath", fileFullPath);
                            updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "ProcessedSize", "0");
                            updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "FileSize", getFileSize(fileFullPath).ToString());
                        }
                    }


                    // 4.3.4 get fileattribute
                    String fileAttributeString = "";
                    // Flags of the file as it is now, possibly renamed above, sent as lower-case
                    // enum text in the finfo element.
                    fileAttributeString = new FileInfo(fileFullPath).Attributes.ToString().ToLower();


                    #endregion


                    try
                    {
                        // Copy failure clears the lock and returns false. Nothing is deleted here,
                        // because no buffer was created or only a partial one exists.
                        System.IO.File.Copy(fileFullPath, uploadTempFile);
                        binaryCheckTime = System.IO.File.GetLastWriteTimeUtc(uploadTempFile);
                        System.IO.File.SetAttributes(uploadTempFile, FileAttributes.Normal);
                    }
                    catch (Exception ex)
                    {
                        debugLog("ERROR", "copy temp file error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                        xmlResult = null;
                        setLockedFile("", isBackup);
                        return false;
                    }
                    // open uploadTempFile 
                    try
                    {
                        // Opening and closing the copy at once confirms it can be read before the
                        // helper receives its path.
                        fs = System.IO.File.Open(uploadTempFile, FileMode.Open);
                        fs.Close();
                    }
                    catch
                    {
                        debugLog("ERROR", "uploadFile error: open temp file error");
                        setLockedFile("", isBackup);
                        return false;
                    }
                    bool loop = false;
                    int innerLoopCount = 0;
                    while (loop != true)
                    {
                        // A new helper is built for every attempt and loaded with the session's
                        // token, URLs, folder lists and last-action fields. The last-action values
                        // are copied back after each attempt, so they carry over to later calls.
                        Obsaza.Utility.webUpload webupload = new Obsaza.Utility.webUpload();
                        webupload.WorkID = WorkID;
                        webupload.pass_SSL = pass_SSL;
                        webupload.pass_SSL = pass_SSL;
                        webupload.lorravelKeyPath = @"Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore" + Path.DirectorySeparatorChar +
                                    "LorraVel" + Path.DirectorySeparatorChar + WorkID;

                        webupload.webStorageApplicationDataPath = webStorageApplicationDataPath;

                        // The same seconds string fills the creation, access, write and sync-check
                        // elements. That value is what later identity tests compare against
                        // x-timeforsynccheck.
                        webupload.attributeString = "<creationtime>" + localLastAccessTimeStr + "</creationtime>" +
                                        "<lastaccesstime>" + localLastAccessTimeStr + "</lastaccesstime>" +
                                        "<lastwritetime>" + localLastAccessTimeStr + "</lastwritetime>" +
                                            "<finfo>" + fileAttributeString + "</finfo>" +
                                            "<x-timeforsynccheck>" + localLastAccessTimeStr + "</x-timeforsynccheck>" +
                                            "<x-machinename>" + Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName) + "</x-machinename>" +
                                        "<clienttype>" + GetSID(isBackup) + "</clienttype>";
                        webupload.userID = userID;
                        webupload.tokenString = tokenString;
                        // The helper reads bytes from the temporary copy while originalFilePath
                        // names the real file.
                        webupload.filePath = uploadTempFile;
                        webupload.originalFilePath = fileFullPath;
                        webupload.fileName = fileName;
                        webupload.base64FileName = Obsaza.Utility.SimpleBase64.Encode(fileName);
                        webupload.parentFolderID = parentFolderID;
                        webupload.progressValue = 0;
                        // system.new asks for a new entry; an existing id asks the server to
                        // overwrite that entry.
                        webupload.fileID = targetFileID;
                        webupload.sid = GetSID(isBackup);

                        webupload.isBackup = isBackup;

                        webupload.versionString = versionString;
                        webupload.stringManufacturer = stringManufacturer;
                        webupload.stringProductName = stringProductName;
                        webupload.webRelayURL = webRelayURL;
                        webupload.infoRelayURL = infoRelayURL;

                        webupload.lastActionTime = lastActionTime;
                        webupload.lastActionDelta = lastActionDelta;
                        webupload.lastActionLength = lastActionLength;
                        webupload.lastActionCommand = lastActionCommand;
                        webupload.mainSyncFolderPath = mainSyncFolderPath;
                        webupload.specialFolderDisplayList = specialFolderDisplayList;
                        webupload.specialFolderIDList = specialFolderIDList;
                        webupload.specialFolderListCount = specialFolderListCount;
                        webupload.specialFolderLocalPathList = specialFolderLocalPathList;
                        webupload.specialFolderLastChangeSeq = specialFolderLastChangeSeq;
                        httpResult = webupload.uploadAFile();
                        lastActionTime = webupload.lastActionTime;
                        lastActionDelta = webupload.lastActionDelta;
                        lastActionLength = webupload.lastActionLength;
                        lastActionCommand = webupload.lastActionCommand;
                        // Any non-empty response ends the loop, whatever its status. The status
                        // codes are checked after the loop.
                        if (httpResult != "")
                        {
                            loop = true;
                        }
                        else
                        {
                            innerLoopCount++;
                            // An empty response counts as a failed attempt. If the switches turned
                            // off or the schedule stop time passed, the buffer is deleted and
                            // false returned.
                            if ((getBackupEnable() == "0") || ((getRealBackEnable() == false) && (isBackup == true)) || ((getDisableSync() == "1") && (isBackup == false)) || checkIfNeedDropBackupBecauseofScheduleStopTime())
                            {
                                File.Delete(uploadTempFile);
                                return false;
                            }
                            // A source deleted during the retries ends the upload, with its buffer
                            // removed.
                            if (File.Exists(fileFullPath) == false)
                            {
                                debugLog("INFO", "file does not exist, abort this upload");
                                File.Delete(uploadTempFile);
                                return false;
                            }
                            // The first 20 failures wait 3 seconds each. From the 21st on, each
                            // failure waits up to 100 × 3 = 300 seconds, and the wait is cut short
                            // when the switches turn off; the next empty response then exits
                            // through the check above.
                            if (innerLoopCount <= 20)
                            {
                                System.Threading.Thread.Sleep(3000);
                            }
                            else
                            {
                                for (int loopCountValue = 0; loopCountValue < 100; loopCountValue++)
                                {
                                    debugLog("Error", "uploading error, retry:" + loopCountValue);
                                    if ((getBackupEnable() == "0") || ((getRealBackEnable() == false) && (isBackup == true)) || ((getDisableSync() == "1") && (isBackup == false)) || checkIfNeedDropBackupBecauseofScheduleStopTime())
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(3000);
                                    }
                                }
                            }
                        }
                    }
                    innerLoopCount = 0;
                    // The final response is parsed before its status is tested, so a non-XML reply
                    // reaches the outer catch.
                    xmlResult.LoadXml(httpResult);
                    // 4.3.4 changed, error 224
                    if (httpResult.IndexOf("<status>224</status>") != -1)
                    {
                        debugLog("Error", "Server return 224. Processing error handling...");
                        xmlResult = null;
                        setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "0");
                        setMirrorValue("PRESENTATION", fileFullPath, "0");
                        setLockedFile("", isBackup);
                        setDisableSync("1");
                        setRealBackEnable(false);
                        File.Delete(uploadTempFile);

                        try
                        {
                            RegistryKey key = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                            key.SetValue("PC224", "1");
                            sendBubbleMessage(MSG5);
                        }
                        catch
                        {
                            debugLog("Error", "Server return 224.");
                            return false;
                        }
                        return false;
                    }

                    // 4.3.4 changed, mark down error 226, file too small
                    if (httpResult.IndexOf("<status>226</status>") != -1)
                    {
                        debugLog("Error", "Server return 226. Processing error handling...");
                        xmlResult = null;
                        setDisableSync("1");
                        File.Delete(uploadTempFile);
                        try
                        {
                            RegistryKey key = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                            key.SetValue("PC226", "1");
                            sendBubbleMessage(MSG4);
                        }
                        catch
                        {
                            debugLog("Error", "Server return 226.");
                            return false;
                        }

                        return false;
                    }

                    // Status 218 empties the parent directory's mirror folder id and blanks both
                    // presentation values before the buffer is deleted.
                    if (httpResult.IndexOf("<status>218</status>") != -1)
                    {
                        xmlResult = null;

                        // 4.3.6 changed, forcefully update the parent folder id
                        setMirrorValue("FOLDER_ID", Path.GetDirectoryName(fileFullPath), "");


                        setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "");
                        setMirrorValue("PRESENTATION", fileFullPath, "");
                        setLockedFile("", isBackup);
                        File.Delete(uploadTempFile);
                        return false;
                    }



                    // Any remaining non-zero status logs the whole response and ends the call.
                    if (httpResult.IndexOf("<status>0</status>") == -1)
                    {
                        debugLog("ERROR", "webRelayURL Upload response = " + httpResult);
                        setLockedFile("", isBackup);
                        File.Delete(uploadTempFile);
                        return false;
                    }

                    XmlNodeList xmlNode = xmlResult.SelectNodes("finishbinaryupload");
                    // Uploads inside the main sync folder add an entry of the form
                    // name|time|encoded machine|encoded path and bump the counter for triggered or
                    // scanned uploads. Other paths are matched against the special folder list.
                    if (fileFullPath.StartsWith(mainSyncFolderPath))
                    {
                        updateRecentSyncFileList(fileName + "|" +
                        DateTime.Now + "|" +
                        Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName) + "|" +
                        Obsaza.Utility.SimpleBase64.Encode(fileFullPath));

                        if (isTriggered)
                            triggerMainSyncUploadFileCount++;
                        else
                            scanMainSyncUploadFileCount++;
                    }
                    else
                    {
                        // Only the first bookmark-type special folder whose local path prefixes
                        // the file adds an entry to the recent bookmark list; the loop then stops.
                        for (int i = 0; i < specialFolderListCount; i++)
                        {
                            if (fileFullPath.StartsWith(specialFolderLocalPathList[i]))
                            {
                                if (specialFolderDisplayList[i] == "CHROME_BOOKMARK" ||
                                    specialFolderDisplayList[i] == "FF3_BOOKMARK" ||
                                    specialFolderDisplayList[i] == "IE_FAVORITES")
                                {
                                    updateRecentSyncBookmarkList(specialFolderDisplayList[i] + "|" +
                                                                    System.DateTime.Now + "|" +
                                                                    Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName));
                                    break;
                                }
                            }
                        }
                    }
                    // The new or overwritten entry id comes from the fileid element of
                    // finishbinaryupload.
                    uploadedFileID = xmlNode.Item(0).SelectNodes("fileid").Item(0).InnerText;

                    debugLog("INFO", "upload file ok!:" + fileFullPath);
                    // 6.6.9 need to update backup crc32 checksum, after upload backup file!
                    if (isBackup == true)
                    {
                        // call class to generate back crc32 and store it into BackupCRC32Value.BIN
                        generateBackupCRC32Value(uploadTempFile, uploadedFileID);
                    }


                    #region now, add to the localmirror and set it to process  compeleted..
                    try
                    {
                        // A delete failure returns false before the mirror is updated, even though
                        // the server already holds the file.
                        File.Delete(uploadTempFile);
                    }
                    catch (Exception ex)
                    {
                        debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                        xmlResult = null;
                        setLockedFile("", isBackup);
                        return false;
                    }
                    // get timeForSyncCheck and write it to the .localmirror!
                    fileInfo = new FileInfo(fileFullPath);
                    // Mirror records move to the uploaded id, and the parent's folder id is set to
                    // the folder used here.
                    setMirrorValue("FILE_MODIFIEDTIME", fileFullPath, Convert.ToString(Convert.ToUInt64((fileInfo.LastWriteTimeUtc - unix_start_time).TotalSeconds)));
                    setMirrorValue("FILE_ID", fileFullPath, uploadedFileID);
                    setMirrorValue("FOLDER_ID", Path.GetDirectoryName(fileFullPath), parentFolderID);
                    setMirrorValue("FILE_LASTPROCESSINGTIME", fileFullPath, Convert.ToString(DateTime.Now));
                    setMirrorValue("FILE_DEVICE", fileFullPath, Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName));
                    setMirrorValue("FILE_HEADVERSION", fileFullPath, fileHeadVersion);

                    // Unlike the differential path, a full upload always marks presentation "1",
                    // whether or not lastFile is set.
                    changePresentation(fileFullPath, "1", isBackup);
                    fileInfo = null;
                    debugLog("INFO", "modify presentation ok");
                    xmlResult = null;
                    fs = null;
                    setLockedFile("", isBackup);
                    //4.3.9 added                                    
                    try
                    {
                        // Same post-upload time check as the differential path: a changed source
                        // resets its presentation to "0" and skips the history entry.
                        DateTime binaryCheckTimeAfterUpload = System.IO.File.GetLastWriteTimeUtc(fileFullPath);
                        if (binaryCheckTimeAfterUpload.Ticks != binaryCheckTime.Ticks)
                        {
                            setPresentation(fileFullPath, "0");
                            debugLog("INFO", "Last modify times do not match. " + binaryCheckTimeAfterUpload.ToString() + " " + binaryCheckTime.ToString());
                            return true;
                        }
                    }
                    catch
                    {
                        debugLog("ERROR", "Unable to compare last modified time for " + uploadTempPath + " and " + fileFullPath + ".");
                        setMirrorValue("PRESENTATION", Path.GetDirectoryName(fileFullPath), "0");
                        return true;
                    }
                    setLockedFile("", isBackup);
                    // Only an upload whose source did not change while it ran reaches the history
                    // log.
                    addHistory("upload:" + fileFullPath, "OK", isBackup);

                    return true;
                    #endregion


            }
            catch (Exception ex)
            {
                // Catches anything thrown inside the try, logs it with its stack trace, clears the
                // lock and returns false.
                debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);

                setLockedFile("", isBackup);
                return false;
            }
        }
    }
}
