/*
 * Runs a background sync and backup engine. Form1_Load reads the saved settings, makes sure the
 * sync folder exists, resolves the PC folder ID and starts file watchers. It then makes itself the
 * single running engine and starts a heartbeat timer and a background thread running mainLoop.
 * Watcher callbacks run on their own threads and feed loopQueue, which merges events per path into
 * loopPending under loopPendingLock. Each second, loopRound hands settled events to the handlers,
 * then runs server-to-local sync, local rescans, backups and statistics, each on its own timer.
 * loopStep wraps each step so that a failure is only logged and loopBusy, which gates the
 * heartbeat's registry writes, is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using MonoMac.Foundation;

namespace RalvoRio.Lorravel
{
    // Start of the engine: Form1_Load and the mainLoop it runs.
    public partial class BulkProcess
    {
        // one local change waiting for its path to settle
        private class LoopEvent
        {
            public string kind;     // "CHANGE" (created/changed/deleted: decided by what exists), "RENAME"
            public string path;
            public string oldPath;  // RENAME only
            /// <summary>
            /// True when the event came from a watcher on a backup root; such events are dropped at
            /// handling time while backups are off or the PC folder isn't ready.
            /// </summary>
            public bool isBackup;
            /// <summary>
            /// Time of the last event seen for this path; every later event for the same path
            /// resets it, so a file that keeps changing waits until it has been quiet for
            /// loopSettleSeconds.
            /// </summary>
            public DateTime time;
        }

        private const int loopSettleSeconds = 2;        // a path is handled when it had no event for this long
        private const int loopRescanSeconds = 300;      // full local scan (sync and backup) for what the watcher missed
        private const int loopFullSyncRounds = 10;      // every N-th syncFromServer walks the whole MySyncFolder
        /// <summary>
        /// Minimum wait before loopRound retries a login that left tokenString empty.
        /// </summary>
        private const int loopLoginRetrySeconds = 30;
        /// <summary>
        /// Minimum wait between PC folder setup attempts made by the early check in loopRound.
        /// </summary>
        private const int loopPCFolderRetrySeconds = 60;

        /// <summary>
        /// Shared by all instances: Form1_Load shuts down whichever engine is stored here before it
        /// replaces it with itself.
        /// </summary>
        private static BulkProcess loopRunningEngine = null;
        private List<FileSystemWatcher> loopWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Written by watcher threads and read by the loop thread, so every access goes through
        /// loopPendingLock.
        /// </summary>
        private List<LoopEvent> loopPending = new List<LoopEvent>();
        private object loopPendingLock = new object();
        private Thread mainLoopThread = null;
        private System.Threading.Timer loopHeartbeat = null;
        /// <summary>
        /// Cached across heartbeat ticks; set back to null after a failed write so that the next
        /// attempt reopens it.
        /// </summary>
        private RegistryKey loopHeartbeatKey = null;
        /// <summary>
        /// Volatile because the timer thread reads it while the loop thread writes it.
        /// </summary>
        private volatile bool loopBusy = false;
        /// <summary>
        /// Set by loopShutdown, possibly from another instance's thread; mainLoop exits after its
        /// current round, and loopRound and loopHandleEvents check it between steps.
        /// </summary>
        private volatile bool loopStop = false;
        /// <summary>
        /// Remembers that a pause was seen, so the first round after resuming forces a full rescan.
        /// </summary>
        private bool loopPaused = false;
        private bool loopWatchingBackup = false;
        /// <summary>
        /// Starts true, so the first sync round resets the change sequence and walks the whole sync
        /// folder.
        /// </summary>
        private bool loopFullSync = true;
        /// <summary>
        /// Counts sync rounds; with loopFullSyncRounds = 10, rounds 10, 20, 30 and so on are full
        /// walks.
        /// </summary>
        private int loopSyncRounds = 0;
        /// <summary>
        /// DateTime.MinValue in these timers means "due now"; loopRound sets them back to it to
        /// force a step in the next round.
        /// </summary>
        private DateTime loopNextSync = DateTime.MinValue;
        private DateTime loopNextScan = DateTime.MinValue;
        private DateTime loopNextBackupScan = DateTime.MinValue;
        private DateTime loopNextLogin = DateTime.MinValue;
        private DateTime loopNextPCFolder = DateTime.MinValue;
        /// <summary>
        /// The day a scheduled backup last became due, so that schedule mode starts at most one
        /// backup per day.
        /// </summary>
        private DateTime loopScheduledBackupDay = DateTime.MinValue;
        /// <summary>
        /// The joined text of the recent-files list last shown; the menu is rebuilt only when it
        /// differs.
        /// </summary>
        private string loopRecentFiles = null;

        /// <summary>
        /// Starts the engine in a fixed order: account values and login, the sync folder, the PC
        /// folder ID, backup rules, the change sequence, watchers, and finally the heartbeat and
        /// loop thread. Rules are loaded before loopBackupOn is checked, because loopBackupOn
        /// depends on backupFolderListCount.
        /// </summary>
        public void Form1_Load()
        {
            try
            {
                //the UI calls this before anyone has logged in and then drops this instance
                if (string.IsNullOrEmpty(this.userID) || string.IsNullOrEmpty(this.userPassword))
                {
                    // Returns before anything is started, so no watcher, timer or thread exists
                    // for this instance.
                    return;
                }
                debugLog("INFO", "Form1_Load: " + this.userID);

                //the token and the account values saved by the last login (AAA), else log in
                loadAccountValues();
                // A token saved by an earlier login is reused as is; if it has been cleared to ""
                // later, loopRound logs in again.
                if (string.IsNullOrEmpty(this.tokenString))
                {
                    loopLogin();
                }
                // Does nothing while quotaMenu is null or the token is empty.
                loopShowQuota();

                //MySyncFolder (chosen in the wizard)
                string syncPath = getBackupSettingValue("MySyncFolderPath");
                if (string.IsNullOrEmpty(syncPath))
                {
                    // Default folder under the user profile, with the user ID as one path segment;
                    // it is saved, so later loads find the same path.
                    syncPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
                        + "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar
                        + "MySyncFolder";
                    setBackupSettingValue("MySyncFolderPath", syncPath);
                }
                // Whitespace and trailing separators are trimmed so that the watcher roots and the
                // prefix test in loopIgnored match the paths that events report.
                this.mainSyncFolderPath = loopTrimPath(syncPath);
                if (!Directory.Exists(this.mainSyncFolderPath))
                {
                    Directory.CreateDirectory(this.mainSyncFolderPath);
                }

                //the PC folder: the mirror file name holds PCFolderID, so it must have a value even without backups
                string savedPCFolderID = getBackupSettingValue("PCFolderID");
                if (string.IsNullOrEmpty(savedPCFolderID) || savedPCFolderID == "NOT_EXIST")
                {
                    // loopPCFolderReady treats "-10000" as not ready, so backup scans wait until
                    // loopSetupPCFolder stores a real ID.
                    this.PCFolderID = "-10000";
                }
                else
                {
                    this.PCFolderID = savedPCFolderID;
                }
                if (string.IsNullOrEmpty(this.BackupFolderName))
                {
                    // Without a configured name, the PC folder is named after the machine.
                    this.BackupFolderName = Environment.MachineName;
                }
                loopLoadBackupRules();
                if (loopBackupOn())
                {
                    loopSetupPCFolder();
                }
                loadChangeSeq();

                // Watchers start before the loop thread, so early events only queue up until the
                // first round.
                loopStartWatchers();

                //one engine per program: a login after the wizard makes a new instance
                if (loopRunningEngine != null && loopRunningEngine != this)
                {
                    // Sets the old engine's stop flag, stops its watchers and disposes its
                    // heartbeat; its thread ends after its current round.
                    loopRunningEngine.loopShutdown();
                }
                loopRunningEngine = this;
                // Ticks every second after a one-second delay, but writes only while loopBusy is
                // true.
                this.loopHeartbeat = new System.Threading.Timer(loopHeartbeatTick, null, 1000, 1000);
                this.mainLoopThread = new Thread(mainLoop);
                // A background thread does not keep the process alive on exit.
                this.mainLoopThread.IsBackground = true;
                this.mainLoopThread.Start();
            }
            catch (Exception ex)
            {
                // A failure stops startup where it happened, so later steps such as starting the
                // thread may never run.
                debugLog("ERROR", "Form1_Load error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Does not wait for the loop thread: a round already running finishes its current step
        /// before the stop flag is seen.
        /// </summary>
        private void loopShutdown()
        {
            this.loopStop = true;
            loopStopWatchers();
            if (this.loopHeartbeat != null)
            {
                this.loopHeartbeat.Dispose();
                this.loopHeartbeat = null;
            }
        }

        /// <summary>
        /// The engine's loop: local events, syncFromServer, scans, backups and statistics, one step at a time.
        /// </summary>
        private void mainLoop()
        {
            debugLog("INFO", "mainLoop start");
            while (!this.loopStop)
            {
                try
                {
                    loopRound();
                }
                catch (Exception ex)
                {
                    debugLog("ERROR", "mainLoop error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                }
                // Also clears the flag when an exception escaped loopRound, so the heartbeat stops
                // writing.
                this.loopBusy = false;
                // Paces the rounds; every timer in loopRound compares against DateTime.Now, so its
                // real resolution is about one second plus the round's run time.
                Thread.Sleep(1000);
            }
            debugLog("INFO", "mainLoop end");
        }

        /// <summary>
        /// One pass of the engine, in this order: pause check, resume rescan, login, reload of
        /// backup rules and watchers, PC folder retry, local events, server sync, local rescan,
        /// backups, statistics, recent files. A pause between steps ends the round early.
        /// </summary>
        private void loopRound()
        {
            //pause: drop the events, the rescan after resume finds the changes
            if (getDisableSync() == "1")
            {
                if (!this.loopPaused)
                {
                    debugLog("INFO", "mainLoop: sync paused");
                    this.loopPaused = true;
                }
                lock (this.loopPendingLock)
                {
                    // Events are dropped in every paused round, not only the first.
                    this.loopPending.Clear();
                }
                return;
            }
            // Also runs when currentModifiedTime has been cleared to ""; setting it to the current
            // time afterwards makes this rescan happen only once per request.
            if (this.loopPaused || this.currentModifiedTime == "")
            {
                debugLog("INFO", "mainLoop: rescan (resumed or asked)");
                this.loopPaused = false;
                this.loopFullSync = true;
                this.loopNextSync = DateTime.MinValue;
                this.loopNextScan = DateTime.MinValue;
                this.loopNextBackupScan = DateTime.MinValue;
                this.currentModifiedTime = DateTime.Now.ToString();
            }

            //a token cleared to "" means log in again
            if (string.IsNullOrEmpty(this.tokenString))
            {
                // Login is retried at most once per loopLoginRetrySeconds; until then the whole
                // round is skipped.
                if (DateTime.Now < this.loopNextLogin)
                {
                    return;
                }
                loopLogin();
                if (string.IsNullOrEmpty(this.tokenString))
                {
                    this.loopNextLogin = DateTime.Now.AddSeconds(loopLoginRetrySeconds);
                    return;
                }
                loopShowQuota();
                //what failed while the token was bad is picked up by a rescan
                this.loopNextScan = DateTime.MinValue;
            }

            //backup rules or the backup switch changed, or PCFolderNotExist asked for a reload
            bool backupOn = loopBackupOn();
            // There are three triggers: the DBNeedReload flag, the backup switch differing from
            // what the watchers were built for, and a different count of non-blank rules. For
            // example, rules "A", "" and "B" count as 2.
            if (getBackupSettingValue("DBNeedReload") == "1" || backupOn != this.loopWatchingBackup
                || Array.FindAll(readBackupRule(), rule => rule != null && rule.Trim() != "").Length != this.backupFolderListCount)
            {
                loopLoadBackupRules();
                // Rebuilds every watcher, including the sync folder's, and updates
                // loopWatchingBackup.
                loopStartWatchers();
            }
            if (backupOn && !loopPCFolderReady() && DateTime.Now >= this.loopNextPCFolder)
            {
                loopStep(loopSetupPCFolderStep, true);
                // The retry time is pushed out whether or not setup succeeded; once the folder is
                // ready, this block stops running.
                this.loopNextPCFolder = DateTime.Now.AddSeconds(loopPCFolderRetrySeconds);
            }

            //local events
            if (loopHasSettledEvent())
            {
                loopStep(loopHandleEvents, true);
            }
            // Checked again after each long step, so a stop or pause takes effect without waiting
            // for the rest of the round.
            if (this.loopStop || getDisableSync() == "1") return;

            //server -> local every SyncScanInterval (the server's syncinterval)
            if (DateTime.Now >= this.loopNextSync)
            {
                this.loopSyncRounds++;
                // True on the first round, after a resume, and on every loopFullSyncRounds-th
                // round.
                if (this.loopFullSync || this.loopSyncRounds % loopFullSyncRounds == 0)
                {
                    //walks the whole folder: also sends deletions made while nothing watched
                    resetMySyncFolderChangeSeq();
                    this.loopFullSync = false;
                }
                // Reset here before syncFromServer runs.
                this.scanMainSyncDownloadFileCount = 0;
                // showActivity is false, so the server sync does not drive the heartbeat.
                loopStep(syncFromServer, false);
                // The interval is read again each time, so a changed SyncScanInterval applies from
                // the next round.
                this.loopNextSync = DateTime.Now.AddSeconds(loopSyncInterval());
            }
            if (this.loopStop || getDisableSync() == "1") return;

            //local -> server: what the watcher missed
            if (DateTime.Now >= this.loopNextScan)
            {
                if (!loopBackupOn())
                {
                    //"218" (and "NOT_EXIST") skip every upload until cleared; with backups CheckPCFolder clears it
                    this.lasterror = "";
                }
                this.scanMainSyncUploadFileCount = 0;
                loopStep(scanSyncFolders, true);
                // For example, 4 uploads put "4" in place of %value% in MSG3, unless
                // HideMySyncFolderPopUP is "1".
                if (this.scanMainSyncUploadFileCount > 0 && getBackupSettingValue("HideMySyncFolderPopUP") != "1")
                {
                    sendBubbleMessage(MSG3.Replace("%value%", Convert.ToString(this.scanMainSyncUploadFileCount)));
                }
                this.scanMainSyncUploadFileCount = 0;
                // The next safety rescan is due loopRescanSeconds (300 s) from now.
                this.loopNextScan = DateTime.Now.AddSeconds(loopRescanSeconds);
            }
            if (this.loopStop || getDisableSync() == "1") return;

            //backups
            if (backupOn && loopBackupDue())
            {
                // Setup runs before each due backup scan, so a server-side change to the PC folder
                // is noticed first.
                loopStep(loopSetupPCFolderStep, true);
                if (loopPCFolderReady())
                {
                    loopStep(scanBackupFolders, true);
                    this.loopNextBackupScan = DateTime.Now.AddSeconds(loopRescanSeconds);
                }
                else
                {
                    // When the folder isn't ready, the scan is skipped and loopNextBackupScan is
                    // left unchanged.
                    this.loopNextPCFolder = DateTime.Now.AddSeconds(loopPCFolderRetrySeconds);
                }
            }

            //statistics on request (getStat answers "3")
            if (getBackupSettingValue("GetStat") == "1")
            {
                loopStep(getStat, true);
            }

            // Runs every round; it compares the list with the last one shown before it touches the
            // menu.
            loopShowRecentFiles();
        }

        // runs one step; the tray icon animates while it works
        private void loopStep(Action step, bool showActivity)
        {
            try
            {
                this.loopBusy = showActivity;
                if (showActivity)
                {
                    // An immediate tick writes the status at once, rather than up to a second
                    // later on the timer.
                    loopHeartbeatTick(null);
                }
                step();
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "mainLoop step " + step.Method.Name + " error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
            finally
            {
                // Cleared even when the step throws, so the heartbeat never stays on after a step.
                this.loopBusy = false;
            }
        }

        /// <summary>
        /// Called both by the timer thread and directly by loopStep on the loop thread.
        /// </summary>
        private void loopHeartbeatTick(object state)
        {
            if (!this.loopBusy) return;
            //Mono's registry: closing a key makes every other open key of the same path unusable, so this one stays
            //open (closed by nobody here) and is opened again when someone else's Close has dropped it
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    if (this.loopHeartbeatKey == null)
                    {
                        this.loopHeartbeatKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
                    }
                    // The parts have no zero padding, so 9:05:03 is written as 9:5:3.
                    this.loopHeartbeatKey.SetValue("SystemTrayStatus", DateTime.Now.Year.ToString()
                        + "/" + DateTime.Now.Month.ToString()
                        + "/" + DateTime.Now.Day.ToString()
                        + " " + DateTime.Now.Hour.ToString()
                        + ":" + DateTime.Now.Minute.ToString()
                        + ":" + DateTime.Now.Second.ToString());
                    return;
                }
                catch
                {
                    this.loopHeartbeatKey = null;
                }
            }
        }

        /// <summary>
        /// Defaults to 60; an empty, non-numeric or overflowing value also gives 60, and values
        /// below 5 are raised to 5. For example, "2" gives 5 and "abc" gives 60.
        /// </summary>
        private int loopSyncInterval()
        {
            int seconds = 60;
            try
            {
                string value = getBackupSettingValue("SyncScanInterval");
                if (!string.IsNullOrEmpty(value))
                {
                    seconds = Convert.ToInt32(value);
                }
            }
            catch
            {
                seconds = 60;
            }
            if (seconds < 5)
            {
                seconds = 5;
            }
            return seconds;
        }

        // ---- login ----

        private void loopLogin()
        {
            try
            {
                AAA auth = new AAA();
                auth.userID = this.userID;
                auth.userPassword = this.userPassword;
                auth.WorkID = this.WorkID;
                auth.lorravelKeyPath = this.lorravelKeyPath;
                auth.webStorageApplicationDataPath = this.webStorageApplicationDataPath;
                auth.isPrivate = this.isPrivate;
                auth.pass_SSL = this.pass_SSL;
                auth.PrivateClientResxSGUrl = this.PrivateClientResxSGUrl;
                auth.servicePortalURL = "https://sp.syncportal.example";
                RegistryKey lorravelKey = Registry.CurrentUser.CreateSubKey(this.lorravelKeyPath);
                // A missing value gives ""; the key is closed right after reading.
                auth.serviceGatewayURL = (string)lorravelKey.GetValue("serviceGatewayURL", "");
                lorravelKey.Close();
                lorravelKey = null;

                auth.requestToken();
                debugLog("INFO", "login: status " + auth.status);
                // Only status "0" reloads the account values; with any other status, tokenString
                // is left as it was.
                if (auth.status == "0")
                {
                    //AAA has stored the token, the relays and the package under U
                    loadAccountValues();
                }
                else if (auth.status != "999" && !string.IsNullOrEmpty(getSystemValue("A3", "RequestTokenXML")))
                {
                    //an OpenID user can't log in again with a password: the UI asks for the sign-in
                    setBackupSettingValue("OpenIDNeedLogin", "1");
                }
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "login error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shows "used / total" on quotaMenu, both formatted by SizeStrFromMBLength.
        /// </summary>
        private void loopShowQuota()
        {
            if (this.quotaMenu == null || string.IsNullOrEmpty(this.tokenString)) return;
            try
            {
                // The pool covers the Cocoa objects made while setting the title from this
                // background thread.
                using (new NSAutoreleasePool())
                {
                    string total;
                    // A packageQuota above 1,000,000 shows MSG79 instead of a formatted size.
                    if (this.packageQuota > 1000000)
                    {
                        total = MSG79;
                    }
                    else
                    {
                        total = SizeStrFromMBLength(this.packageQuota);
                    }
                    this.quotaMenu.Title = SizeStrFromMBLength(this.usedQuota) + " / " + total;
                }
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "quota menu error:" + ex.Message);
            }
        }

        // recent files of RecentSyncFiles ("name|time|b64(machine)|b64(path)")
        private void loopShowRecentFiles()
        {
            if (this.recentMenu == null) return;
            try
            {
                List<string> entries = new List<string>();
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + this.userID + Path.DirectorySeparatorChar + @"RecentSyncFiles" + Path.DirectorySeparatorChar + "Files");
                // Reading stops at the first missing index, so entries after a gap are not shown.
                for (int i = 0; ; i++)
                {
                    string entry = (string)rk.GetValue(Convert.ToString(i));
                    if (entry == null) break;
                    entries.Add(entry);
                }
                rk.Close();
                rk = null;
                string all = string.Join("\n", entries.ToArray());
                // The menu is left alone while the joined text equals what was shown last.
                if (all == this.loopRecentFiles) return;
                this.loopRecentFiles = all;

                //the handle is one menu item: its tool tip lists the files, newest first
                List<string> names = new List<string>();
                foreach (string entry in entries)
                {
                    // Takes the first '|' field; an entry without '|' is used whole.
                    names.Add(entry.Split('|')[0]);
                }
                using (new NSAutoreleasePool())
                {
                    this.recentMenu.ToolTip = string.Join("\n", names.ToArray());
                }
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "recent menu error:" + ex.Message);
            }
        }

        // ---- backup side ----

        private bool loopBackupOn()
        {
            return getRealBackEnable() && this.backupFolderListCount > 0;
        }

        private bool loopPCFolderReady()
        {
            // "", "-10000" and "NOT_EXIST" all mean that no usable PC folder ID exists.
            return this.PCFolderID != "" && this.PCFolderID != "-10000" && this.PCFolderID != "NOT_EXIST";
        }

        // the backup roots are the value names of U/BackupRule (as CheckBackupRules reads them)
        private void loopLoadBackupRules()
        {
            // Blank rules are skipped; the rest are trimmed like the sync folder path.
            string[] rules = readBackupRule();
            List<string> roots = new List<string>();
            for (int i = 0; i < rules.Length; i++)
            {
                if (rules[i] != null && rules[i].Trim() != "")
                {
                    roots.Add(loopTrimPath(rules[i]));
                }
            }
            this.backupFolderListCount = roots.Count;
            // New rules make a backup scan due at once.
            this.loopNextBackupScan = DateTime.MinValue;
            this.backupFolderLocalPathList = roots.ToArray();
            // IDs are reset to "" for each root, keeping the two arrays the same length as
            // backupFolderListCount.
            this.backupFolderIDList = new string[roots.Count];
            for (int i = 0; i < roots.Count; i++)
            {
                this.backupFolderIDList[i] = "";
            }
            if (getBackupSettingValue("DBNeedReload") == "1")
            {
                // Clearing the flag stops loopRound from reloading again on every round.
                setBackupSettingValue("DBNeedReload", "0");
            }
        }

        /// <summary>
        /// Fits loopSetupPCFolder to the Action that loopStep takes, dropping its result.
        /// </summary>
        private void loopSetupPCFolderStep()
        {
            loopSetupPCFolder();
        }

        // finds this PC's folder under -3 (CheckPCFolder) or creates it; true when PCFolderID is real
        private bool loopSetupPCFolder()
        {
            if (string.IsNullOrEmpty(this.tokenString)) return false;
            if (!CheckPCFolder())
            {
                //not (or no longer) on the server
                if (loopPCFolderReady())
                {
                    // A formerly valid ID that no longer checks out is dropped through
                    // PCFolderNotExist, and the rules are reloaded so the per-root IDs start over.
                    PCFolderNotExist();
                    loopLoadBackupRules();
                }
                // Looks up the folder by name under "-3", passing true as the third argument; any
                // of the three error strings below ends setup.
                string id = getCurrentFolderID(this.BackupFolderName, "-3", true);
                if (id == "" || id == "system.notfund" || id == "NETWORK_ERROR")
                {
                    debugLog("ERROR", "PC folder not created: " + id);
                    return false;
                }
                this.PCFolderID = id;
            }
            if (!loopPCFolderReady() || string.IsNullOrEmpty(this.tokenString))
            {
                return false;
            }
            // The ID is saved only once it is real, so the next start reuses it.
            setBackupSettingValue("PCFolderID", this.PCFolderID);
            string seq = getBackupSettingValue("ComputerSeq");
            // ComputerSeq falls back to the PC folder ID when no value is stored.
            this.ComputerSeq = string.IsNullOrEmpty(seq) ? this.PCFolderID : seq;
            this.lasterror = "";
            return true;
        }

        // first backup not finished, the schedule's window (DisableBackupAutomation), or the periodic rescan
        private bool loopBackupDue()
        {
            // Until the first run state is "2", a backup is due in every round.
            if (getBackupFirstRun() != "2")
            {
                return true;
            }
            if (getAutomation("DisableBackupAutomation") == "1")
            {
                // Schedule mode: at most once per day, not in the stop window, and only once the
                // current time reaches BackupStartTime.
                if (this.loopScheduledBackupDay == DateTime.Today) return false;
                if (checkIfNeedDropBackupBecauseofScheduleStopTime()) return false;
                string startTime = getBackupSettingValue("BackupStartTime");
                if (string.IsNullOrEmpty(startTime)) startTime = "00:00";
                string currentTime = string.Format("{0:00}", DateTime.Now.Hour) + ":" + String.Format("{0:00}", DateTime.Now.Minute);
                // An ordinal string compare works for zero-padded 24-hour times: at 08:15 with
                // start "07:00", "08:15" is not less, so the backup is due.
                if (string.Compare(currentTime, startTime) < 0) return false;
                this.loopScheduledBackupDay = DateTime.Today;
                return true;
            }
            // Without a schedule, backups follow loopNextBackupScan, which scans and rule reloads
            // set.
            return DateTime.Now >= this.loopNextBackupScan;
        }

        // ---- watcher and events ----

        private void loopStartWatchers()
        {
            // Stopping first lets this method be called again to replace every watcher.
            loopStopWatchers();
            if (this.mainSyncFolder != "DO_NOT_APPLY")
            {
                loopWatch(this.mainSyncFolderPath, false);
            }
            // Stored so that loopRound can tell when the backup switch no longer matches the
            // watchers.
            this.loopWatchingBackup = loopBackupOn();
            if (this.loopWatchingBackup)
            {
                for (int i = 0; i < this.backupFolderListCount; i++)
                {
                    loopWatch(this.backupFolderLocalPathList[i], true);
                }
            }
        }

        private void loopStopWatchers()
        {
            // Locks the list because loopWatch adds to it under the same lock; errors while
            // disposing are ignored.
            lock (this.loopWatchers)
            {
                foreach (FileSystemWatcher w in this.loopWatchers)
                {
                    try
                    {
                        w.EnableRaisingEvents = false;
                        w.Dispose();
                    }
                    catch
                    {
                    }
                }
                this.loopWatchers.Clear();
            }
        }

        private void loopWatch(string root, bool isBackup)
        {
            try
            {
                FileSystemWatcher w;
                // A rule naming one file watches its parent folder filtered to that file name.
                // root becomes that folder, so loopIgnored sees only the file name as the relative
                // path.
                if (File.Exists(root))
                {
                    //a single-file backup rule
                    w = new FileSystemWatcher(Path.GetDirectoryName(root), Path.GetFileName(root));
                    w.IncludeSubdirectories = false;
                    root = Path.GetDirectoryName(root);
                }
                else if (Directory.Exists(root))
                {
                    w = new FileSystemWatcher(root);
                    w.IncludeSubdirectories = true;
                }
                else
                {
                    debugLog("ERROR", "watcher: no such path " + root);
                    return;
                }
                // The closures below capture this local, so each watcher reports its own root.
                string watchedRoot = root;
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                // Deletions are queued as CHANGE as well; loopHandleEvent decides between upload
                // and delete by whether the path exists.
                w.Created += delegate(object sender, FileSystemEventArgs e) { loopQueue("CHANGE", e.FullPath, null, isBackup, watchedRoot); };
                w.Changed += delegate(object sender, FileSystemEventArgs e) { loopQueue("CHANGE", e.FullPath, null, isBackup, watchedRoot); };
                w.Deleted += delegate(object sender, FileSystemEventArgs e) { loopQueue("CHANGE", e.FullPath, null, isBackup, watchedRoot); };
                w.Renamed += delegate(object sender, RenamedEventArgs e) { loopQueue("RENAME", e.FullPath, e.OldFullPath, isBackup, watchedRoot); };
                // From here on, events may arrive on other threads.
                w.EnableRaisingEvents = true;
                lock (this.loopWatchers)
                {
                    this.loopWatchers.Add(w);
                }
                debugLog("INFO", "watching " + root + (isBackup ? " (backup)" : ""));
            }
            catch (Exception ex)
            {
                debugLog("ERROR", "watcher error on " + root + ", message = " + ex.Message);
            }
        }

        // the program's own files: app data (mirror, temp, log), dot names (.awo, .DS_Store), the file being uploaded
        private bool loopIgnored(string path, string root)
        {
            if (string.IsNullOrEmpty(path)) return true;
            if (!string.IsNullOrEmpty(this.webStorageApplicationDataPath) && path.StartsWith(this.webStorageApplicationDataPath)) return true;
            string relative = path.StartsWith(root) ? path.Substring(root.Length) : path;
            foreach (string segment in relative.Split(Path.DirectorySeparatorChar))
            {
                if (segment.StartsWith(".")) return true;
            }
            try
            {
                // A failing getLockedFile is treated as no match.
                if (path == getLockedFile()) return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Merges each watcher event into loopPending so that one path has at most one waiting
        /// event per side (sync or backup).
        /// </summary>
        private void loopQueue(string kind, string path, string oldPath, bool isBackup, string root)
        {
            if (loopIgnored(path, root))
            {
                // Renamed to an ignored name: queued as a change of the old path, which then no
                // longer exists and is handled as a deletion.
                if (kind != "RENAME" || loopIgnored(oldPath, root)) return;
                //renamed to an ignored name: gone for the sync
                kind = "CHANGE";
                path = oldPath;
                oldPath = null;
            }
            else if (kind == "RENAME" && loopIgnored(oldPath, root))
            {
                //renamed from an ignored name (a temp file saved under its real name): a new file
                kind = "CHANGE";
                // The new path alone is queued, as a change.
                oldPath = null;
            }
            lock (this.loopPendingLock)
            {
                for (int i = 0; i < this.loopPending.Count; i++)
                {
                    LoopEvent pending = this.loopPending[i];
                    // For example, a pending CHANGE of a.txt followed by a rename of a.txt to
                    // b.txt leaves one RENAME of a.txt to b.txt. A pending rename from x.txt to
                    // a.txt becomes x.txt to b.txt.
                    if (kind == "RENAME" && pending.path == oldPath && pending.isBackup == isBackup)
                    {
                        //the old name's waiting change moved with it (the rename uploads the new path's changes)
                        if (pending.kind == "RENAME") oldPath = pending.oldPath;
                        this.loopPending.RemoveAt(i--);
                        continue;
                    }
                    if (pending.path == path && pending.isBackup == isBackup)
                    {
                        if (kind == "RENAME")
                        {
                            // A rename onto a path that already waits replaces that waiting event.
                            this.loopPending.RemoveAt(i--);
                            continue;
                        }
                        //a later change of a pending path: wait for it to settle, a rename stays a rename
                        //unless the new name is gone: then the old name is deleted
                        if (pending.kind == "RENAME" && !File.Exists(path) && !Directory.Exists(path))
                        {
                            pending.kind = "CHANGE";
                            pending.path = pending.oldPath;
                            pending.oldPath = null;
                        }
                        // Resets the settle timer. For example, saves at 0 s, 1 s and 2.5 s are
                        // handled no earlier than 4.5 s.
                        pending.time = DateTime.Now;
                        return;
                    }
                }
                LoopEvent ev = new LoopEvent();
                ev.kind = kind;
                ev.path = path;
                ev.oldPath = oldPath;
                ev.isBackup = isBackup;
                ev.time = DateTime.Now;
                this.loopPending.Add(ev);
            }
        }

        /// <summary>
        /// True when any event has been quiet for at least loopSettleSeconds.
        /// </summary>
        private bool loopHasSettledEvent()
        {
            lock (this.loopPendingLock)
            {
                foreach (LoopEvent ev in this.loopPending)
                {
                    if ((DateTime.Now - ev.time).TotalSeconds >= loopSettleSeconds) return true;
                }
            }
            return false;
        }

        // handles, one at a time and in order, the paths that settled
        private void loopHandleEvents()
        {
            while (!this.loopStop && getDisableSync() != "1" && !string.IsNullOrEmpty(this.tokenString))
            {
                LoopEvent ev = null;
                lock (this.loopPendingLock)
                {
                    for (int i = 0; i < this.loopPending.Count; i++)
                    {
                        if ((DateTime.Now - this.loopPending[i].time).TotalSeconds >= loopSettleSeconds)
                        {
                            ev = this.loopPending[i];
                            this.loopPending.RemoveAt(i);
                            break;
                        }
                    }
                }
                if (ev == null) return;
                // Backup events are dropped while backups are off or the PC folder isn't ready.
                if (ev.isBackup && (!loopBackupOn() || !loopPCFolderReady())) continue;
                try
                {
                    loopHandleEvent(ev);
                }
                catch (Exception ex)
                {
                    debugLog("ERROR", "event " + ev.kind + " " + ev.path + " error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
                }
            }
        }

        private void loopHandleEvent(LoopEvent ev)
        {
            // Existence is checked once at handling time, so it reflects the path's final state
            // after settling.
            bool exists = File.Exists(ev.path) || Directory.Exists(ev.path);
            if (ev.kind == "RENAME")
            {
                // Only a rename within the same parent folder goes through renameProcess.
                if (Path.GetDirectoryName(ev.oldPath) == Path.GetDirectoryName(ev.path))
                {
                    renameProcess(ev.path, ev.oldPath, ev.isBackup);
                }
                else
                {
                    //renameProcess only renames in place on the server: a move is a delete and an upload
                    deleteProcess(ev.oldPath, ev.isBackup);
                }
                if (exists)
                {
                    //uploads what the rename didn't cover (not yet known, or changed since); unchanged files cost nothing
                    loopTrigger(ev.path, ev.isBackup);
                }
                return;
            }
            if (!exists)
            {
                deleteProcess(ev.path, ev.isBackup);
                return;
            }
            // A folder that already has an ID is skipped; a folder without one is uploaded through
            // loopTrigger.
            if (Directory.Exists(ev.path) && getFolderID(ev.path) != "")
            {
                //a known folder's own change: its content comes as events of its own
                return;
            }
            loopTrigger(ev.path, ev.isBackup);
        }

        /// <summary>
        /// Passes the path to triggerProcess through the triggerfullPath and triggerBackupStatus
        /// fields, so calls must not overlap. The tool tip shows at most 30 characters of the name
        /// plus "...".
        /// </summary>
        private void loopTrigger(string path, bool isBackup)
        {
            string name = Path.GetFileName(path);
            if (name.Length > 30)
            {
                name = name.Substring(0, 30) + "...";
            }
            setToolTip(name);
            this.triggerfullPath = path;
            this.triggerBackupStatus = isBackup;
            triggerProcess();
        }

        private static string loopTrimPath(string path)
        {
            string trimmed = path.Trim();
            // For example, " /Users/a/Sync/ " becomes "/Users/a/Sync"; "/" stays "/" because the
            // loop requires a length above 1.
            while (trimmed.Length > 1 && trimmed.EndsWith(Convert.ToString(Path.DirectorySeparatorChar)))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }
            return trimmed;
        }
    }
}
