/*
 * Runs a preferences window that shows account details, an upload speed limit and proxy settings,
 * and offers a connection test, log viewing, an upgrade page and logout. Each constructor runs
 * Initialize, which reads an optional PrivateCloud.resx beside the app to switch into private mode
 * and move the per-user data folder. launching must be called next: it stores the engine object,
 * localizes every label from it, fills the controls from its stored values and brings the window
 * forward. The later handlers depend on that engine reference. applyProxy writes the edited values
 * back through a fresh BulkProcess. Logout clears the stored token and password, kills the watcher
 * process and then ends the app through a short one-shot timer.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Timers;
using Microsoft.Win32;
using MonoMac.AppKit;
using MonoMac.Foundation;
using RalvoRio.Lorravel;

namespace FenbeTec
{
    /// <summary>
    /// Register exposes the class to the Objective-C runtime under this name, so the nib can bind
    /// its outlets and actions to it.
    /// </summary>
    [Register("PreferencesController")]
    public class PreferencesController : NSWindowController
    {
        /// <summary>
        /// Created and dropped within one applyProxy call, so each save works with a new instance.
        /// </summary>
        private BulkProcess ld;
        /// <summary>
        /// Engine object passed to launching. The connection test and Logout read it, so both need
        /// launching to have run first. Logout sets it to null.
        /// </summary>
        private BulkProcess engine;
        public string VersionString = "";
        public bool isPrivate = false ;
        /// <summary>
        /// Default display name. It is replaced when PrivateCloud.resx has a PrivateCloud key.
        /// </summary>
        public String PrivateCloudName = "WebStorage Sync";
        public String PrivateCloudWebUrl = "https://www.cloudsync.example/";
        /// <summary>
        /// Stays empty unless Initialize finds an OpenIDUrl key, which also appends a fixed query
        /// string.
        /// </summary>
        public String PrivateOpenIDUrl = "";
        /// <summary>
        /// This is the field that launching copies into label_Version, so callers must set it
        /// before launching runs.
        /// </summary>
        public String Version_String = "";
        /// <summary>
        /// Loaded from the registry by actionConnectionTest. When it is empty, the test posts to
        /// the built-in gateway address instead.
        /// </summary>
        public String PrivateClientSGUrl="";
        /// <summary>
        /// Appended as the v query parameter of the page that actionUpgrade opens.
        /// </summary>
        public string webauth = "";
        /// <summary>
        /// Localized strings copied from the engine in launching, so that later handlers can use
        /// them after engine is cleared.
        /// </summary>
        private string MSG102 = "";
        private string MSG103 = "";
        private string MSG71 = "";
        private string MSG72 = "";
        private string MSG5 = "";
        public string MSG_ClearSettingAndLogout = "";
        /// <summary>
        /// Per-user data folder under the home directory. Initialize rebuilds it with WorkID in
        /// place of the default subfolder name. The log, temp folders and Logout cleanup all
        /// resolve paths against it, and the trailing separator lets callers append file names
        /// directly.
        /// </summary>
        string webStorageApplicationDataPath=Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + ".BRIVERIA"+Path.DirectorySeparatorChar+"BRIVERIA WebStorage" + Path.DirectorySeparatorChar;
        /// <summary>
        /// Filled only from the resx WorkID key. It names the registry subkey and the watcher
        /// process, and it is empty in the default setup.
        /// </summary>
        string WorkID = "";
        /// <summary>
        /// One-shot timer that Logout arms to end the process. It is created in launching, so
        /// Logout relies on launching having run.
        /// </summary>
        private System.Timers.Timer ExitTimer;

        /// <summary>
        /// Used when the native side creates the controller. Like the others, it runs Initialize so
        /// that private-mode settings are in place before launching.
        /// </summary>
        public PreferencesController (IntPtr handle) : base (handle)
        {
        Initialize ();
        }
        /// <summary>
        /// Used when the controller is unarchived from a nib.
        /// </summary>
        [Export ("initWithCoder:")]
        public PreferencesController (NSCoder coder) : base (coder)
        {
        Initialize ();
        }
        /// <summary>
        /// Loads the window from the nib named Preferences.
        /// </summary>
        public PreferencesController () : base ("Preferences")
        {
            Initialize ();
        }
        
     
        /// <summary>
        /// Looks for Languages/Languages/PrivateCloud.resx two directory levels above the running
        /// assembly. Its presence alone sets isPrivate. Keys are matched after trimming and
        /// lowercasing, so " workid " still matches WorkID. Values are trimmed before use. Any
        /// exception ends the scan silently, and fields read before the failure keep their new
        /// values.
        /// </summary>
        private void Initialize()
        {
        
            try
            {
                //Private setting
                string languagesPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)) + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar;
                if (File.Exists(languagesPath + "PrivateCloud.resx"))
                {
                    // Set before the file is parsed, so private mode holds even if reading the
                    // entries fails.
                    isPrivate = true;
                    ResXResourceReader reader = new ResXResourceReader(languagesPath + "PrivateCloud.resx");
                    foreach (DictionaryEntry Item in reader)
                    {
                        if (((string)Item.Key).Trim().ToLower() == "PrivateCloud".ToLower())
                        {
                            PrivateCloudName = ((string)Item.Value).Trim();
                        }
                            // WorkID moves the data folder from the default subfolder to a
                            // subfolder named after WorkID, e.g. WorkID "Team A" gives
                            // <home>/.<dir>/Team A/.
                            if (((string)Item.Key).Trim().ToLower() == "WorkID".ToLower())
                            {
                                WorkID = ((string)Item.Value).Trim();
                                webStorageApplicationDataPath=Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + ".BRIVERIA" + Path.DirectorySeparatorChar + WorkID + Path.DirectorySeparatorChar;
                            }
                        if (((string)Item.Key).Trim().ToLower() == "PrivateCloudWebUrl".ToLower())
                        {
                            PrivateCloudWebUrl = ((string)Item.Value).Trim();
                        } 
                        if (((string)Item.Key).Trim().ToLower() == "OpenIDUrl".ToLower())
                        {
                            // The OpenID URL keeps the configured base and adds a fixed query
                            // string.
                            PrivateOpenIDUrl = ((string)Item.Value).Trim() + "?proxyreturn=AWSSTART%23sAWSEND&r_mode=s";
                        } 
                    }
                    reader.Close();
                } //end of private
                
                
            }
            catch (Exception ex)
            {
                
            }

        }

        /// <summary>
        /// Hides the base Window property with one typed as the Preferences window class. The cast
        /// assumes the nib's window is of that class.
        /// </summary>
        new public Preferences Window {
            get { return (Preferences)base.Window; }
        }

        /// <summary>
        /// A checkbox state string of "0" means unchecked, which disables both credential fields.
        /// Any other state enables them.
        /// </summary>
        [Export("checkProxyPassword:")]
        void checkProxyPassword(NSButton sender)
        {
            if (sender.SelectedCell.StringValue == "0")
            {
                proxyPassword.Enabled = false;
                proxyUserID.Enabled = false;
            }
            else
            {
                proxyPassword.Enabled = true;
                proxyUserID.Enabled = true;
            }
        }

        /// <summary>
        /// Tag 0 means no limit and disables the box. Choosing the limited option always resets the
        /// box to 2000, overwriting whatever was typed.
        /// </summary>
        [Export("actionSpeedLimite:")]
        void actionSpeedLimite(NSMatrix sender)
        {
            if (sender.SelectedCell.Tag == 0)
            {
                textboxSpeed.Enabled = false;
            }
            else
            {
                textboxSpeed.StringValue = "2000";
                textboxSpeed.Enabled = true;
            }
        }
        
        /// <summary>
        /// Tag 0 means no proxy and disables all four proxy fields together. Any other tag enables
        /// them.
        /// </summary>
        [Export("changeProxySelection:")]
        void changeProxySelection(NSMatrix sender)
        {
            if (sender.SelectedCell.Tag == 0)
            {
                proxyServer.Enabled = false;
                proxyPort.Enabled = false;
                proxyUserID.Enabled = false;
                proxyPassword.Enabled = false;
            }
            else
            {
                proxyServer.Enabled = true;
                proxyPort.Enabled = true;
                proxyUserID.Enabled = true;
                proxyPassword.Enabled = true;
            }
        }

        /// <summary>
        /// Saves the upload limit first and the proxy settings second, then shows the MSG102 bubble
        /// and hides the window. If the speed text is rejected, the method returns before anything
        /// is written, so neither setting changes.
        /// </summary>
        [Export("applyProxy:")]
        void applyProxy(NSButton sender)
        {
            
            ld = new BulkProcess();
            if (labelP01_uploadspeed.SelectedCell.Tag == 0)
            { 
                ld.setProxy("UploadSpeedInKbps", "0");
            }//if
            else
            {
                int speedLimit = 0;
                try
                {
                    // IsItNumber("") is true, so an empty box reaches Int32.Parse, which throws,
                    // and the catch clears the box. Digit strings too large for Int32 (e.g.
                    // "99999999999") also throw here. "0050" parses to 50 and is stored as "50".
                    if (IsItNumber(textboxSpeed.StringValue) == false)
                    {
                        textboxSpeed.StringValue = "";
                        return;
                    }
                    else
                    {
                        speedLimit = Int32.Parse(textboxSpeed.StringValue);
                    }
                   
                }

                catch (Exception ex)
                {
                    textboxSpeed.StringValue = "";
                    ld = null;
                    return;
                }
                ld.setProxy("UploadSpeedInKbps", Convert.ToString(speedLimit));
            }//else

            // With no proxy chosen, only UseProxy=N is written, so the stored URL, port and
            // credentials remain for the next time the proxy is enabled.
            if (proxySelection.SelectedCell.Tag == 0)
            {
                ld.setProxy("UseProxy", "N");
            }
            else
            {
                ld.setProxy("ProxyUrl", proxyServer.StringValue);
                ld.setProxy("ProxyPort", proxyPort.StringValue);
                ld.setProxy("ProxyUID", proxyUserID.StringValue);
                ld.setProxy("ProxyPassword", proxyPassword.StringValue);
                // UseProxy=Y is written after the four fields it refers to.
                ld.setProxy("UseProxy", "Y");
            }
            
            ld.sendBubbleMessage(MSG102);
            ld = null;
            Window.IsVisible = false;
        }
        
        /// <summary>
        /// Sends a test post and reports the result in a modal alert titled with MSG77. A reply of
        /// "999" shows MSG105, and any other reply shows MSG104. It calls engine without a null
        /// check, so it needs launching to have run and Logout not to have cleared engine.
        /// </summary>
        [Export("actionConnectionTest:")]
        void actionConnectionTest(NSButton sender)
        {
            string strres;
           
            //Private cloud
            if (isPrivate)
            {

                try
                {
                    RegistryKey cloudKey;
                    // Registry path under HKEY_CURRENT_USER ending in WorkID. CreateSubKey creates
                    // it when missing, and a missing value reads as "". Errors are swallowed,
                    // which leaves PrivateClientSGUrl as it was.
                    string CloudPath =  "Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore" + Path.DirectorySeparatorChar + "LorraVel" + Path.DirectorySeparatorChar + WorkID;
                    cloudKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CloudPath);

                    PrivateClientSGUrl = (String)cloudKey.GetValue("serviceGatewayURL", ""); 

                    cloudKey.Close();
                    cloudKey = null;
                }
                catch
                { }
            }

            // Concat with "" turns a null URL into "", so null, empty and whitespace-only values
            // all fall back to the built-in gateway.
            if ((String.Concat("", PrivateClientSGUrl)).Trim() == "")
            {
            
                 strres = engine.postData("https://sp.gateway.example", "OSX test");
            }
            else
            {
                 strres = engine.postData(PrivateClientSGUrl, "OSX test");
            }
            if (strres == "999")
            {
             
                NSAlert a = NSAlert.WithMessage(engine.MSG77, "OK", null, null, engine.MSG105);
                a.RunModal();
            }
            else
            {
                NSAlert a = NSAlert.WithMessage(engine.MSG77, "OK", null, null, engine.MSG104);
                a.RunModal();
            }
        }


        /// <summary>
        /// Returns true only when the string contains no character outside 0-9: "123" is true,
        /// while "12a", "-5" and " 1" are false. An empty string is also true, so callers still
        /// need to handle "". A null argument makes Regex.IsMatch throw ArgumentNullException.
        /// </summary>
        public static bool IsItNumber(String inputvalue)
        {
            //Type a regular expression using the Regex collection class constructor.
            Regex RegNum = new Regex("[^0-9]");

            //Test to see whether the input string contains anything but digits.
            //If so, return "false". Otherwise, return "True"
            if (RegNum.IsMatch(inputvalue))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        
        /// <summary>
        /// Backing fields for the outlet properties below. Each getter re-reads the native outlet
        /// and caches it here, and each setter updates both the cache and the native field.
        /// </summary>
        NSTextField __mt_ExpireAt;
        NSTextField __mt_TotalSpace;
        NSTextField __mt_UsedSpace;
        NSTextField __mt_UserID;
        NSButton __mt_labelButtonConnectionTest;
        NSButton __mt_labelButtonLogout;
        NSButton __mt_labelButtonUpgrade;
        NSTextField __mt_labelP00_0;
        NSTextField __mt_labelP00_1;
        NSTextField __mt_labelP00_2;
        NSTextField __mt_labelP01_0;
        NSTextField __mt_labelP01_1;
        NSTextField __mt_labelP01_2;
        NSTextField __mt_labelP01_3;
        NSButton __mt_labelP01_apply;
        NSButton __mt_labelP01_getlog;
        NSMatrix __mt_labelP01_uploadspeed;
        NSTextField __mt_labelProxyPassword;
        NSTextField __mt_labelProxyUserName;
        NSTextField __mt_label_UserID;
        NSTextField __mt_label_Version;
        NSTextField __mt_proxyPassword;
        NSButton __mt_proxyPasswordCheck;
        NSTextField __mt_proxyPort;
        NSMatrix __mt_proxySelection;
        NSTextField __mt_proxyServer;
        NSTextField __mt_proxyUserID;
        NSTabView __mt_tabs;
        NSTextField __mt_textboxSpeed;
        NSToolbarItem __mt_toolbarItemAccount;
        NSToolbarItem __mt_toolbarItemNetwork;
        NSStepper __mt_value_P01_Stepper;
        /// <summary>
        /// Every outlet property follows this pattern. The Connect name must match the outlet name
        /// in the nib, or GetNativeField returns nothing usable.
        /// </summary>
        [Connect ("ExpireAt")]
        NSTextField ExpireAt {
            get {
                this.__mt_ExpireAt = ((NSTextField)(this.GetNativeField ("ExpireAt")));
                return this.__mt_ExpireAt;
            }
            set {
                this.__mt_ExpireAt = value;
                this.SetNativeField ("ExpireAt", value);
            }
        }
        
        [Connect ("TotalSpace")]
        NSTextField TotalSpace {
            get {
                this.__mt_TotalSpace = ((NSTextField)(this.GetNativeField ("TotalSpace")));
                return this.__mt_TotalSpace;
            }
            set {
                this.__mt_TotalSpace = value;
                this.SetNativeField ("TotalSpace", value);
            }
        }
        
        [Connect ("UsedSpace")]
        NSTextField UsedSpace {
            get {
                this.__mt_UsedSpace = ((NSTextField)(this.GetNativeField ("UsedSpace")));
                return this.__mt_UsedSpace;
            }
            set {
                this.__mt_UsedSpace = value;
                this.SetNativeField ("UsedSpace", value);
            }
        }
        
        [Connect ("UserID")]
        NSTextField UserID {
            get {
                this.__mt_UserID = ((NSTextField)(this.GetNativeField ("UserID")));
                return this.__mt_UserID;
            }
            set {
                this.__mt_UserID = value;
                this.SetNativeField ("UserID", value);
            }
        }
        
        [Connect ("labelButtonConnectionTest")]
        NSButton labelButtonConnectionTest {
            get {
                this.__mt_labelButtonConnectionTest = ((NSButton)(this.GetNativeField ("labelButtonConnectionTest")));
                return this.__mt_labelButtonConnectionTest;
            }
            set {
                this.__mt_labelButtonConnectionTest = value;
                this.SetNativeField ("labelButtonConnectionTest", value);
            }
        }
        
        [Connect ("labelButtonLogout")]
        NSButton labelButtonLogout {
            get {
                this.__mt_labelButtonLogout = ((NSButton)(this.GetNativeField ("labelButtonLogout")));
                return this.__mt_labelButtonLogout;
            }
            set {
                this.__mt_labelButtonLogout = value;
                this.SetNativeField ("labelButtonLogout", value);
            }
        }
        
        [Connect ("labelButtonUpgrade")]
        NSButton labelButtonUpgrade {
            get {
                this.__mt_labelButtonUpgrade = ((NSButton)(this.GetNativeField ("labelButtonUpgrade")));
                return this.__mt_labelButtonUpgrade;
            }
            set {
                this.__mt_labelButtonUpgrade = value;
                this.SetNativeField ("labelButtonUpgrade", value);
            }
        }
        
        [Connect ("labelP00_0")]
        NSTextField labelP00_0 {
            get {
                this.__mt_labelP00_0 = ((NSTextField)(this.GetNativeField ("labelP00_0")));
                return this.__mt_labelP00_0;
            }
            set {
                this.__mt_labelP00_0 = value;
                this.SetNativeField ("labelP00_0", value);
            }
        }
        
        [Connect ("labelP00_1")]
        NSTextField labelP00_1 {
            get {
                this.__mt_labelP00_1 = ((NSTextField)(this.GetNativeField ("labelP00_1")));
                return this.__mt_labelP00_1;
            }
            set {
                this.__mt_labelP00_1 = value;
                this.SetNativeField ("labelP00_1", value);
            }
        }
        
        [Connect ("labelP00_2")]
        NSTextField labelP00_2 {
            get {
                this.__mt_labelP00_2 = ((NSTextField)(this.GetNativeField ("labelP00_2")));
                return this.__mt_labelP00_2;
            }
            set {
                this.__mt_labelP00_2 = value;
                this.SetNativeField ("labelP00_2", value);
            }
        }
        
        [Connect ("labelP01_0")]
        NSTextField labelP01_0 {
            get {
                this.__mt_labelP01_0 = ((NSTextField)(this.GetNativeField ("labelP01_0")));
                return this.__mt_labelP01_0;
            }
            set {
                this.__mt_labelP01_0 = value;
                this.SetNativeField ("labelP01_0", value);
            }
        }
        
        [Connect ("labelP01_1")]
        NSTextField labelP01_1 {
            get {
                this.__mt_labelP01_1 = ((NSTextField)(this.GetNativeField ("labelP01_1")));
                return this.__mt_labelP01_1;
            }
            set {
                this.__mt_labelP01_1 = value;
                this.SetNativeField ("labelP01_1", value);
            }
        }
        
        [Connect ("labelP01_2")]
        NSTextField labelP01_2 {
            get {
                this.__mt_labelP01_2 = ((NSTextField)(this.GetNativeField ("labelP01_2")));
                return this.__mt_labelP01_2;
            }
            set {
                this.__mt_labelP01_2 = value;
                this.SetNativeField ("labelP01_2", value);
            }
        }
        
        [Connect ("labelP01_3")]
        NSTextField labelP01_3 {
            get {
                this.__mt_labelP01_3 = ((NSTextField)(this.GetNativeField ("labelP01_3")));
                return this.__mt_labelP01_3;
            }
            set {
                this.__mt_labelP01_3 = value;
                this.SetNativeField ("labelP01_3", value);
            }
        }
        
        [Connect ("labelP01_apply")]
        NSButton labelP01_apply {
            get {
                this.__mt_labelP01_apply = ((NSButton)(this.GetNativeField ("labelP01_apply")));
                return this.__mt_labelP01_apply;
            }
            set {
                this.__mt_labelP01_apply = value;
                this.SetNativeField ("labelP01_apply", value);
            }
        }
        
        [Connect ("labelP01_getlog")]
        NSButton labelP01_getlog {
            get {
                this.__mt_labelP01_getlog = ((NSButton)(this.GetNativeField ("labelP01_getlog")));
                return this.__mt_labelP01_getlog;
            }
            set {
                this.__mt_labelP01_getlog = value;
                this.SetNativeField ("labelP01_getlog", value);
            }
        }
        
        [Connect ("labelP01_uploadspeed")]
        NSMatrix labelP01_uploadspeed {
            get {
                this.__mt_labelP01_uploadspeed = ((NSMatrix)(this.GetNativeField ("labelP01_uploadspeed")));
                return this.__mt_labelP01_uploadspeed;
            }
            set {
                this.__mt_labelP01_uploadspeed = value;
                this.SetNativeField ("labelP01_uploadspeed", value);
            }
        }
        
        [Connect ("labelProxyPassword")]
        NSTextField labelProxyPassword {
            get {
                this.__mt_labelProxyPassword = ((NSTextField)(this.GetNativeField ("labelProxyPassword")));
                return this.__mt_labelProxyPassword;
            }
            set {
                this.__mt_labelProxyPassword = value;
                this.SetNativeField ("labelProxyPassword", value);
            }
        }
        
        [Connect ("labelProxyUserName")]
        NSTextField labelProxyUserName {
            get {
                this.__mt_labelProxyUserName = ((NSTextField)(this.GetNativeField ("labelProxyUserName")));
                return this.__mt_labelProxyUserName;
            }
            set {
                this.__mt_labelProxyUserName = value;
                this.SetNativeField ("labelProxyUserName", value);
            }
        }
        
        [Connect ("label_UserID")]
        NSTextField label_UserID {
            get {
                this.__mt_label_UserID = ((NSTextField)(this.GetNativeField ("label_UserID")));
                return this.__mt_label_UserID;
            }
            set {
                this.__mt_label_UserID = value;
                this.SetNativeField ("label_UserID", value);
            }
        }
        
        [Connect ("label_Version")]
        NSTextField label_Version {
            get {
                this.__mt_label_Version = ((NSTextField)(this.GetNativeField ("label_Version")));
                return this.__mt_label_Version;
            }
            set {
                this.__mt_label_Version = value;
                this.SetNativeField ("label_Version", value);
            }
        }
        
        [Connect ("proxyPassword")]
        NSTextField proxyPassword {
            get {
                this.__mt_proxyPassword = ((NSTextField)(this.GetNativeField ("proxyPassword")));
                return this.__mt_proxyPassword;
            }
            set {
                this.__mt_proxyPassword = value;
                this.SetNativeField ("proxyPassword", value);
            }
        }
        
        [Connect ("proxyPasswordCheck")]
        NSButton proxyPasswordCheck {
            get {
                this.__mt_proxyPasswordCheck = ((NSButton)(this.GetNativeField ("proxyPasswordCheck")));
                return this.__mt_proxyPasswordCheck;
            }
            set {
                this.__mt_proxyPasswordCheck = value;
                this.SetNativeField ("proxyPasswordCheck", value);
            }
        }
        
        [Connect ("proxyPort")]
        NSTextField proxyPort {
            get {
                this.__mt_proxyPort = ((NSTextField)(this.GetNativeField ("proxyPort")));
                return this.__mt_proxyPort;
            }
            set {
                this.__mt_proxyPort = value;
                this.SetNativeField ("proxyPort", value);
            }
        }
        
        [Connect ("proxySelection")]
        NSMatrix proxySelection {
            get {
                this.__mt_proxySelection = ((NSMatrix)(this.GetNativeField ("proxySelection")));
                return this.__mt_proxySelection;
            }
            set {
                this.__mt_proxySelection = value;
                this.SetNativeField ("proxySelection", value);
            }
        }
        
        [Connect ("proxyServer")]
        NSTextField proxyServer {
            get {
                this.__mt_proxyServer = ((NSTextField)(this.GetNativeField ("proxyServer")));
                return this.__mt_proxyServer;
            }
            set {
                this.__mt_proxyServer = value;
                this.SetNativeField ("proxyServer", value);
            }
        }
        
        [Connect ("proxyUserID")]
        NSTextField proxyUserID {
            get {
                this.__mt_proxyUserID = ((NSTextField)(this.GetNativeField ("proxyUserID")));
                return this.__mt_proxyUserID;
            }
            set {
                this.__mt_proxyUserID = value;
                this.SetNativeField ("proxyUserID", value);
            }
        }
        
        [Connect ("tabs")]
        NSTabView tabs {
            get {
                this.__mt_tabs = ((NSTabView)(this.GetNativeField ("tabs")));
                return this.__mt_tabs;
            }
            set {
                this.__mt_tabs = value;
                this.SetNativeField ("tabs", value);
            }
        }
        
        [Connect ("textboxSpeed")]
        NSTextField textboxSpeed {
            get {
                this.__mt_textboxSpeed = ((NSTextField)(this.GetNativeField ("textboxSpeed")));
                return this.__mt_textboxSpeed;
            }
            set {
                this.__mt_textboxSpeed = value;
                this.SetNativeField ("textboxSpeed", value);
            }
        }
        
        [Connect ("toolbarItemAccount")]
        NSToolbarItem toolbarItemAccount {
            get {
                this.__mt_toolbarItemAccount = ((NSToolbarItem)(this.GetNativeField ("toolbarItemAccount")));
                return this.__mt_toolbarItemAccount;
            }
            set {
                this.__mt_toolbarItemAccount = value;
                this.SetNativeField ("toolbarItemAccount", value);
            }
        }
        
        [Connect ("toolbarItemNetwork")]
        NSToolbarItem toolbarItemNetwork {
            get {
                this.__mt_toolbarItemNetwork = ((NSToolbarItem)(this.GetNativeField ("toolbarItemNetwork")));
                return this.__mt_toolbarItemNetwork;
            }
            set {
                this.__mt_toolbarItemNetwork = value;
                this.SetNativeField ("toolbarItemNetwork", value);
            }
        }
        
        [Connect ("value_P01_Stepper")]
        NSStepper value_P01_Stepper {
            get {
                this.__mt_value_P01_Stepper = ((NSStepper)(this.GetNativeField ("value_P01_Stepper")));
                return this.__mt_value_P01_Stepper;
            }
            set {
                this.__mt_value_P01_Stepper = value;
                this.SetNativeField ("value_P01_Stepper", value);
            }
        }
        
        /// <summary>
        /// Must be called before the window is used. It arms nothing yet: it only creates the exit
        /// timer disabled, with a 10 ms interval. It then stores the engine, sets every localized
        /// caption, fills the account and network tabs from the engine, and shows the first tab.
        /// Private mode hides the upgrade button.
        /// </summary>
        public void launching(BulkProcess ld2)
        {
            ExitTimer = new System.Timers.Timer();
            // Elapsed fires on a thread-pool thread, because no synchronizing object is set.
            ExitTimer.Elapsed += new ElapsedEventHandler(ExitTimer_Tick);
            ExitTimer.Interval = 10;
            ExitTimer.Enabled = false;
            
            engine = ld2;
            Window.Title          = ld2.MSG34;
            label_UserID.StringValue = ld2.MSG_WebStorageID;
            labelButtonLogout.Title   = ld2.MSG24;
            labelButtonUpgrade.Title  = ld2.MSG82;
            labelP00_0.StringValue    = ld2.MSG25;
            labelP00_1.StringValue    = ld2.MSG26;
            labelP00_2.StringValue    = ld2.MSG27;
            labelP01_0.StringValue    = ld2.MSG61;
            labelP01_1.StringValue    = ld2.MSG62;
            labelP01_2.StringValue    = ld2.MSG63;
            labelP01_3.StringValue    = ld2.MSG86;
            labelP01_apply.Title      = ld2.MSG69;
            proxySelection.Cells[0].Title = ld2.MSG67;
            proxySelection.Cells[1].Title = ld2.MSG68;
            labelP01_uploadspeed.Cells[0].Title = ld2.MSG30;
            labelP01_uploadspeed.Cells[1].Title = ld2.MSG70;
            toolbarItemAccount.Label    = ld2.MSG75;
            toolbarItemNetwork.Label    = ld2.MSG76;
            labelProxyUserName.StringValue     = ld2.MSG80;
            labelProxyPassword.StringValue     = ld2.MSG14;
            labelButtonConnectionTest.Title = ld2.MSG77;
            labelP01_getlog.Title           = ld2.MSG83;
            // These copies survive after Logout sets engine to null.
            MSG102        = ld2.MSG102;
            MSG103        = ld2.MSG103;
            MSG71        = ld2.MSG71;
            MSG72        = ld2.MSG72;
            MSG_ClearSettingAndLogout = ld2.MSG_ClearSettingAndLogout;

            if (isPrivate)
            { 
                labelButtonUpgrade.Hidden = true;
            }
            // The window is made visible and key before the fields are filled, then raised again
            // with OrderFrontRegardless at the end.
            Window.IsVisible = true;
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            Window.MakeKeyAndOrderFront (this);
            
            if (ld2 != null)
            {
                // Account fields and the logout button appear only when a password is stored.
                // Otherwise the logout button is hidden and these fields keep their nib contents.
                if (ld2.userPassword != "")
                {
                    UserID.StringValue = ld2.userID;

                    // Quotas above 1000000 show the fixed MSG79 text instead of a formatted size.
                    if (ld2.packageQuota > 1000000)
                    {
                     TotalSpace.StringValue = ld2.MSG79;
                    }
                    else
                    {
                        TotalSpace.StringValue = ld2.SizeStrFromMBLength(ld2.packageQuota);
                    }  
                    UsedSpace.StringValue  = ld2.SizeStrFromMBLength(ld2.usedQuota);

 
                    
                    int expyear = 0;
                    try
                    {
                        // The year comes from the text before the first '-'. The date part is the
                        // text before the first space, rejoined with '/', so "Y-M-D hh:mm" is
                        // shown as "Y/M/D". The year is parsed before ExpireAt is set, so a
                        // non-numeric year leaves ExpireAt untouched.
                        expyear = Convert.ToInt32(ld2.expireDateString.Split('-')[0]);
                        String tmpexpirestring = ld2.expireDateString.Split(' ')[0];
                        ExpireAt.StringValue = tmpexpirestring.Split('-')[0] + "/" + tmpexpirestring.Split('-')[1] + "/" + tmpexpirestring.Split('-')[2];
                    }
                    catch
                    {
                        // A date that cannot be parsed, or has fewer than three '-' parts, is
                        // given year 2110. That passes the check below, so the expiry text and its
                        // label are blanked instead of showing a partial value.
                        expyear = 2110;
                    }

                   

                    // Any year above 2060, whether parsed or the fallback, hides both the expiry
                    // value and its caption.
                    if (expyear > 2060)
                    {
                        ExpireAt.StringValue = "";
                        labelP00_2.StringValue = "";
                    }

                  labelButtonLogout.Hidden = false;
                }
                else
                {
                    labelButtonLogout.Hidden = true;
                }//else
                
                //loading proxy settings....
                 if (ld2.getProxy("UseProxy") == "Y")
                {
                    proxyServer.StringValue = ld2.getProxy("ProxyUrl");
                    proxyPort.Enabled = true;
                    proxyServer.Enabled = true;
                    proxyUserID.Enabled = true;
                    proxyPassword.Enabled = true;
                    proxyPort.StringValue = ld2.getProxy("ProxyPort");
            

                    proxySelection.SelectCellWithTag(1);

                    if (ld2.getProxy("ProxyUID") != "")
                    {
                        proxyUserID.StringValue = ld2.getProxy("ProxyUID");
                        proxyPassword.StringValue = ld2.getProxy("ProxyPassword");
                    }
                }//if
                 else
                 {
                     proxyPort.Enabled = false;
                     proxyServer.Enabled = false;
                     proxyUserID.Enabled = false;
                     proxyPassword.Enabled = false;
                     proxySelection.SelectCellWithTag(0);

                     // With the proxy off, the port is cleared only when the server field is
                     // blank.
                     if (proxyServer.StringValue.Trim() == "")
                     {
                         proxyPort.StringValue = "";
                     }
                    
                 }//else

                // "0", null and "" all mean unlimited: tag 0, empty box, box disabled.
                if ( ld2.getProxy("UploadSpeedInKbps")== "0" || ld2.getProxy("UploadSpeedInKbps") == null || ld2.getProxy("UploadSpeedInKbps") == "")
                {
                    labelP01_uploadspeed.SelectCellWithTag(0);
                    textboxSpeed.Enabled = false;
                    textboxSpeed.StringValue = "";
                }
                else
                {
                    labelP01_uploadspeed.SelectCellWithTag(1);
                    // The stored value goes through Int32, so "0050" is shown as "50". A
                    // non-numeric stored value makes Convert.ToInt32 throw out of launching.
                    Int32 speedLimit = Convert.ToInt32(ld2.getProxy("UploadSpeedInKbps"));
                        textboxSpeed.StringValue = Convert.ToString (speedLimit);
                    textboxSpeed.Enabled = true;
                    
                }//else
            }//if
            
            label_Version.StringValue = Version_String;
            tabs.SelectAt(0);	
            Window.OrderFrontRegardless();
            
        }

        /// <summary>
        /// Toolbar item tag 0 selects the first tab, and any other tag selects the second.
        /// </summary>
        [Export("toolbarAction:")]
        void toolbarAction(NSToolbarItem sender)
        {
            if (sender.Tag == 0)
            {
                tabs.SelectAt(0);	
            }
            else
            {
                tabs.SelectAt(1);	
            }

        }
        /// <summary>
        /// Opens log.txt from the data folder with /usr/bin/open. The path is wrapped in quotes so
        /// that folder names with spaces, such as a WorkID of "Team A", stay one argument. The
        /// process is started without being waited on.
        /// </summary>
        [Export("actionGetLog:")]
        void actionGetLog(NSButton sender)
        {

	        ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "/usr/bin/open";
            psi.Arguments = "\"" + webStorageApplicationDataPath + "log.txt\"";
            psi.UseShellExecute = false;
            Process.Start(psi);

        }
       
        /// <summary>
        /// The timer is disabled first because System.Timers.Timer repeats by default.
        /// Environment.Exit(0) then ends the whole process from the timer thread.
        /// </summary>
        private void ExitTimer_Tick(object sender,System.Timers.ElapsedEventArgs e)
        {
         
            ExitTimer.Enabled = false;
           Environment.Exit(0);
        }
        /// <summary>
        /// Copies the stepper's current value into the speed box as text.
        /// </summary>
        [Export("actionStepper:")]
        void actionStepper(NSStepper sender)
        {
            textboxSpeed.StringValue = value_P01_Stepper.StringValue;
        }

        /// <summary>
        /// Opens the pricing page in the default handler with webauth as the v parameter. webauth
        /// is inserted as it stands, without escaping.
        /// </summary>
        [Export("actionUpgrade:")]
        void actionUpgrade(NSButton sender)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "/usr/bin/open";
            psi.Arguments = "https://service.cloudsync.example/pricing/?v=" + webauth;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        /// <summary>
        /// Runs killall with the given name and does not wait for it. Because Arguments is split on
        /// whitespace, a name with spaces would become several arguments.
        /// </summary>
        private void KillProcess(string processName)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "killall";
            psi.Arguments = processName;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        /// <summary>
        /// Shows a modal alert titled MSG109 with buttons MSG72, MSG71 and
        /// MSG_ClearSettingAndLogout, and MSG103 as the detail text. The first button logs out. The
        /// third logs out and also resets first-run state and deletes the temp folders. The second
        /// button has no handler here. Both logout paths end by arming ExitTimer, so the app quits
        /// about 10 ms later.
        /// </summary>
        [Export("Logout:")]
        void Logout(NSButton sender)
        {
            
            try
            {
                NSAlert a = NSAlert.WithMessage(engine.MSG109, MSG72, MSG71, MSG_ClearSettingAndLogout, MSG103);
                a.Buttons[0].Activated += delegate
                { 
                    // The token has to be cleared while UserID still holds the account name,
                    // because setTokenString builds its registry path from that field.
                    setTokenString("");
                    engine.setSystemValue("A2", "USERPASSWORD", "");
                    if (!string.IsNullOrEmpty(WorkID))
                    {
                        // Spaces in WorkID become underscores so that the watcher name reaches
                        // killall as one argument, e.g. "Team A" targets AWSWatcherTeam_A.
                        KillProcess("AWSWatcher" + WorkID.Replace(" ", "_"));
                    }
                    else
                    {
                        KillProcess("AWSWatcher");
                    }
                    // Dropping engine comes after its last use in this handler. After this, the
                    // connection test and Logout can no longer use it.
                    engine = null;
                    Window.IsVisible = false;
                    ExitTimer.Enabled = true;
                };
                a.Buttons[2].Activated += delegate
                {
                    // setOOBEHadRun runs first, while engine is still set. This handler clears
                    // engine further down.
                    engine.setOOBEHadRun(false);
                    setTokenString("");
                    engine.setSystemValue("A2", "USERPASSWORD", "");
                    if (!string.IsNullOrEmpty(WorkID))
                    {
                        KillProcess("AWSWatcher" + WorkID.Replace(" ", "_"));
                    }
                    else
                    {
                        KillProcess("AWSWatcher");
                    }
                    engine = null;
                    // The four folders are deleted recursively, each only if it exists, and before
                    // the exit timer is armed, so the deletes finish before the process ends.
                    Window.IsVisible = false;

                    //remove download temp folder
                    if (System.IO.Directory.Exists(webStorageApplicationDataPath + "aws"))
                        System.IO.Directory.Delete(webStorageApplicationDataPath + "aws", true);
                    if (System.IO.Directory.Exists(webStorageApplicationDataPath + "TempDownload"))
                        System.IO.Directory.Delete(webStorageApplicationDataPath + "TempDownload", true);
                    if (System.IO.Directory.Exists(webStorageApplicationDataPath + "TempUpload"))
                        System.IO.Directory.Delete(webStorageApplicationDataPath + "TempUpload", true);
                    if (System.IO.Directory.Exists(webStorageApplicationDataPath + "UNIQUE"))
                        System.IO.Directory.Delete(webStorageApplicationDataPath + "UNIQUE", true);

                    ExitTimer.Enabled = true;
                };
            
                a.RunModal();
            }
            catch
            {

            }

        }
        
        /// <summary>
        /// Writes the Token value under the WorkID registry path plus a subkey named after the
        /// UserID field text. An empty inTokenString clears the stored token. Any registry error is
        /// swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        private void setTokenString(string inTokenString)
        {
            
           
                        try
                        {
                            RegistryKey tokenKey;
                            string CloudPath = "Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore" + Path.DirectorySeparatorChar + "LorraVel" + Path.DirectorySeparatorChar + WorkID;
                            tokenKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CloudPath + Path.DirectorySeparatorChar + UserID.StringValue);
                            tokenKey.SetValue("Token", inTokenString);
                            tokenKey.Close();
                            tokenKey = null;
                        }

                        catch
                        {}
                   
        }//
        
        private void OnExit (object o, EventArgs args)
        {
        }
    }
}
