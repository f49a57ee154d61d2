/*
 * Drives a macOS menu-bar client. It builds the status-bar item and its menu, polls shared
 * registry values once a second to animate the icon and to detect when a new login is needed, and
 * walks the user through login, sign-up and first-run setup in a tabbed window. At startup an
 * optional PrivateCloud.resx in the bundle switches to a private deployment, which changes the
 * registry root, the data folder, the URLs and the visible menu items. Both the password form and
 * the OpenID web view, whose final URL carries a token between AWSSTART and AWSEND, go through
 * loginProcess, and its status code picks the next tab. Most user state, localized MSG strings and
 * web calls live in a BulkProcess instance (ld2), which shares the status item, icons and menu
 * items with this controller and is rebuilt after setup. External actions run through open,
 * osascript, killall and a bundled SetFileIcon tool.
 */
using System;
using System.Drawing;
using MonoMac.Foundation;
using MonoMac.AppKit;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Resources;
using RalvoRio.Lorravel;
using System.Web;
using MonoMac.WebKit;
using MonoMac.Growl;
using MonoMac.ObjCRuntime;
using Obsaza.Utility;

namespace FenbeTec
{
	/// <summary>
	/// Registered under this Objective-C name so the MainWindow nib can create and connect it. All
	/// three constructors funnel into Initialize, whose status-bar setup runs only while the static
	/// _statusItem is still null.
	/// </summary>
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Created on the first use of the settings menu and then kept; later uses only refresh its
		/// version fields before calling launching.
		/// </summary>
		PreferencesController preferencesController;
        /// <summary>
        /// Holds login values, localized MSG strings and settings access. Initialize creates it,
        /// OOBEEndAction swaps in a new one, and the exit path sets it to null before the process
        /// ends.
        /// </summary>
        public BulkProcess ld2;
		public string VersionString = "";
        /// <summary>
        /// True only when the bundle contains Languages/Languages/PrivateCloud.resx. It hides the
        /// support and referral menu entries, hides the create-account and forgot-password buttons,
        /// and enables the user-ID suffix and gateway probing.
        /// </summary>
        public bool isPrivate = false;
        /// <summary>
        /// Product name used as the status-item tooltip, the alert title and the About text; the
        /// PrivateCloud key of the resx overrides it.
        /// </summary>
        public string PrivateCloudName = "WebStorage";
        public string PrivateCloudWebUrl = "";        
        public string PrivateClientDomain = "";
        public string PrivateClientBrand = "";
        public string PrivateClientAuthdomain = "";
        public string PrivateClientSharedUrl = "";
        public string PrivateClientResxSGUrl = "";
        public string PrivateClientMySyncFolderPath = "";       
        /// <summary>
        /// Set from the resx SG_Url_Input key, where only the exact trimmed value YES turns it on.
        /// When on, the login form shows the gateway field and loginProcess builds the gateway URL
        /// from what the user typed.
        /// </summary>
        public bool isPrivateUserInputSG = false;
        public string PrivateUidSuffix = "";
        public string PrivateUpdateRssUrl = "";
        public string PrivateUpdateDownloadUrl = "";
        
        /// <summary>
        /// When it is non-empty after trimming, login happens in the web view on tab 9 instead of
        /// the password form. Initialize stores it with a proxyreturn query already appended.
        /// </summary>
        public string PrivateOpenIDUrl = "";
        /// <summary>
        /// User ID returned by a successful OpenID login. OOBEEndAction gives it to the rebuilt ld2
        /// as both ID and password.
        /// </summary>
        public string PrivateOpenIDUserID = "";
        /// <summary>
        /// Set only by a resx Pass_SSL_ERROR value of YES, and passed to the authentication object
        /// on each login; no path in this class sets it back to false.
        /// </summary>
        bool pass_SSL = false;
        /// <summary>
        /// Read from the resx WorkID key. It scopes the registry path, the data folder, the
        /// password key and the watcher process name that exit kills.
        /// </summary>
        string WorkID="";
		/// <summary>
		/// Derived in Initialize by encrypting a fixed label with WorkID as the key, so it is the
		/// same on every run for the same WorkID. UITimer_Tick uses it to read the saved value A2
		/// through ld2.
		/// </summary>
		string passwordKey = "";
        /// <summary>
        /// Folder that holds log.txt. Initialize replaces the fixed subfolder with one named after
        /// WorkID for private builds, and loginProcess passes the folder to the authentication
        /// object.
        /// </summary>
        string webStorageApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					 + ".BRIVERIA" + Path.DirectorySeparatorChar
					 + "BRIVERIA WebStorage" + Path.DirectorySeparatorChar;
		/// <summary>
		/// Registry root shared by this controller, ld2 and the authentication object. Per-user
		/// settings sit below it at &lt;userID&gt;/BackupSetting and &lt;userID&gt;/Stat, and
		/// gateway values sit at the root.
		/// </summary>
		string lorravelKeyPath = "Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore" + Path.DirectorySeparatorChar + "LorraVel";
		/// <summary>
		/// Static, so only the first controller instance in the process builds the status item,
		/// menus, timers and ld2; later instances skip that whole block.
		/// </summary>
		static NSStatusItem _statusItem;
		NSApplication NSApp = NSApplication.SharedApplication ;
		NSMenu menu;
		/// <summary>
		/// All menu items are created once in Initialize. Login state is shown by switching their
		/// Hidden flags rather than by adding or removing items.
		/// </summary>
		NSMenuItem exitMenu, openFolderMenu, settingMenu, quotaMenu, NowFileMenu, gotoWebMenu
			, aboutMenu, recentMenu, upgradeMenu, supportMenu, pauseMenu, referalMenu, loginMenu
			,toolTipMenu,shareMenu,UpdateMenu;
		/// <summary>
		/// syncingImage through syncing4Image form a four-frame animation that UITimer_Tick steps
		/// through. initImage marks paused or logged-out, and nonetworkImage marks a failed gateway
		/// probe.
		/// </summary>
		NSImage idleImage,syncingImage,syncing2Image,syncing3Image,syncing4Image,initImage,nonetworkImage;
		/// <summary>
		/// Fires every second. Each tick disables the timer first and re-enables it only as its
		/// last step, so ticks never overlap, and a tick that returns early stops polling until a
		/// login path enables it again.
		/// </summary>
		System.Timers.Timer UITimer = null;
		/// <summary>
		/// Calls Environment.Exit about 10 ms after being enabled, so the exit runs from a timer
		/// thread rather than inside the menu or alert handler that enabled it.
		/// </summary>
		System.Timers.Timer ExitTimer = null;
		/// <summary>
		/// Created by buttonOOBE02 with a 200 ms period to keep the two path controls in step while
		/// the sync-folder tab is shown. OOBEEndAction stops it and sets it to null.
		/// </summary>
		System.Timers.Timer PathSelTimer = null;
		/// <summary>
		/// Guards every check and replacement of PathSelTimer. Its Elapsed handler runs on a pool
		/// thread while the UI thread creates, disposes or clears the timer.
		/// </summary>
		object PathSelLock = new object();
		/// <summary>
		/// Kept so that each place that attaches a new FinishedLoad handler can first detach the
		/// previous one. Without that, each prompt would add another handler, and loginProcess
		/// would run several times per page load.
		/// </summary>
		EventHandler<WebFrameEventArgs> openIDFinishedLoad = null;
		/// <summary>
		/// Path of the sync folder being chosen. loginProcess, buttonOOBE02 and the path handlers
		/// write it; OOBEEndAction reads the control again before saving.
		/// </summary>
		string SelPath = "";

		#region Outlets
		/// <summary>
		/// Backing fields for the nib outlets below; each property getter refreshes its field from
		/// the native object on every access.
		/// </summary>
		NSImageView __mt_L02Image;
		NSImageView __mt_R01Image;
		NSImageView __mt_R02Image;
		NSTextField __mt_WebStorageIDLabel;
		NSButton __mt_buttonEDM;
		NSButton __mt_buttonEULA;
		NSButton __mt_buttonL01_forget;
		NSButton __mt_buttonL02_OK;
		NSButton __mt_buttonL02_sendemail;
		NSButton __mt_buttonR01_2;
		NSButton __mt_buttonR01_3;
		NSButton __mt_buttonR02_back;
		NSButton __mt_buttonR02_confirm;
		NSButton __mt_button_L01createanaccount;
		NSButton __mt_button_OOBE_MySyncFolder_N;
		NSButton __mt_button_OOBE_MySyncFolder_P;
		NSButton __mt_checkBoxEDM;
		NSTextField __mt_lab_Path;
		NSButton __mt_labelButtonOB00_0;
		NSButton __mt_labelButtonOB00_1;
		NSButton __mt_labelButtonOB01_0;
		NSButton __mt_labelButtonOB01_1;
		NSButton __mt_labelButtonOB02_0;
		NSButton __mt_labelButtonOB02_1;
		NSButton __mt_labelButtonSeeEULA;
		NSTextField __mt_labelCheckEULA;
		NSTextField __mt_labelL02_0;
		NSTextField __mt_labelL02_1;
		NSTextField __mt_labelL02_2;
		NSTextField __mt_labelL02_3;
		NSButton __mt_labelLogin;
		NSTextField __mt_labelOB00_1;
		NSTextField __mt_labelOB00_2;
		NSTextField __mt_labelOB00_3;
		NSTextField __mt_labelOB01_0;
		NSTextField __mt_labelOB01_1;
		NSTextField __mt_labelOB02_0;
		NSTextField __mt_labelOB02_1;
		NSTextField __mt_labelOB03_0;
		NSTextField __mt_labelOB03_1;
		NSTextField __mt_labelOB03_2;
		NSTextField __mt_labelPassword;
		NSTextField __mt_labelR01_0;
		NSTextField __mt_labelR01_1;
		NSTextField __mt_labelR01_2;
		NSTextField __mt_labelR01_3;
		NSTextField __mt_labelR01_4;
		NSTextField __mt_labelR01_5;
		NSTextField __mt_labelR01_6;
		NSTextField __mt_labelR01_7;
		NSTextField __mt_labelR02_0;
		NSTextField __mt_labelR02_1;
		NSTextField __mt_labelR02_2;
		NSTextField __mt_labelR02_3;
		NSTextField __mt_labelR02_4;
		NSTextField __mt_labelL01_SG;
		NSTextField __mt_labelL01_OTP;
		NSTextField __mt_labelUserID;
		NSTextField __mt_labelWelcome;
		NSTextField __mt_label_OOBE_MySyncFolder_Cap;
		NSTextField __mt_label_OOBE_MySyncFolder_Text;
		NSImageView __mt_loginBackgroundImage;
		NSImageView __mt_oobe00Image;
		NSImageView __mt_oobe01Image;
		NSImageView __mt_oobe02Image;
		NSImageView __mt_oobe03Image;
		NSImageView __mt_oobeMySyncFolderImage;
		NSPathControl __mt_pathSel_Sel;
		NSPathControl __mt_pathSel_Show;
		NSImageView __mt_pic01;
		NSImageView __mt_pic02;
		NSTextField __mt_signSG;
		NSTextField __mt_signUPID;
		NSTextField __mt_signUPPASSWORD;
		NSTextField __mt_signUPPASSWORD2;
		NSTabView __mt_tabs;
		NSTextField __mt_textboxOB03_0;
		NSTextField __mt_userID;
		NSTextField __mt_userPassword;
		NSTextField __mt_textboxL01_OTP;
		NSImageView __mt_imageL01_Captcha;
		WebView __mt_webview_OpenId;

		/// <summary>
		/// Every outlet property follows this pattern. The getter fetches the connected native view
		/// by its nib name and caches it in the __mt_ field, and the setter writes both; the
		/// Connect string must match the nib outlet name exactly.
		/// </summary>
		[Connect ("L02Image")]
		NSImageView L02Image {
			get { __mt_L02Image = (NSImageView)GetNativeField ("L02Image"); return __mt_L02Image; }
			set { __mt_L02Image = value; SetNativeField ("L02Image", value); }
		}
		[Connect ("R01Image")]
		NSImageView R01Image {
			get { __mt_R01Image = (NSImageView)GetNativeField ("R01Image"); return __mt_R01Image; }
			set { __mt_R01Image = value; SetNativeField ("R01Image", value); }
		}
		[Connect ("R02Image")]
		NSImageView R02Image {
			get { __mt_R02Image = (NSImageView)GetNativeField ("R02Image"); return __mt_R02Image; }
			set { __mt_R02Image = value; SetNativeField ("R02Image", value); }
		}
		[Connect ("WebStorageIDLabel")]
		NSTextField WebStorageIDLabel {
			get { __mt_WebStorageIDLabel = (NSTextField)GetNativeField ("WebStorageIDLabel"); return __mt_WebStorageIDLabel; }
			set { __mt_WebStorageIDLabel = value; SetNativeField ("WebStorageIDLabel", value); }
		}
		[Connect ("buttonEDM")]
		NSButton buttonEDM {
			get { __mt_buttonEDM = (NSButton)GetNativeField ("buttonEDM"); return __mt_buttonEDM; }
			set { __mt_buttonEDM = value; SetNativeField ("buttonEDM", value); }
		}
		[Connect ("buttonEULA")]
		NSButton buttonEULA {
			get { __mt_buttonEULA = (NSButton)GetNativeField ("buttonEULA"); return __mt_buttonEULA; }
			set { __mt_buttonEULA = value; SetNativeField ("buttonEULA", value); }
		}
		[Connect ("buttonL01_forget")]
		NSButton buttonL01_forget {
			get { __mt_buttonL01_forget = (NSButton)GetNativeField ("buttonL01_forget"); return __mt_buttonL01_forget; }
			set { __mt_buttonL01_forget = value; SetNativeField ("buttonL01_forget", value); }
		}
		[Connect ("buttonL02_OK")]
		NSButton buttonL02_OK {
			get { __mt_buttonL02_OK = (NSButton)GetNativeField ("buttonL02_OK"); return __mt_buttonL02_OK; }
			set { __mt_buttonL02_OK = value; SetNativeField ("buttonL02_OK", value); }
		}
		[Connect ("buttonL02_sendemail")]
		NSButton buttonL02_sendemail {
			get { __mt_buttonL02_sendemail = (NSButton)GetNativeField ("buttonL02_sendemail"); return __mt_buttonL02_sendemail; }
			set { __mt_buttonL02_sendemail = value; SetNativeField ("buttonL02_sendemail", value); }
		}
		[Connect ("buttonR01_2")]
		NSButton buttonR01_2 {
			get { __mt_buttonR01_2 = (NSButton)GetNativeField ("buttonR01_2"); return __mt_buttonR01_2; }
			set { __mt_buttonR01_2 = value; SetNativeField ("buttonR01_2", value); }
		}
		[Connect ("buttonR01_3")]
		NSButton buttonR01_3 {
			get { __mt_buttonR01_3 = (NSButton)GetNativeField ("buttonR01_3"); return __mt_buttonR01_3; }
			set { __mt_buttonR01_3 = value; SetNativeField ("buttonR01_3", value); }
		}
		[Connect ("buttonR02_back")]
		NSButton buttonR02_back {
			get { __mt_buttonR02_back = (NSButton)GetNativeField ("buttonR02_back"); return __mt_buttonR02_back; }
			set { __mt_buttonR02_back = value; SetNativeField ("buttonR02_back", value); }
		}
		[Connect ("buttonR02_confirm")]
		NSButton buttonR02_confirm {
			get { __mt_buttonR02_confirm = (NSButton)GetNativeField ("buttonR02_confirm"); return __mt_buttonR02_confirm; }
			set { __mt_buttonR02_confirm = value; SetNativeField ("buttonR02_confirm", value); }
		}
		[Connect ("button_L01createanaccount")]
		NSButton button_L01createanaccount {
			get { __mt_button_L01createanaccount = (NSButton)GetNativeField ("button_L01createanaccount"); return __mt_button_L01createanaccount; }
			set { __mt_button_L01createanaccount = value; SetNativeField ("button_L01createanaccount", value); }
		}
		[Connect ("button_OOBE_MySyncFolder_N")]
		NSButton button_OOBE_MySyncFolder_N {
			get { __mt_button_OOBE_MySyncFolder_N = (NSButton)GetNativeField ("button_OOBE_MySyncFolder_N"); return __mt_button_OOBE_MySyncFolder_N; }
			set { __mt_button_OOBE_MySyncFolder_N = value; SetNativeField ("button_OOBE_MySyncFolder_N", value); }
		}
		[Connect ("button_OOBE_MySyncFolder_P")]
		NSButton button_OOBE_MySyncFolder_P {
			get { __mt_button_OOBE_MySyncFolder_P = (NSButton)GetNativeField ("button_OOBE_MySyncFolder_P"); return __mt_button_OOBE_MySyncFolder_P; }
			set { __mt_button_OOBE_MySyncFolder_P = value; SetNativeField ("button_OOBE_MySyncFolder_P", value); }
		}
		[Connect ("checkBoxEDM")]
		NSButton checkBoxEDM {
			get { __mt_checkBoxEDM = (NSButton)GetNativeField ("checkBoxEDM"); return __mt_checkBoxEDM; }
			set { __mt_checkBoxEDM = value; SetNativeField ("checkBoxEDM", value); }
		}
		[Connect ("lab_Path")]
		NSTextField lab_Path {
			get { __mt_lab_Path = (NSTextField)GetNativeField ("lab_Path"); return __mt_lab_Path; }
			set { __mt_lab_Path = value; SetNativeField ("lab_Path", value); }
		}
		[Connect ("labelButtonOB00_0")]
		NSButton labelButtonOB00_0 {
			get { __mt_labelButtonOB00_0 = (NSButton)GetNativeField ("labelButtonOB00_0"); return __mt_labelButtonOB00_0; }
			set { __mt_labelButtonOB00_0 = value; SetNativeField ("labelButtonOB00_0", value); }
		}
		[Connect ("labelButtonOB00_1")]
		NSButton labelButtonOB00_1 {
			get { __mt_labelButtonOB00_1 = (NSButton)GetNativeField ("labelButtonOB00_1"); return __mt_labelButtonOB00_1; }
			set { __mt_labelButtonOB00_1 = value; SetNativeField ("labelButtonOB00_1", value); }
		}
		[Connect ("labelButtonOB01_0")]
		NSButton labelButtonOB01_0 {
			get { __mt_labelButtonOB01_0 = (NSButton)GetNativeField ("labelButtonOB01_0"); return __mt_labelButtonOB01_0; }
			set { __mt_labelButtonOB01_0 = value; SetNativeField ("labelButtonOB01_0", value); }
		}
		[Connect ("labelButtonOB01_1")]
		NSButton labelButtonOB01_1 {
			get { __mt_labelButtonOB01_1 = (NSButton)GetNativeField ("labelButtonOB01_1"); return __mt_labelButtonOB01_1; }
			set { __mt_labelButtonOB01_1 = value; SetNativeField ("labelButtonOB01_1", value); }
		}
		[Connect ("labelButtonOB02_0")]
		NSButton labelButtonOB02_0 {
			get { __mt_labelButtonOB02_0 = (NSButton)GetNativeField ("labelButtonOB02_0"); return __mt_labelButtonOB02_0; }
			set { __mt_labelButtonOB02_0 = value; SetNativeField ("labelButtonOB02_0", value); }
		}
		[Connect ("labelButtonOB02_1")]
		NSButton labelButtonOB02_1 {
			get { __mt_labelButtonOB02_1 = (NSButton)GetNativeField ("labelButtonOB02_1"); return __mt_labelButtonOB02_1; }
			set { __mt_labelButtonOB02_1 = value; SetNativeField ("labelButtonOB02_1", value); }
		}
		[Connect ("labelButtonSeeEULA")]
		NSButton labelButtonSeeEULA {
			get { __mt_labelButtonSeeEULA = (NSButton)GetNativeField ("labelButtonSeeEULA"); return __mt_labelButtonSeeEULA; }
			set { __mt_labelButtonSeeEULA = value; SetNativeField ("labelButtonSeeEULA", value); }
		}
		[Connect ("labelCheckEULA")]
		NSTextField labelCheckEULA {
			get { __mt_labelCheckEULA = (NSTextField)GetNativeField ("labelCheckEULA"); return __mt_labelCheckEULA; }
			set { __mt_labelCheckEULA = value; SetNativeField ("labelCheckEULA", value); }
		}
		[Connect ("labelL02_0")]
		NSTextField labelL02_0 {
			get { __mt_labelL02_0 = (NSTextField)GetNativeField ("labelL02_0"); return __mt_labelL02_0; }
			set { __mt_labelL02_0 = value; SetNativeField ("labelL02_0", value); }
		}
		[Connect ("labelL02_1")]
		NSTextField labelL02_1 {
			get { __mt_labelL02_1 = (NSTextField)GetNativeField ("labelL02_1"); return __mt_labelL02_1; }
			set { __mt_labelL02_1 = value; SetNativeField ("labelL02_1", value); }
		}
		[Connect ("labelL02_2")]
		NSTextField labelL02_2 {
			get { __mt_labelL02_2 = (NSTextField)GetNativeField ("labelL02_2"); return __mt_labelL02_2; }
			set { __mt_labelL02_2 = value; SetNativeField ("labelL02_2", value); }
		}
		[Connect ("labelL02_3")]
		NSTextField labelL02_3 {
			get { __mt_labelL02_3 = (NSTextField)GetNativeField ("labelL02_3"); return __mt_labelL02_3; }
			set { __mt_labelL02_3 = value; SetNativeField ("labelL02_3", value); }
		}
		[Connect ("labelL01_SG")]
		NSTextField labelL01_SG {
			get { __mt_labelL01_SG = (NSTextField)GetNativeField ("labelL01_SG"); return __mt_labelL01_SG; }
			set { __mt_labelL01_SG = value; SetNativeField ("labelL01_SG", value); }
		}
		[Connect ("labelL01_OTP")]
		NSTextField labelL01_OTP {
			get { __mt_labelL01_OTP = (NSTextField)GetNativeField ("labelL01_OTP"); return __mt_labelL01_OTP; }
			set { __mt_labelL01_OTP = value; SetNativeField ("labelL01_OTP", value); }
		}
		[Connect ("labelLogin")]
		NSButton labelLogin {
			get { __mt_labelLogin = (NSButton)GetNativeField ("labelLogin"); return __mt_labelLogin; }
			set { __mt_labelLogin = value; SetNativeField ("labelLogin", value); }
		}
		[Connect ("labelOB00_1")]
		NSTextField labelOB00_1 {
			get { __mt_labelOB00_1 = (NSTextField)GetNativeField ("labelOB00_1"); return __mt_labelOB00_1; }
			set { __mt_labelOB00_1 = value; SetNativeField ("labelOB00_1", value); }
		}
		[Connect ("labelOB00_2")]
		NSTextField labelOB00_2 {
			get { __mt_labelOB00_2 = (NSTextField)GetNativeField ("labelOB00_2"); return __mt_labelOB00_2; }
			set { __mt_labelOB00_2 = value; SetNativeField ("labelOB00_2", value); }
		}
		[Connect ("labelOB00_3")]
		NSTextField labelOB00_3 {
			get { __mt_labelOB00_3 = (NSTextField)GetNativeField ("labelOB00_3"); return __mt_labelOB00_3; }
			set { __mt_labelOB00_3 = value; SetNativeField ("labelOB00_3", value); }
		}
		[Connect ("labelOB01_0")]
		NSTextField labelOB01_0 {
			get { __mt_labelOB01_0 = (NSTextField)GetNativeField ("labelOB01_0"); return __mt_labelOB01_0; }
			set { __mt_labelOB01_0 = value; SetNativeField ("labelOB01_0", value); }
		}
		[Connect ("labelOB01_1")]
		NSTextField labelOB01_1 {
			get { __mt_labelOB01_1 = (NSTextField)GetNativeField ("labelOB01_1"); return __mt_labelOB01_1; }
			set { __mt_labelOB01_1 = value; SetNativeField ("labelOB01_1", value); }
		}
		[Connect ("labelOB02_0")]
		NSTextField labelOB02_0 {
			get { __mt_labelOB02_0 = (NSTextField)GetNativeField ("labelOB02_0"); return __mt_labelOB02_0; }
			set { __mt_labelOB02_0 = value; SetNativeField ("labelOB02_0", value); }
		}
		[Connect ("labelOB02_1")]
		NSTextField labelOB02_1 {
			get { __mt_labelOB02_1 = (NSTextField)GetNativeField ("labelOB02_1"); return __mt_labelOB02_1; }
			set { __mt_labelOB02_1 = value; SetNativeField ("labelOB02_1", value); }
		}
		[Connect ("labelOB03_0")]
		NSTextField labelOB03_0 {
			get { __mt_labelOB03_0 = (NSTextField)GetNativeField ("labelOB03_0"); return __mt_labelOB03_0; }
			set { __mt_labelOB03_0 = value; SetNativeField ("labelOB03_0", value); }
		}
		[Connect ("labelOB03_1")]
		NSTextField labelOB03_1 {
			get { __mt_labelOB03_1 = (NSTextField)GetNativeField ("labelOB03_1"); return __mt_labelOB03_1; }
			set { __mt_labelOB03_1 = value; SetNativeField ("labelOB03_1", value); }
		}
		[Connect ("labelOB03_2")]
		NSTextField labelOB03_2 {
			get { __mt_labelOB03_2 = (NSTextField)GetNativeField ("labelOB03_2"); return __mt_labelOB03_2; }
			set { __mt_labelOB03_2 = value; SetNativeField ("labelOB03_2", value); }
		}
		[Connect ("labelPassword")]
		NSTextField labelPassword {
			get { __mt_labelPassword = (NSTextField)GetNativeField ("labelPassword"); return __mt_labelPassword; }
			set { __mt_labelPassword = value; SetNativeField ("labelPassword", value); }
		}
		[Connect ("labelR01_0")]
		NSTextField labelR01_0 {
			get { __mt_labelR01_0 = (NSTextField)GetNativeField ("labelR01_0"); return __mt_labelR01_0; }
			set { __mt_labelR01_0 = value; SetNativeField ("labelR01_0", value); }
		}
		[Connect ("labelR01_1")]
		NSTextField labelR01_1 {
			get { __mt_labelR01_1 = (NSTextField)GetNativeField ("labelR01_1"); return __mt_labelR01_1; }
			set { __mt_labelR01_1 = value; SetNativeField ("labelR01_1", value); }
		}
		[Connect ("labelR01_2")]
		NSTextField labelR01_2 {
			get { __mt_labelR01_2 = (NSTextField)GetNativeField ("labelR01_2"); return __mt_labelR01_2; }
			set { __mt_labelR01_2 = value; SetNativeField ("labelR01_2", value); }
		}
		[Connect ("labelR01_3")]
		NSTextField labelR01_3 {
			get { __mt_labelR01_3 = (NSTextField)GetNativeField ("labelR01_3"); return __mt_labelR01_3; }
			set { __mt_labelR01_3 = value; SetNativeField ("labelR01_3", value); }
		}
		[Connect ("labelR01_4")]
		NSTextField labelR01_4 {
			get { __mt_labelR01_4 = (NSTextField)GetNativeField ("labelR01_4"); return __mt_labelR01_4; }
			set { __mt_labelR01_4 = value; SetNativeField ("labelR01_4", value); }
		}
		[Connect ("labelR01_5")]
		NSTextField labelR01_5 {
			get { __mt_labelR01_5 = (NSTextField)GetNativeField ("labelR01_5"); return __mt_labelR01_5; }
			set { __mt_labelR01_5 = value; SetNativeField ("labelR01_5", value); }
		}
		[Connect ("labelR01_6")]
		NSTextField labelR01_6 {
			get { __mt_labelR01_6 = (NSTextField)GetNativeField ("labelR01_6"); return __mt_labelR01_6; }
			set { __mt_labelR01_6 = value; SetNativeField ("labelR01_6", value); }
		}
		[Connect ("labelR01_7")]
		NSTextField labelR01_7 {
			get { __mt_labelR01_7 = (NSTextField)GetNativeField ("labelR01_7"); return __mt_labelR01_7; }
			set { __mt_labelR01_7 = value; SetNativeField ("labelR01_7", value); }
		}
		[Connect ("labelR02_0")]
		NSTextField labelR02_0 {
			get { __mt_labelR02_0 = (NSTextField)GetNativeField ("labelR02_0"); return __mt_labelR02_0; }
			set { __mt_labelR02_0 = value; SetNativeField ("labelR02_0", value); }
		}
		[Connect ("labelR02_1")]
		NSTextField labelR02_1 {
			get { __mt_labelR02_1 = (NSTextField)GetNativeField ("labelR02_1"); return __mt_labelR02_1; }
			set { __mt_labelR02_1 = value; SetNativeField ("labelR02_1", value); }
		}
		[Connect ("labelR02_2")]
		NSTextField labelR02_2 {
			get { __mt_labelR02_2 = (NSTextField)GetNativeField ("labelR02_2"); return __mt_labelR02_2; }
			set { __mt_labelR02_2 = value; SetNativeField ("labelR02_2", value); }
		}
		[Connect ("labelR02_3")]
		NSTextField labelR02_3 {
			get { __mt_labelR02_3 = (NSTextField)GetNativeField ("labelR02_3"); return __mt_labelR02_3; }
			set { __mt_labelR02_3 = value; SetNativeField ("labelR02_3", value); }
		}
		[Connect ("labelR02_4")]
		NSTextField labelR02_4 {
			get { __mt_labelR02_4 = (NSTextField)GetNativeField ("labelR02_4"); return __mt_labelR02_4; }
			set { __mt_labelR02_4 = value; SetNativeField ("labelR02_4", value); }
		}
		[Connect ("labelUserID")]
		NSTextField labelUserID {
			get { __mt_labelUserID = (NSTextField)GetNativeField ("labelUserID"); return __mt_labelUserID; }
			set { __mt_labelUserID = value; SetNativeField ("labelUserID", value); }
		}
		[Connect ("labelWelcome")]
		NSTextField labelWelcome {
			get { __mt_labelWelcome = (NSTextField)GetNativeField ("labelWelcome"); return __mt_labelWelcome; }
			set { __mt_labelWelcome = value; SetNativeField ("labelWelcome", value); }
		}
		[Connect ("label_OOBE_MySyncFolder_Cap")]
		NSTextField label_OOBE_MySyncFolder_Cap {
			get { __mt_label_OOBE_MySyncFolder_Cap = (NSTextField)GetNativeField ("label_OOBE_MySyncFolder_Cap"); return __mt_label_OOBE_MySyncFolder_Cap; }
			set { __mt_label_OOBE_MySyncFolder_Cap = value; SetNativeField ("label_OOBE_MySyncFolder_Cap", value); }
		}
		[Connect ("label_OOBE_MySyncFolder_Text")]
		NSTextField label_OOBE_MySyncFolder_Text {
			get { __mt_label_OOBE_MySyncFolder_Text = (NSTextField)GetNativeField ("label_OOBE_MySyncFolder_Text"); return __mt_label_OOBE_MySyncFolder_Text; }
			set { __mt_label_OOBE_MySyncFolder_Text = value; SetNativeField ("label_OOBE_MySyncFolder_Text", value); }
		}
		[Connect ("loginBackgroundImage")]
		NSImageView loginBackgroundImage {
			get { __mt_loginBackgroundImage = (NSImageView)GetNativeField ("loginBackgroundImage"); return __mt_loginBackgroundImage; }
			set { __mt_loginBackgroundImage = value; SetNativeField ("loginBackgroundImage", value); }
		}
		[Connect ("oobe00Image")]
		NSImageView oobe00Image {
			get { __mt_oobe00Image = (NSImageView)GetNativeField ("oobe00Image"); return __mt_oobe00Image; }
			set { __mt_oobe00Image = value; SetNativeField ("oobe00Image", value); }
		}
		[Connect ("oobe01Image")]
		NSImageView oobe01Image {
			get { __mt_oobe01Image = (NSImageView)GetNativeField ("oobe01Image"); return __mt_oobe01Image; }
			set { __mt_oobe01Image = value; SetNativeField ("oobe01Image", value); }
		}
		[Connect ("oobe02Image")]
		NSImageView oobe02Image {
			get { __mt_oobe02Image = (NSImageView)GetNativeField ("oobe02Image"); return __mt_oobe02Image; }
			set { __mt_oobe02Image = value; SetNativeField ("oobe02Image", value); }
		}
		[Connect ("oobe03Image")]
		NSImageView oobe03Image {
			get { __mt_oobe03Image = (NSImageView)GetNativeField ("oobe03Image"); return __mt_oobe03Image; }
			set { __mt_oobe03Image = value; SetNativeField ("oobe03Image", value); }
		}
		[Connect ("oobeMySyncFolderImage")]
		NSImageView oobeMySyncFolderImage {
			get { __mt_oobeMySyncFolderImage = (NSImageView)GetNativeField ("oobeMySyncFolderImage"); return __mt_oobeMySyncFolderImage; }
			set { __mt_oobeMySyncFolderImage = value; SetNativeField ("oobeMySyncFolderImage", value); }
		}
		[Connect ("pathSel_Sel")]
		NSPathControl pathSel_Sel {
			get { __mt_pathSel_Sel = (NSPathControl)GetNativeField ("pathSel_Sel"); return __mt_pathSel_Sel; }
			set { __mt_pathSel_Sel = value; SetNativeField ("pathSel_Sel", value); }
		}
		[Connect ("pathSel_Show")]
		NSPathControl pathSel_Show {
			get { __mt_pathSel_Show = (NSPathControl)GetNativeField ("pathSel_Show"); return __mt_pathSel_Show; }
			set { __mt_pathSel_Show = value; SetNativeField ("pathSel_Show", value); }
		}
		[Connect ("pic01")]
		NSImageView pic01 {
			get { __mt_pic01 = (NSImageView)GetNativeField ("pic01"); return __mt_pic01; }
			set { __mt_pic01 = value; SetNativeField ("pic01", value); }
		}
		[Connect ("pic02")]
		NSImageView pic02 {
			get { __mt_pic02 = (NSImageView)GetNativeField ("pic02"); return __mt_pic02; }
			set { __mt_pic02 = value; SetNativeField ("pic02", value); }
		}
		[Connect ("signSG")]
		NSTextField signSG {
			get { __mt_signSG = (NSTextField)GetNativeField ("signSG"); return __mt_signSG; }
			set { __mt_signSG = value; SetNativeField ("signSG", value); }
		}
		[Connect ("signUPID")]
		NSTextField signUPID {
			get { __mt_signUPID = (NSTextField)GetNativeField ("signUPID"); return __mt_signUPID; }
			set { __mt_signUPID = value; SetNativeField ("signUPID", value); }
		}
		[Connect ("signUPPASSWORD")]
		NSTextField signUPPASSWORD {
			get { __mt_signUPPASSWORD = (NSTextField)GetNativeField ("signUPPASSWORD"); return __mt_signUPPASSWORD; }
			set { __mt_signUPPASSWORD = value; SetNativeField ("signUPPASSWORD", value); }
		}
		[Connect ("signUPPASSWORD2")]
		NSTextField signUPPASSWORD2 {
			get { __mt_signUPPASSWORD2 = (NSTextField)GetNativeField ("signUPPASSWORD2"); return __mt_signUPPASSWORD2; }
			set { __mt_signUPPASSWORD2 = value; SetNativeField ("signUPPASSWORD2", value); }
		}
		/// <summary>
		/// Tab indexes selected in this class: 0 after back or cancel actions and for password
		/// login, 1 by createButton, 2 to 4 by the OOBE buttons, 6 after sign-up validation, 7 on
		/// status 252, 8 by buttonOOBE02, and 9 for the OpenID web view.
		/// </summary>
		[Connect ("tabs")]
		NSTabView tabs {
			get { __mt_tabs = (NSTabView)GetNativeField ("tabs"); return __mt_tabs; }
			set { __mt_tabs = value; SetNativeField ("tabs", value); }
		}
		[Connect ("textboxOB03_0")]
		NSTextField textboxOB03_0 {
			get { __mt_textboxOB03_0 = (NSTextField)GetNativeField ("textboxOB03_0"); return __mt_textboxOB03_0; }
			set { __mt_textboxOB03_0 = value; SetNativeField ("textboxOB03_0", value); }
		}
		[Connect ("userID")]
		NSTextField userID {
			get { __mt_userID = (NSTextField)GetNativeField ("userID"); return __mt_userID; }
			set { __mt_userID = value; SetNativeField ("userID", value); }
		}
		[Connect ("userPassword")]
		NSTextField userPassword {
			get { __mt_userPassword = (NSTextField)GetNativeField ("userPassword"); return __mt_userPassword; }
			set { __mt_userPassword = value; SetNativeField ("userPassword", value); }
		}
		[Connect ("textboxL01_OTP")]
		NSTextField textboxL01_OTP {
			get { __mt_textboxL01_OTP = (NSTextField)GetNativeField ("textboxL01_OTP"); return __mt_textboxL01_OTP; }
			set { __mt_textboxL01_OTP = value; SetNativeField ("textboxL01_OTP", value); }
		}
		[Connect ("imageL01_Captcha")]
		NSImageView imageL01_Captcha {
			get { __mt_imageL01_Captcha = (NSImageView)GetNativeField ("imageL01_Captcha"); return __mt_imageL01_Captcha; }
			set { __mt_imageL01_Captcha = value; SetNativeField ("imageL01_Captcha", value); }
		}
		/// <summary>
		/// The nib name webView_OpenID differs in case from the backing field __mt_webview_OpenId;
		/// only the Connect and GetNativeField strings must match the nib.
		/// </summary>
		[Connect ("webView_OpenID")]
		WebView webView_OpenID {
			get { __mt_webview_OpenId = (WebView)GetNativeField ("webView_OpenID"); return __mt_webview_OpenId; }
			set { __mt_webview_OpenId = value; SetNativeField ("webView_OpenID", value); }
		}
		#endregion

        #region Constructors
		
		// Called when created from unmanaged code
		public MainWindowController (nint handle) : base (handle)
		{
			// Each constructor runs Initialize, so however the controller is created, the first
			// instance has its status item, timers and ld2 ready before any window action.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
        #endregion
		
		//strongly typed window accessor
		public new MainWindow Window {
			get {
				// Casts the base window to MainWindow; the cast throws if the nib supplies a
				// window of another class.
				return (MainWindow)base.Window;
			}
		}
        public override void AwakeFromNib()
        {
            // Makes this controller the Growl delegate, so Growl calls the exported
            // registrationDictionaryForGrowl below when it needs the app's registration.
            GrowlApplicationBridge.WeakDelegate = this;
        }
        void Initialize ()
		{	
			// Only the first line of Version.txt in the bundle resources is used. Any failure
			// leaves VersionString empty, and that empty value then appears in About, in the
			// settings title and in the update check.
			try
			{
				StreamReader sr = new StreamReader(Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "Version.txt"));
				VersionString = sr.ReadLine();
				sr.Close();
			}catch{}
			if (_statusItem == null)
			{
				// Requests a status item 28 points wide. The title stays empty so that only the
				// icon shows, and the icon starts as initImage until the login state is known.
				_statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem (28);
				_statusItem.ToolTip = PrivateCloudName;
				_statusItem.Title = "";
				
				String basedir = "";
				basedir = MonoMac.Foundation.NSBundle.MainBundle.BundlePath;
				idleImage = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-idle.icns"));
				syncingImage = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-syncing.icns"));
				syncing2Image = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-syncing2.icns"));
				syncing3Image = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-syncing3.icns"));
				syncing4Image = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-syncing4.icns"));
				initImage = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-init.icns"));
				nonetworkImage = new NSImage(Path.Combine(basedir,"Contents/Resources/icon-nonetwork.icns"));
				_statusItem.Image = initImage;

                try
				{
					String Languages_Route = "";
					String PrivateCloud_File = "";
					// A private deployment is detected only by the presence of this resx. Entries
					// are matched by key after trimming and lower-casing, so workid and " WorkID "
					// both match, and a repeated key keeps the last value read.
					Languages_Route = Path.Combine(basedir, "Contents",  "Languages", "Languages");
					PrivateCloud_File = Path.Combine(Languages_Route, "PrivateCloud.resx");
					if (File.Exists(PrivateCloud_File))
					{
						//是私有雲
						isPrivate = true;
						ResXResourceReader privateCloudResource = new ResXResourceReader(PrivateCloud_File);
						foreach (DictionaryEntry d in privateCloudResource) 
						{
							if(d.Key.ToString().Trim().ToLower()=="PrivateCloud".ToLower()){
								PrivateCloudName = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="WorkID".ToLower()){
								WorkID = d.Value.ToString().Trim();
								// With WorkID W, the key path becomes the default root plus /W,
								// and the data folder becomes a folder named W inside the same
								// hidden home folder. This keeps the settings and logs of each
								// private build apart from the default ones.
								lorravelKeyPath =  
									"Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore"+ Path.DirectorySeparatorChar + "LorraVel"+ Path.DirectorySeparatorChar + WorkID;
								webStorageApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
									+ ".BRIVERIA" + Path.DirectorySeparatorChar+ WorkID + Path.DirectorySeparatorChar;
							}
							if(d.Key.ToString().Trim().ToLower()=="PrivateCloudWebUrl".ToLower()){
								PrivateCloudWebUrl = d.Value.ToString().Trim();
								// An empty value falls back to the built-in web URL; the block
								// after the loop applies the same fallback when the key is missing
								// altogether.
								if(PrivateCloudWebUrl==""){
									PrivateCloudWebUrl = "https://www.cloudsync.example/";
								}
							}
							if(d.Key.ToString().Trim().ToLower()=="SharedUrl".ToLower()){
								PrivateClientSharedUrl = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="domain".ToLower()){
								PrivateClientDomain = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="Brand".ToLower()){
								PrivateClientBrand = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="Authdomain".ToLower()){
								PrivateClientAuthdomain = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="SG_URL_Resx".ToLower()){
								PrivateClientResxSGUrl= d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="SG_Url_Input".ToLower()){
								// Only the exact upper-case YES after trimming turns the flag on;
								// yes or Yes leave it false.
								if(d.Value.ToString().Trim()=="YES"){
									isPrivateUserInputSG = true;
								}else{
									isPrivateUserInputSG = false;
								}
							}
							if(d.Key.ToString().Trim().ToLower()=="Pass_SSL_ERROR".ToLower()){
								if(d.Value.ToString().Trim()=="YES"){
									pass_SSL = true;
								}
							}
							if(d.Key.ToString().Trim().ToLower()=="UidSuffix".ToLower()){
								PrivateUidSuffix = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="MySyncFolderPath".ToLower()){
								PrivateClientMySyncFolderPath = d.Value.ToString().Trim();
								// Backslashes from the resx become the local separator, e.g.
								// Sync\%value% becomes Sync/%value%. buttonOOBE02 later replaces
								// %value% with the user ID.
								PrivateClientMySyncFolderPath = PrivateClientMySyncFolderPath.Replace("\\",Path.DirectorySeparatorChar.ToString());
							}
							if(d.Key.ToString().Trim().ToLower()=="UpdateServerUrl".ToLower()){
								PrivateUpdateRssUrl = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="UpdateFileUrl".ToLower()){
								PrivateUpdateDownloadUrl = d.Value.ToString().Trim();
							}
							if(d.Key.ToString().Trim().ToLower()=="OpenIDUrl".ToLower()){
								// The appended query puts the AWSSTART/AWSEND marker pair into the
								// return address. The FinishedLoad handlers find the returned
								// token by these same markers, so both must stay in step.
								PrivateOpenIDUrl = d.Value.ToString().Trim() + "?proxyreturn=AWSSTART%23sAWSEND&r_mode=s";
							}
						}
						privateCloudResource.Close();
					}
				}catch(Exception ex){
                    // Errors while reading the resx are only logged; fields read before the
                    // failure keep their values, and isPrivate may already be true.
                    debugLog("ERROR", "program error, message = " + ex.Message + ", stack trace = " + ex.StackTrace);
				}
				try
				{
					if (PrivateCloudWebUrl == ""){
						PrivateCloudWebUrl = "https://www.cloudsync.example/";
					}
				}catch{}
                
				
				// ld2 gets isPrivate and VersionString before loadLanguage, and every MSG string
				// used as a menu title below is read after that call.
				ld2 = new BulkProcess();
            	ld2.isPrivate = isPrivate;
            	ld2.VersionString = VersionString;
            	ld2.loadLanguage();
				exitMenu = new NSMenuItem (ld2.MSG39);
				exitMenu.Activated+= new EventHandler(OnMenuExit);
				openFolderMenu = new NSMenuItem (ld2.MSG40);
				openFolderMenu.Activated+= new EventHandler(OnMenuOpen);
				// Items meant for a logged-in user start hidden; launching, loginProcess and
				// OOBEEndAction reveal them once a login is known.
				openFolderMenu.Hidden = true ;
				settingMenu = new NSMenuItem (ld2.MSG34);
				settingMenu.Activated+= new EventHandler(OnMenuSetting);
				gotoWebMenu = new NSMenuItem (ld2.MSG32);
				gotoWebMenu.ToolTip = PrivateCloudWebUrl;
				gotoWebMenu.Activated+= new EventHandler(OnMenuGotoWeb);

				// UpdateMenu also stores state: its ToolTip holds the download URL, and the item
				// is hidden while that is empty. OOBEEndAction fills it after an update check, and
				// OnMenuUpdate opens it.
				UpdateMenu = new NSMenuItem (ld2.MSG_VersionUpdate);
				UpdateMenu.ToolTip = "";
				UpdateMenu.Activated+= new EventHandler(OnMenuUpdate);
				if(UpdateMenu.ToolTip==""){
					UpdateMenu.Hidden = true ;
				}
				
				upgradeMenu = new NSMenuItem (ld2.MSG31);
				upgradeMenu.Activated+= new EventHandler(OnMenuUpgrade);
				supportMenu = new NSMenuItem (ld2.MSG37);
				supportMenu.Activated+= new EventHandler(OnMenuSupport);
				aboutMenu = new NSMenuItem (ld2.MSG38);
				aboutMenu.Activated+= new EventHandler(OnMenuAbout);
				referalMenu = new NSMenuItem(ld2.MSG73);
				referalMenu.Activated+= new EventHandler(OnMenuReferal);
				referalMenu.Hidden = true ;
				// Placeholder titles; quotaMenu and NowFileMenu are handed to ld2 further down.
				quotaMenu = new NSMenuItem ("...");
				NowFileMenu = new NSMenuItem ("...");
				recentMenu = new NSMenuItem ( ld2.MSG33 );
				recentMenu.Hidden = true ;
				toolTipMenu = new NSMenuItem ("...");
				toolTipMenu.Hidden = true ;
				loginMenu = new NSMenuItem(ld2.MSG15);
				loginMenu.Activated+= new EventHandler(OnMenuLogin);
				shareMenu = new NSMenuItem(ld2.MSG81);
				shareMenu.ToolTip = PrivateCloudWebUrl;
				shareMenu.Activated+= new EventHandler(OnMenuShare);
				shareMenu.Hidden = true;
				pauseMenu = new NSMenuItem(ld2.MSG35);
				pauseMenu.Activated+= new EventHandler(OnMenuPause);
				pauseMenu.Hidden = true ;
				
				menu = new NSMenu ("");				
				menu.AddItem (loginMenu);
				menu.AddItem (openFolderMenu);
				menu.AddItem ( recentMenu );
				menu.AddItem ( gotoWebMenu );
				menu.AddItem (UpdateMenu);
				menu.AddItem ( NSMenuItem.SeparatorItem );
				menu.AddItem ( quotaMenu );
				menu.AddItem ( NSMenuItem.SeparatorItem );
				menu.AddItem(shareMenu);
				menu.AddItem ( pauseMenu );
				menu.AddItem(settingMenu);
				menu.AddItem (upgradeMenu);
				menu.AddItem (supportMenu);
				menu.AddItem (aboutMenu);
				menu.AddItem (referalMenu);
				// Private builds hide referral and support here. The login paths hide referral
				// again each time they reveal the logged-in items, because they unhide the others.
				if(isPrivate){
					referalMenu.Hidden = true;
					supportMenu.Hidden = true ;
				}
				menu.AddItem (exitMenu);
				
				_statusItem.Menu = menu;
				_statusItem.HighlightMode = true;
				_statusItem.Menu.Update();	
				
				// A new System.Timers.Timer starts disabled, so polling begins only when
				// launching, a token login or OOBEEndAction enables UITimer.
				UITimer = new System.Timers.Timer();
                UITimer.Elapsed += new System.Timers.ElapsedEventHandler(UITimer_Tick);
				UITimer.Interval = 1000L;
				
				ExitTimer = new System.Timers.Timer();
                ExitTimer.Elapsed += new System.Timers.ElapsedEventHandler(ExitTimer_Tick);
				ExitTimer.Interval = 10L;
				ExitTimer.Enabled = false;
				// The key depends only on WorkID. With no WorkID in the resx, the empty initial
				// value is passed.
				SimpleEncrypt s  = new SimpleEncrypt(WorkID);
				passwordKey = s.StringEncrypt("USERPASSWORD");
				s = null;

				// The same status item, icons and menu items are shared with ld2, so both this
				// controller and ld2 can change the icon and menu. Form1_Load is called only after
				// all of them are assigned.
				ld2._statusItem = _statusItem;
            	ld2.quotaMenu = quotaMenu;
                ld2.NowFileMenu = NowFileMenu;
            	ld2.idleImage = idleImage;
            	ld2.syncingImage = syncingImage;
            	ld2.initImage = initImage;
            	ld2.nonetworkImage = nonetworkImage;
                ld2.recentMenu = recentMenu;
				ld2.gotowebMenu = gotoWebMenu;
            	ld2.UpdateMenu = UpdateMenu;
            	ld2.shareMenu = shareMenu;
            	ld2.Form1_Load();

			}
			
		}
        private void ExitTimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
			// Disables itself before exiting so that the exit is requested only once, even if the
			// 10 ms timer fires again.
			ExitTimer.Enabled = false;
			System.Environment.Exit(0);
		}
        private void UITimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabled at entry so that a slow tick cannot overlap the next one, since the network
            // probe and modal alerts run here. The last line turns the timer back on only if no
            // branch returned early.
            UITimer.Enabled = false;
            // Elapsed runs on a pool thread, so an autorelease pool wraps the Cocoa objects
            // touched during the tick.
            using (new NSAutoreleasePool()){
				
				//讀取狀態，顯示TOOLTIP
				RegistryKey lorravelKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
				// Smsg and SystemTrayStatus are read from the root key, and neither is written in
				// this class. SystemTrayStatus holds a time stamp that Convert.ToDateTime parses,
				// and a value it cannot parse throws out of the tick.
				string Smsg = (string)lorravelKey.GetValue("Smsg");
				string SystemTrayStatus = (string)lorravelKey.GetValue("SystemTrayStatus");
				if(!string.IsNullOrEmpty(SystemTrayStatus) && ld2.getDisableSync()!="1"){
					DateTime statusTime = System.Convert.ToDateTime(SystemTrayStatus);
					// 25,000,000 ticks of 100 ns are 2.5 seconds. A stamp newer than that counts
					// as active and advances the animation by one frame per tick, e.g.
					// syncing2Image becomes syncing3Image; any other image restarts the cycle at
					// syncingImage.
					if((System.DateTime.Now.Ticks - statusTime.Ticks) < 25000000L){
						if(_statusItem.Image == syncingImage){
							_statusItem.Image = syncing2Image;
						}else  if(_statusItem.Image == syncing2Image){
							_statusItem.Image = syncing3Image;
						}else  if(_statusItem.Image == syncing3Image){
							_statusItem.Image = syncing4Image;
						}else{
							_statusItem.Image = syncingImage;
						}
						try{
							if(!string.IsNullOrEmpty(Smsg)){
								_statusItem.ToolTip = Smsg;
							}
						}catch{}
					}else{
						// Once activity stops, the gateway is probed only while the icon is not
						// yet idle, so a steady idle state makes no network call each second.
						if(_statusItem.Image != idleImage)
						{
							
							// Starts as a single space, so a non-private build or a failed
							// registry read trims to empty and falls back to the fixed portal URL.
							// string.Concat also turns a null read into an empty string.
							string serviceGatewayURL = " ";
							try{
								if(isPrivate==true){
									RegistryKey gatewayKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
									serviceGatewayURL = (string)gatewayKey.GetValue("serviceGatewayURL","");
									gatewayKey.Close();
									gatewayKey = null;
								}
							}catch{
							}
							
							string SyncResult = "";
							if((string.Concat("",serviceGatewayURL).Trim())==""){
								SyncResult = ld2.postData("https://sp.syncportal.example","OSX test");
						    }else{
								SyncResult = ld2.postData(serviceGatewayURL ,"OSX test");
							}
						    // A reply of 999 from postData is treated as no connection, which
						    // shows nonetworkImage and sets the tooltip through ld2. Any other
						    // reply sets the idle icon and MSG74.
						    if(SyncResult== "999")
						    {
								_statusItem.Image = nonetworkImage;
								ld2.setToolTip(ld2.MSG114);
						    }else{
							    _statusItem.Image = idleImage;
							    _statusItem.ToolTip = ld2.MSG74;
								ld2.setToolTip("");
						    }
						}else{
					        _statusItem.Image = idleImage;
					        _statusItem.ToolTip = ld2.MSG74;
						}
					}
				}
				
				lorravelKey.Close();
				lorravelKey = null;
            	// Read on every tick. An empty value means no saved password, and without OpenID
            	// that leads to the login prompt below.
            	string savedPassword = ld2.getSystemValue("A2", passwordKey);
            	
           		// Called on every tick, and it clears the flag it finds, so one request for a new
           		// login triggers the web prompt only once.
           		bool isOpenIDNeedLogin = getOpenIDNeedLogin();

           		// On a forced OpenID login, the window opens on tab 9 with a fresh FinishedLoad
           		// handler. The tick returns without re-enabling UITimer, which stays off until a
           		// token login or OOBEEndAction turns it on.
           		if(PrivateOpenIDUrl.Trim().Length > 0 && isOpenIDNeedLogin){
           			if(isOpenIDNeedLogin){
						NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG_OpenIdTokenStatus2);
						alert.RunModal();
           			}
					Window.IsVisible = true;
					NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
					
					Window.MakeKeyAndOrderFront(this);
	        		Window.OrderFrontRegardless();
					tabs.SelectAt (9);
					webView_OpenID.FinishedLoad -= openIDFinishedLoad;
					openIDFinishedLoad = delegate (object sender2, WebFrameEventArgs e2)
					{
						string PageUrl = webView_OpenID.MainFrameUrl;
						// The check needs both markers past index 0 and more than 20 characters
						// between their starts. The request URL itself carries AWSSTART%23sAWSEND,
						// whose starts are only 12 apart, so loading it does not trigger a login;
						// only a returned URL with a longer token does.
						if (PageUrl.IndexOf("AWSSTART") > 0 && PageUrl.IndexOf("AWSEND") > 0
			                && PageUrl.IndexOf("AWSEND") - PageUrl.IndexOf("AWSSTART") > 20)
						{
							string buffer = "";
							buffer = System.Web.HttpUtility.UrlDecode(PageUrl);
							// 8 is the length of AWSSTART, so the token starts right after the
							// marker. The next line cuts it at AWSEND, and the featurelist closing
							// tag is removed before the text goes to loginProcess.
							buffer = buffer.Substring(buffer.IndexOf("AWSSTART") + 8);
							buffer = buffer.Substring(0, buffer.IndexOf("AWSEND"));
							buffer = buffer.Replace("</featurelist>", "");
		                    if (!loginProcess(buffer))
		                    {
		                    	// A failed token login reloads the OpenID page, so the handler
		                    	// fires again on the user's next attempt.
		                    	webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
		                    }
						}
					};
					webView_OpenID.FinishedLoad += openIDFinishedLoad;
            		webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
            		
            		return;
           		}
           		// Without OpenID and without a saved password, the window comes forward on
           		// whatever tab it last had, the menu drops back to the logged-out set, and the
           		// fixed alert is shown; polling stays off until a login enables it.
           		if(PrivateOpenIDUrl.Trim().Length==0 && savedPassword==""){
					Window.IsVisible = true;
	        		NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
	        		
					Window.MakeKeyAndOrderFront(this);
	        		Window.OrderFrontRegardless();
					
					loginMenu.Hidden = false;
					openFolderMenu.Hidden = true ;
					referalMenu.Hidden = true;
					pauseMenu.Hidden = true ;
					recentMenu.Hidden = true ;
					toolTipMenu.Hidden = true ;
					shareMenu.Hidden = true;
					NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, "UserID/Password invalid!");
					alert.RunModal();
					_statusItem.Image = initImage ;
            		return ;
            	}
				
				UITimer.Enabled = true;
            }
        }
        
        private bool getOpenIDNeedLogin() 
        {
           bool bOpenIDNeedLogin = false;
           // Uses ld2.userID, so the flag belongs to the user ld2 currently holds; CreateSubKey
           // also creates the key if it is missing.
           RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + ld2.userID + Path.DirectorySeparatorChar + "BackupSetting");
           string value = (string)configKey.GetValue("OpenIDNeedLogin","");
           if (value == "1")
           {
             bOpenIDNeedLogin = true;
             // Reset to empty rather than deleted, so the next call returns false until something
             // writes 1 again.
             configKey.SetValue("OpenIDNeedLogin", "");
           }
           else
           {
             bOpenIDNeedLogin = false;
           }
           configKey.Close();
           configKey = null;
           return bOpenIDNeedLogin;
        }
        
        #region Actions
        /// <summary>
        /// Reads one value from the Stat subkey of the user typed in the login field. It returns
        /// null when the value is absent and an empty string when the registry access throws.
        /// </summary>
        string getStatus(string name)
        {
        	string strResult = "";
        	try{
		        RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID.StringValue + Path.DirectorySeparatorChar + "Stat" );
		
		        strResult = (string)configKey.GetValue(name);
                configKey.Close();
                configKey = null;
      		}catch{}
      		
		    return strResult;
        }
        #endregion
		[Export ("actionCheckEULA:")]
		void actionCheckEULA (MonoMac.AppKit.NSButton sender)
		{
			// buttonR01_3 is enabled only while the sender check box is on; any state other than
			// Off, including mixed, enables it.
			if(sender.State==NSCellStateValue.Off){
				buttonR01_3.Enabled= false;
			}else{
				buttonR01_3.Enabled= true;
			}
		}
		void OnMenuOpen (object o ,System.EventArgs args)
		{
			OpenMySyncFolder("");
		}
		/// <summary>
		/// With an empty argument, the folder comes from MySyncFolderPath under the BackupSetting
		/// key of the login field's user. The path is quoted so that spaces survive on the open
		/// command line.
		/// </summary>
		void OpenMySyncFolder(string SyncFolderPath)
		{
			ProcessStartInfo info = new ProcessStartInfo();            
			info.FileName = "open";
            if (string.IsNullOrEmpty(SyncFolderPath))
            {
                RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + userID.StringValue + Path.DirectorySeparatorChar + "BackupSetting");
                info.Arguments = "\"" + (string)configKey.GetValue("MySyncFolderPath") + "\"";
                configKey.Close();
                configKey = null;
		    }else{
                info.Arguments = "\"" + SyncFolderPath + "\"";
            }
            info.UseShellExecute = false;
            // For the stored folder, open runs twice, with a one-second pause before and between
            // the runs, which blocks the calling thread for about two seconds. A folder passed in
            // is opened once without delay.
            if (string.IsNullOrEmpty(SyncFolderPath))
            {
                Thread.Sleep(1000);
                Process.Start(info).Close();
                Thread.Sleep(1000);
                Process.Start(info);
            }else{
                Process.Start(info);
            }	
        }


        void OnMenuAbout(object o, System.EventArgs args)
        {
            // Shown as a bubble through ld2, built from the product name and the first line of
            // Version.txt.
            ld2.sendBubbleMessage(PrivateCloudName + " for MAC v." + VersionString);
        }
        void OnMenuGotoWeb(object o, System.EventArgs args)
        {


            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "/usr/bin/open";
            // Without a stored password, or with OpenID, the bare web URL is opened. Otherwise
            // ld2's authentication string is URL-encoded under navigate/, with a slash inserted
            // only when the URL lacks one, so base and base/ both give base/navigate/?v=...
            if ( ld2.userPassword == "" || PrivateOpenIDUrl.Trim().Length>0 )
            {
                info.Arguments = gotoWebMenu.ToolTip;
            }else if(gotoWebMenu.ToolTip.EndsWith("/"))
            {
                info.Arguments = gotoWebMenu.ToolTip + "navigate/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
            }else
            {
                info.Arguments = gotoWebMenu.ToolTip + "/navigate/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
            }
            info.UseShellExecute = false;
            Process.Start(info);
        }
        void OnMenuUpdate(object o, System.EventArgs args)
        {
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = "/usr/bin/open";
			// The update URL lives in UpdateMenu.ToolTip; an empty tooltip means no update was
			// found, so nothing is opened.
			string buffer = UpdateMenu.ToolTip;
			if(buffer==""){
				return;
			}
			info.Arguments = buffer;
			info.UseShellExecute = false;
			Process.Start(info); 
        }
        void debugLog(string type, string log)
        {
			StreamWriter logWriter = null;
			try{
					
				// Appends one line per call: a time stamp with milliseconds, the type and the
				// message, separated by commas. The file is opened and closed each time, and any
				// failure is swallowed so that logging never interrupts the caller.
				logWriter = new StreamWriter( webStorageApplicationDataPath + "log.txt" , true);
					logWriter.WriteLine( DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") 
						+ "," + type + "," + log);
			   	logWriter.Close();
					
			}catch{
				try{
			   		// Also reached when the writer was never created; the inner catch absorbs the
			   		// resulting exception.
			   		logWriter.Close();
			   	}catch{
			   	}
					
			}
        }
        void OnMenuReferal(object o, System.EventArgs args)
        {
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = "/usr/bin/open";
			// Opens the referral page with ld2's URL-encoded authentication string as the v
			// parameter; private builds keep this item hidden.
			info.Arguments = "https://service.cloudsync.example/referral/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
			info.UseShellExecute = false;
			Process.Start(info);
        }
        void OnMenuShare(object o, System.EventArgs args)
        {
        	
        	
        	debugLog("INFO", "OnMenuShare start");
        	
			// The old result file is removed first, so that the wait below succeeds only on a file
			// written by this run of the script.
			if(File.Exists(Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) 
				+ Path.DirectorySeparatorChar + ".BRIVERIA" + Path.DirectorySeparatorChar + "AWSCurrentPath.Txt")){
				File.Delete(Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) 
					+ Path.DirectorySeparatorChar + ".BRIVERIA" + Path.DirectorySeparatorChar + "AWSCurrentPath.Txt");
			}
			debugLog("INFO", "AppleScript path:" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "getCurrentPath.scpt"));
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = "osascript";
			// The script path is quoted because the bundle path can contain spaces. The process is
			// not awaited; the code instead waits for the result file below.
			info.Arguments =  "\"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "getCurrentPath.scpt" ) + "\"";
			info.UseShellExecute = false; 
			Process.Start(info); 
			debugLog("INFO", "AppleScript ok");
			Thread.Sleep(1000);  
			
			string localpath = "";
			try{				
				localpath = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) 
					+ Path.DirectorySeparatorChar + ".BRIVERIA" + Path.DirectorySeparatorChar + "AWSCurrentPath.Txt";
					// After the fixed one-second pause, the file is checked once a second for at
					// most five more seconds, so the wait can reach about six seconds before alert
					// MSG117 is shown.
					int wc = 0;
					while(!File.Exists(localpath)){
						Thread.Sleep(1000);  
						wc++;
						if(wc>=5){
							break;
						}
				}
				if(!File.Exists(localpath)){
					debugLog("INFO", "OnMenuShare file not exist");
					NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG117);
					alert.RunModal();
					return ;
				}
			}catch{}
			
			StreamReader sr= null;
			try{
				sr= new StreamReader( localpath );
			   	string currentPath = sr.ReadLine();
			   	if(currentPath!=""){
			   		// The first line is cut from its first colon onward, and colons become
			   		// slashes, e.g. Disk:Users:u:Docs: becomes /Users/u/Docs/.
			   		currentPath = currentPath.Substring(currentPath.IndexOf(":"));
			   		currentPath = currentPath.Replace(":","/");
			   		
			   		string parent_folderid = "";
					// The parent ID is looked up from the directory above the item. A trailing
					// slash is dropped first, so /a/b/ yields /a rather than /a/b.
					if (currentPath.EndsWith("/"))
					{
						parent_folderid =  ld2.getFolderID(System.IO.Path.GetDirectoryName(currentPath.Substring(0,currentPath.Length-1)));
					}else{
						parent_folderid =  ld2.getFolderID(System.IO.Path.GetDirectoryName(currentPath));
					}
					
			   		// For a folder, the last character, the trailing slash from the conversion, is
			   		// cut before its ID is looked up. An empty ID from ld2 means the item is not
			   		// known, and MSG117 is shown.
			   		if(Directory.Exists(currentPath)){
			   			currentPath  = currentPath.Substring(0,currentPath.Length-1);
			   			
			   			string folder_id = ld2.getFolderID(currentPath);
			   			if(folder_id!=""){
			   				//此為開分享
			   				openSharePage(folder_id, true , parent_folderid);
			   			}else{
						NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG117 );
						alert.RunModal();
			   			}
			   		}else{
			   			string file_id = ld2.getFileID(currentPath);
			   			if(file_id!=""){
			   				//開啟網頁
			   				openSharePage(file_id, false , parent_folderid);
			   			}else{
						NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG117 );
						alert.RunModal();
			   			}
			   			
			   		}
			   	}else{
						NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG117);
						alert.RunModal();
			   	}
			}catch{
			}
			// Closing sits outside the main try, so the reader is closed even after an error
			// there; a null reader only throws into the empty catch.
			try{
			   	sr.Close();
			}catch{
			}
			sr = null;
			return;
			
			
        }
		/// <summary>
		/// Opens the web info page for one synced item, with the item ID as ffid, its parent as pa,
		/// sysroot=-5, tab=0 and ld2's encoded authentication string as v.
		/// </summary>
		private void openSharePage(string id ,  bool isFolder , string pid){
			string status="";
			if(isFolder){
				// Folders add isfo=y to the query; files send the same parameters without it.
				status = "&isfo=y";
			}
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = "/usr/bin/open";
			// An empty web URL, or any configured brand, routes to PrivateClientSharedUrl, which
			// is joined as is, so that URL's own trailing slash decides the separator. Otherwise
			// the same slash rule as in OnMenuGotoWeb applies.
			if(gotoWebMenu.ToolTip.Length<=0 || !string.IsNullOrEmpty(PrivateClientBrand))
			{
				info.Arguments = PrivateClientSharedUrl + "navigate/info/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString()) + "&ffid=" + id +"&sysroot=-5" + "&pa=" + pid + "&tab=0" + status ;
			}
			else if (gotoWebMenu.ToolTip.EndsWith("/"))
			{
				info.Arguments = gotoWebMenu.ToolTip + "navigate/info/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString()) + "&ffid=" + id +"&sysroot=-5" + "&pa=" + pid + "&tab=0" + status ;
			}
			else
			{
				info.Arguments = gotoWebMenu.ToolTip + "/navigate/info/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString()) + "&ffid=" + id +"&sysroot=-5" + "&pa=" + pid + "&tab=0" + status ;
			}
			info.UseShellExecute = false;
			Process.Start(info);
		}
        void OnMenuUpgrade(object o, System.EventArgs args)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "/usr/bin/open";
            // Opens the pricing page with ld2's URL-encoded authentication string as the v
            // parameter.
            info.Arguments = "https://service.cloudsync.example/pricing/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
            info.UseShellExecute = false;
            Process.Start(info);
        }
        void OnMenuSupport(object o, System.EventArgs args)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "/usr/bin/open";
            // With OpenID, the web URL opens without credentials; otherwise ld2's authentication
            // string is appended as ?v=.
            if (PrivateOpenIDUrl.Trim().Length > 0)
            {
            	info.Arguments = PrivateCloudWebUrl;
            }else{
            	info.Arguments = PrivateCloudWebUrl + "?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
            }
            info.UseShellExecute = false;
            Process.Start(info);
        }
        void OnMenuPause(object o, System.EventArgs args)
        {        
	        // Sync counts as paused when getDisableSync returns 1. Resuming also clears
	        // ld2.currentModifiedTime before writing 0. Both branches flip the menu title, the
	        // tooltip, the bubble message and the icon to the other state.
	        if(ld2.getDisableSync() == "1"){
	        	ld2.currentModifiedTime = "";
	            ld2.setDisableSync( "0" );
	            pauseMenu.Title = ld2.MSG35 ;
	            _statusItem.ToolTip = ld2.MSG119;
	            ld2.sendBubbleMessage(ld2.MSG119);
	            _statusItem.Image = syncingImage;
	        }else{
	            ld2.setDisableSync( "1" );
	            pauseMenu.Title = ld2.MSG36 ;
	            _statusItem.ToolTip = ld2.MSG118;
	            ld2.sendBubbleMessage(ld2.MSG118);
	            _statusItem.Image = initImage;
	        }

        }

		void OnMenuExit (object o ,System.EventArgs args)
		{
            try
            {	
                
            	// A non-empty ld2.userPassword counts as logged in, so the user is asked to
            	// confirm. Only the first alert button performs the shutdown; any other button
            	// just closes the alert.
            	if(ld2.userPassword != "")
            	{
	                NSAlert alert = NSAlert.WithMessage(ld2.MSG108, ld2.MSG72, ld2.MSG71, null, ld2.MSG107);
	                alert.Buttons[0].Activated+= delegate(object alertSender, EventArgs alertArgs) {
					ld2 = null;
					if(!string.IsNullOrEmpty(WorkID)){
						// The watcher name gets WorkID appended with spaces turned into
						// underscores, e.g. WorkID A B appends A_B, so only this deployment's
						// watcher is targeted.
						KillProcess("AWSWatcher" + WorkID.Replace(" ", "_"));
					}else{
						KillProcess("AWSWatcher");
					}
					ExitTimer.Enabled = true;
	                 };
	                alert.RunModal();
            	}else{
            		ld2 = null;
					if(!string.IsNullOrEmpty(WorkID)){
						KillProcess("AWSWatcher" + WorkID.Replace(" ", "_"));
					}else{
						KillProcess("AWSWatcher");
					}
					ExitTimer.Enabled = true;
            	}
            }catch{
            	// Any exception in the steps above still schedules the exit.
            	ExitTimer.Enabled = true;
            }
		}

        [Export ("actionPassword2:")]
        void actionPassword2 (NSTextField sender)
        {
            // Shows the mismatch label on each action of the confirm field. Unlike
            // actionButtonR01_Next, this only updates the label.
            if (signUPPASSWORD.StringValue != signUPPASSWORD2.StringValue)
            {
                labelR01_7.Hidden = false;
            }
            else
            {
                labelR01_7.Hidden = true;
            }
        }
        [Export ("actionPassword:")]
        void actionPassword (NSTextField sender)
        {
            // Lengths from 8 to 25 characters are accepted, inclusive; e.g. 7 or 26 shows the
            // label, and 8 hides it.
            if (sender.StringValue.Length<8 || sender.StringValue.Length >25)
            {
                labelR01_4.Hidden = false;
            }
            else
            {
                labelR01_4.Hidden = true;
            }
        }
        void OnMenuSetting(object o, System.EventArgs args)
		{
			if (preferencesController == null)
			{
				// The authentication string is stored only when the controller is first built, so
				// it keeps the value from that moment. The version fields below are refreshed on
				// every open.
				preferencesController = new PreferencesController ();
				
                preferencesController.webauth = UrlEncoding.Encode(ld2.GetWebAuthenString());
            }
            preferencesController.VersionString = VersionString;
            preferencesController.Version_String = PrivateCloudName + " for MAC v." + VersionString ;
            preferencesController.isPrivate = isPrivate;
            preferencesController.launching(ld2);
		}
        void OnMenuLogin(object o, System.EventArgs args)
        {
            // The password field is cleared each time the login window is opened from the menu.
            userPassword.StringValue = "" ;
            if (PrivateOpenIDUrl.Trim().Length > 0)
            {
                tabs.SelectAt (9);
            	// Same handler as in UITimer_Tick. The previous handler is detached, and the new
            	// one extracts the token between the markers and reloads the OpenID page when
            	// loginProcess fails.
            	webView_OpenID.FinishedLoad -= openIDFinishedLoad;
            	openIDFinishedLoad = delegate (object sender2, WebFrameEventArgs e2)
				{
					string PageUrl = webView_OpenID.MainFrameUrl;
					if (PageUrl.IndexOf("AWSSTART" )>0 && PageUrl.IndexOf("AWSEND")>0 
		                && PageUrl.IndexOf("AWSEND") - PageUrl.IndexOf("AWSSTART") > 20)
					{
						string buffer = "";
						buffer = System.Web.HttpUtility.UrlDecode(PageUrl);
						buffer = buffer.Substring(buffer.IndexOf("AWSSTART") + 8);
						buffer = buffer.Substring(0, buffer.IndexOf("AWSEND"));
						buffer = buffer.Replace("</featurelist>", "");
	                    if (!loginProcess(buffer))
	                    {
	                    	webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
	                    }
					}
				};
				webView_OpenID.FinishedLoad += openIDFinishedLoad;
	            webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
            }else{
            	tabs.SelectAt (0);
            }
    		Window.IsVisible = true;
		    NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
		    Window.MakeKeyAndOrderFront(this);
		    Window.OrderFrontRegardless();
        }
		void KillProcess(string processName)
		{
			ProcessStartInfo info = new ProcessStartInfo();
            // killall matches processes by name. The process is started and not awaited, so it may
            // still be running when ExitTimer fires.
            info.FileName = "killall";
            info.Arguments = processName;
            info.UseShellExecute = false;
            Process.Start(info);
			return ;
		}
		
		void SetUserInputSG(string SG)
		{
			// Written on every login attempt: the full gateway URL when the user typed one,
			// otherwise an empty value.
			RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
			configKey.SetValue("UserInputSG", SG);
			configKey.Close();
			configKey = null;
		}
		
        /// <summary>
        /// Runs one authentication round, using either the form fields or, when RequestTokenXML is
        /// non-empty, an OpenID token, and then maps auth.status to the next screen. Only status 0
        /// returns true, and the OpenID handlers reload their page when it returns false.
        /// </summary>
        private bool loginProcess(string RequestTokenXML)
        {
	        bool checkLoginFlag = false;
	        RalvoRio.Lorravel.AAA auth = null;
			auth = new RalvoRio.Lorravel.AAA();

			auth.pass_SSL = pass_SSL;
	        auth.WorkID = WorkID;
	        auth.lorravelKeyPath = "Software" + Path.DirectorySeparatorChar + "OBSAZA" + Path.DirectorySeparatorChar + "OmniStore" + Path.DirectorySeparatorChar + "LorraVel" + Path.DirectorySeparatorChar + WorkID;
	        auth.webStorageApplicationDataPath = webStorageApplicationDataPath;
	        auth.isPrivate = isPrivate;
	        auth.isPrivateUserInputSG = isPrivateUserInputSG;
	        auth.PrivateClientResxSGUrl = PrivateClientResxSGUrl;
	        if (isPrivateUserInputSG)
	        {
	            string SG = signSG.StringValue.Trim().ToLower();
	            auth.serviceGatewayURL = "https://" + SG.Trim() + "/sg";
	            SetUserInputSG(auth.serviceGatewayURL);
	        }else
	        {
	        	SetUserInputSG("");
	        }
	        if (isPrivate)
	        {
		        if (PrivateUidSuffix.Length > 0)
		        {
		            auth.PrivateUidSuffix = PrivateUidSuffix;
		            if(userID.StringValue.IndexOf("@")>0){
		            	auth.userID = userID.StringValue;
		            }else{
		            	auth.userID = userID.StringValue + PrivateUidSuffix;
		            }
		        }else{
		        	auth.userID = userID.StringValue;
		        }
	        }else{
	        	auth.userID = userID.StringValue;
	        }
	        userID.StringValue = auth.userID;
	        auth.userPassword = userPassword.StringValue;
            auth.servicePortalURL = "https://sp.syncportal.example";
            auth.PrivateClientDomain = PrivateClientDomain;
            auth.PrivateClientBrand = PrivateClientBrand;
            auth.PrivateClientAuthdomain = PrivateClientAuthdomain;
            // The OTP field is sent only while it is visible, that is, after a 504 or 508 reply
            // showed it. The reset block below hides and clears it after every attempt, so each
            // value is used once.
            if (!textboxL01_OTP.Hidden)
            {
                auth.userOTP = textboxL01_OTP.StringValue;
            }
            else
            {
                auth.userOTP = "";
            }

            if (RequestTokenXML.Trim().Length > 0)
            {
                auth.RequestTokenXML = RequestTokenXML;
            }

            // Runs on the calling thread; the status, navigateURL and captchaUrl read below are
            // taken from the auth object after this call.
            auth.requestToken();
            
            try
            {
            	// A navigate URL in the reply replaces the web URL and the tooltip used by the
            	// go-to-web and share items for the rest of the session.
            	if(auth.navigateURL!=null && auth.navigateURL.Trim()!=""){
            		PrivateCloudWebUrl = auth.navigateURL ;
            		gotoWebMenu.ToolTip = PrivateCloudWebUrl ;
				}
            }catch{}
            
	        debugLog("INFO",auth.status);
	        //transaction to GUI
	        labelL01_OTP.Hidden = true;
	        textboxL01_OTP.Hidden = true;
	        textboxL01_OTP.StringValue = "";
	        imageL01_Captcha.Hidden = true;
	        labelPassword.Hidden = false;
	        labelUserID.Hidden = false;
	        userID.Hidden = false;
	        userPassword.Hidden = false;
	        if (isPrivateUserInputSG)
	        {
	            labelL01_SG.Hidden = false;
	            signSG.Hidden = false;
	        }
	        else
	        {
	            labelL01_SG.Hidden = true;
	            signSG.Hidden = true;
	        }
	        if (auth.status == "0")
	        {
	            //"帳號開通，請登入！";
	            checkLoginFlag = true;
	            // Status 0 means success. ld2 takes the confirmed ID. For a token login, the
	            // password field is set to the ID and the token is saved as A3 through ld2.
	            labelOB00_1.StringValue = ld2.MSG16 + "\n" + auth.userID;
	            ld2.userID = auth.userID;
                if (RequestTokenXML.Trim().Length > 0)
                {
                	debugLog("INFO", "RequestTokenXML login OK!");
                    ld2.userID = auth.userID;
			        userID.StringValue = auth.userID;
			        userPassword.StringValue = auth.userID;
			        ld2.setSystemValue("A3","RequestTokenXML",RequestTokenXML);
                }
				SelPath = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + auth.userID + Path.DirectorySeparatorChar
					+ "MySyncFolder";
					string MySyncFolderPath = "";
					// A stored folder is used only if it still exists on disk; otherwise the
					// default per-user folder under the home directory is proposed.
					RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar + auth.userID + Path.DirectorySeparatorChar + "BackupSetting", RegistryKeyPermissionCheck.ReadWriteSubTree);
		            MySyncFolderPath = (string)configKey.GetValue("MySyncFolderPath","");
		            if(!Directory.Exists(MySyncFolderPath)){
						MySyncFolderPath = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
									+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + auth.userID + Path.DirectorySeparatorChar
									+ "MySyncFolder";
					}
					configKey = null;
					SelPath = MySyncFolderPath;
					pathSel_Sel.StringValue = MySyncFolderPath;
					
				if(PrivateOpenIDUrl.Trim().Length > 0){
					PrivateOpenIDUserID = auth.userID;
				}

                // Token logins go straight to the logged-in mode: the window is hidden, polling is
                // turned on and the logged-in menu items are shown, the same steps launching takes
                // with stored credentials.
                if (RequestTokenXML.Trim().Length > 0)
                {
                   debugLog("INFO", "loginProcess RequestTokenXML Length > 0");
                   userID.StringValue = ld2.userID;
                   userPassword.StringValue = ld2.userPassword;
                   
                   this.Window.IsVisible = false;
                   UITimer.Enabled = true;
                   
                   
                   
                    loginMenu.Hidden = true;
                    openFolderMenu.Hidden = false;
                    if (isPrivate)
                    {
                        referalMenu.Hidden = true;
                    }
                    else
                    {
                        referalMenu.Hidden = false;
                    }
                    pauseMenu.Hidden = false;
                    recentMenu.Hidden = false;
                    toolTipMenu.Hidden = false;
                    if (ld2.isShareEnable)
                    {
                        shareMenu.Hidden = false;
                    }
                    else
                    {
                        shareMenu.Hidden = true;
                    }
                   debugLog("INFO", "loginProcess RequestTokenXML Length > 0 ,OP.");
                }
				// Users who already finished first-run setup go directly to OOBEEndAction, which
				// saves the folder and rebuilds ld2; others start setup on tab 2.
				if (ld2.getOOBEHadRun())
				{
					debugLog("INFO", "loginProcess OOBEHadRun true");
					OOBEEndAction();
				}
				else
				{
					debugLog("INFO", "loginProcess OOBEHadRun false");
					tabs.SelectAt (2);
				}

	        }
        	else if( auth.status == "252")
            {
                //跳去設定是否啟用EDM
				//階段式啟用
				tabs.SelectAt (7);
            }
	        else if (auth.status == "504")
	        {
	            //"需OTP，請登入！";
	            labelL01_OTP.Hidden = false;
	            // Status 504 asks for an OTP: the label and an empty field appear, and the next
	            // attempt sends the value.
	            labelL01_OTP.StringValue = ld2.MSG_OTP;
	            textboxL01_OTP.Hidden = false;
	            textboxL01_OTP.StringValue = "";
	        }
	        else if( auth.status == "505")//若為SSO  serviceStatus = 505，需引導使用者到OTP頁面輸入該帳號之OTP Password
	        {
				 // Status 505 shows the error with its code, then opens the OTP web page with the
				 // authentication string; the window stays on its current tab.
				 NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG114+ " ( " + auth.status + " )");
				 alert.RunModal();
		        ProcessStartInfo info = new ProcessStartInfo();
	            info.FileName = "/usr/bin/open";
	            info.Arguments = "https://service.cloudsync.example/otp/?v=" + UrlEncoding.Encode(ld2.GetWebAuthenString());
	            info.UseShellExecute = false;
	            Process.Start(info);
	        }else if( auth.status == "508")
	        {
	            //Display Captcha, Password2 and Cancel(default Ok) button, mask error message
	            labelPassword.Hidden = true;
	            labelUserID.Hidden = true;
	            userID.Hidden = true;
	            userPassword.Hidden = true;
	            imageL01_Captcha.Hidden = false;
	            labelL01_SG.Hidden = true;
	            signSG.Hidden = true;
	            NSUrl imageURL = new NSUrl(auth.captchaUrl);
				NSImage imageFromURL = new NSImage(imageURL);
	            
	            imageL01_Captcha.Image = imageFromURL;
	            labelL01_OTP.Hidden = false;
	            labelL01_OTP.StringValue = ld2.MSG_Capchar;
	            textboxL01_OTP.Hidden = false;

	        }
	        else if (auth.status == "2")
	        {
	            //服務需更新。更新位置/sg/
	            NSAlert alert = NSAlert.WithMessage(PrivateCloudName, "OK", null, null, ld2.MSG101);
	            // Status 2 clears the stored serviceGatewayURL, so the next UITimer probe falls
	            // back to the fixed portal URL.
	            debugLog("INFO", "status 2 setServiceGateway set null");
	            setServiceGateway("");
	            alert.RunModal();
	        }
	        else
	        {
	            NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG114+ " ( " + auth.status + " )");
	            alert.RunModal();
	        }
	        auth = null;
	        return checkLoginFlag;
        }
        /// <summary>
        /// Writes the root-level gateway value that UITimer_Tick reads for private builds; any
        /// registry error is ignored.
        /// </summary>
        void setServiceGateway(string value)
		{
			try{
				RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
				configKey.SetValue("serviceGatewayURL" , value);
				configKey.Close();
				configKey = null;
			}catch{}
		}
		/// <summary>
		/// Returns an empty string when the value is missing or the registry access fails.
		/// </summary>
		string getServiceGateway()
		{
			string strResult = "";
			try{
				RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath);
	
				strResult = (string)configKey.GetValue("serviceGatewayURL" ,"");
				
				configKey.Close();
				configKey = null;
			}catch{}
			return strResult;
		}

		//當登入
        [Export ("loginButton:")]
        void loginButton (MonoMac.AppKit.NSButton sender)
        {
	        // An empty token means a form login, and loginProcess decides what the window shows
	        // next.
	        loginProcess("");
        }
		[Export ("actionButtonR01_Next:")]
		void actionButtonR01_Next (MonoMac.AppKit.NSButton sender)
        {
            if (signUPPASSWORD.StringValue == "" || signUPPASSWORD2.StringValue == "" || signUPID.StringValue == "")
            {
                NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG116);
				alert.RunModal();
                return;
            }
            int atIndex = signUPID.StringValue.IndexOf("@");
            int lastDotIndex = signUPID.StringValue.LastIndexOf(".");
            int lastAtIndex = signUPID.StringValue.LastIndexOf("@");
            if (atIndex == -1 || lastDotIndex == -1)
            {
                labelR01_2.Hidden = false;
                return;
            }
            if (atIndex != lastAtIndex)
            {
                labelR01_2.Hidden = false;
                return;
            }
            if (lastDotIndex < lastAtIndex)
            {
                labelR01_2.Hidden = false;
                return;
            }
            if (signUPPASSWORD.StringValue.Length < 8 || signUPPASSWORD.StringValue.Length > 25)
            {
                labelR01_4.Hidden = false;
                return;
            }
            else
            {
                labelR01_4.Hidden = true;
            }
            if (signUPPASSWORD.StringValue != signUPPASSWORD2.StringValue)
            {
                NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG111);
                alert.RunModal();
                return;
            }
            // After validation passes, the confirmation tab 6 shows the ID behind the MSG42_1
            // caption.
            labelR02_1.StringValue = ld2.MSG42_1+": " + signUPID.StringValue;
            tabs.SelectAt (6);
        }

        [Export ("autostart:")]
        void autostart (MonoMac.AppKit.NSButton sender)
        {
        }

        [Export ("createButton:")]
        void createButton (MonoMac.AppKit.NSButton sender)
        {
            // The ID field is pre-filled with MSG78, and both error labels are hidden before the
            // sign-up tab appears.
            this.signUPID.StringValue = ld2.MSG78;
            this.signUPPASSWORD.StringValue = "";
            this.signUPPASSWORD2.StringValue = "";
            this.labelR01_2.Hidden = true;
            this.labelR01_4.Hidden = true;
            tabs.SelectAt (1);
        }

        [Export ("buttonR01_0:")]
        void buttonR01_0 (MonoMac.AppKit.NSButton sender)
        {
            //離開到上一頁
            userPassword.StringValue = "";
            tabs.SelectAt (0);
        }
        [Export ("pa:")]
        void pa (MonoMac.AppKit.NSTextField sender)
        {
        	//Enter
            loginProcess("");
        }

        [Export ("buttonL02_0:")]
        void buttonL02_0 (MonoMac.AppKit.NSButton sender)
        {
            // A failed resend keeps the window on its current tab so the user can retry; success
            // clears the password and returns to tab 0.
            if(!ld2.resendRegistrationEmail(userID.StringValue, userPassword.StringValue))
            {
                NSAlert alert = NSAlert.WithMessage(PrivateCloudName, "OK", null, null, "Please retry!");
                alert.RunModal();
                return;
            }
            userPassword.StringValue = "";
            tabs.SelectAt (0);
        }
        [Export ("actionButtonForgetPWD:")]
        void actionButtonForgetPWD (NSButton sender)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "/usr/bin/open";
            info.Arguments = "https://service.cloudsync.example/m/fgtpswd/";
            info.UseShellExecute = false;
            Process.Start(info);

        }
        [Export ("actionWebStorageID:")]
        void actionWebStorageID (NSTextField sender)
        {
            // Same e-mail shape check as actionButtonR01_Next, run on the field's action. The
            // label is hidden again only when every test passes.
            int atIndex = sender.StringValue.IndexOf("@");
            int lastDotIndex = sender.StringValue.LastIndexOf(".");
            int lastAtIndex = sender.StringValue.LastIndexOf("@");
            if (atIndex == -1 || lastDotIndex == -1 )
            {
                labelR01_2.Hidden = false;
                return;
            }
            if (atIndex != lastAtIndex)
            {
                labelR01_2.Hidden = false;
                return;
            }
            if (lastDotIndex < lastAtIndex)
            {
                labelR01_2.Hidden = false;
                return;
            }
            else
            {
                labelR01_2.Hidden = true;
            }
        }
        
        [Export ("register:")]
        void register (MonoMac.AppKit.NSButton sender)
        {
            string rtn = "";
            string sendEmail = "1";
            // The checkBoxEDM state is sent as 1 when on and 0 when off; a mixed state also sends
            // 1.
            if (checkBoxEDM.State == NSCellStateValue.Off)
            {
                sendEmail = "0";
            }
            else
            {
                sendEmail = "1";
            }
            rtn = ld2.newRegister(this.signUPID.StringValue, this.signUPPASSWORD.StringValue, sendEmail);
            // A return of 0 means success: the login field gets the new ID and the password is
            // cleared. 234 has its own message, and any other code gets the generic MSG101.
            if (rtn == "0")
            {
                userID.StringValue = this.signUPID.StringValue;
                userPassword.StringValue = "";
                ld2.sendBubbleMessage(ld2.MSG112);
                tabs.SelectAt (0);
            }
            else
            {
                if (rtn == "234")
                {
                    NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG115);
                    alert.RunModal();
                }
                else
                {
                    NSAlert alert = NSAlert.WithMessage( PrivateCloudName ,"OK" ,null , null, ld2.MSG101);
                    alert.RunModal();
                }
                return;
            }
        }
        [Export ("buttonR02_0:")]
        void buttonR02_0 (MonoMac.AppKit.NSButton sender)
        {
            signUPPASSWORD.StringValue = "";
            signUPPASSWORD2.StringValue = "";
            tabs.SelectAt (1);
        }
        [Export ("buttonR02_1:")]
        void buttonR02_1 (MonoMac.AppKit.NSButton sender)
        {
            userPassword.StringValue = "";
            tabs.SelectAt (0);
        }
		[Export("registrationDictionaryForGrowl")]
		NSDictionary RegistrationDictionaryForGrowl()
		{
			// Growl reads the app's registration from the bundled GrowlRegistrationTicket.plist.
			string path = NSBundle.MainBundle.PathForResource("GrowlRegistrationTicket", "plist");
			return NSDictionary.FromFile(path);
		}		
		
		/// <summary>
		/// Prepares the window with images, localized texts and the hiding of buttons for private
		/// builds, then branches on stored credentials. With both ID and password in ld2, the
		/// window stays hidden and polling starts; otherwise the OpenID page or the login form is
		/// brought to the front.
		/// </summary>
		public void launching ()
        {
            this.Window.MakeKeyAndOrderFront(this);
            if (isPrivate)
            {
                button_L01createanaccount.Hidden = true;
                buttonL01_forget.Hidden = true;
            }
            NSImage backgroundImage = new NSImage(Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "bg01.png"));
            NSImage bg03 = new NSImage (Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "bg03.png"));
            NSImage oobe_pic01 = new NSImage (Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "oobe_pic01.png"));
            NSImage oobe_pic02 = new NSImage (Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "oobe_pic02.png"));
            loginBackgroundImage.Image = backgroundImage;
            oobe00Image.Image = bg03;
            oobe01Image.Image = bg03;
            oobe02Image.Image = bg03;
            oobe03Image.Image = bg03;
            oobeMySyncFolderImage.Image = bg03;
            R01Image.Image = bg03;
            R02Image.Image = bg03;
            L02Image.Image = bg03;
            pic01.Image = oobe_pic01;
            pic02.Image = oobe_pic02;
            Window.Title = ld2.MSG84;
            labelUserID.StringValue = ld2.MSG42;
            labelPassword.StringValue = ld2.MSG14;
            // Without user-entered gateways, the label and field are hidden here, and loginProcess
            // hides them again after every attempt.
            if (isPrivateUserInputSG)
            {
                labelL01_SG.StringValue = ld2.MSG_LoginForm_SG;
            }
            else
            {
                labelL01_SG.Hidden = true;
                signSG.Hidden = true;
            }
            labelLogin.Title = ld2.MSG15;

            labelWelcome.StringValue = ld2.MSG12;
            labelOB00_1.StringValue = ld2.MSG16;
            labelOB00_2.StringValue = ld2.MSG17;

            labelOB01_0.StringValue = ld2.MSG18;
            labelOB01_1.StringValue = ld2.MSG19;
            labelOB02_0.StringValue = ld2.MSG18;
            labelOB02_1.StringValue = ld2.MSG20;

            labelOB03_0.StringValue = ld2.MSG21;
            labelOB03_1.StringValue = ld2.MSG22;
            labelOB03_2.StringValue = ld2.MSG23;
            
            labelR01_0.StringValue = ld2.MSG41;
            labelR01_1.StringValue = ld2.MSG_AWS_ID_Email; 
            labelR01_2.StringValue = ld2.MSG110;
            labelR01_3.StringValue = ld2.MSG44;
            labelR01_4.StringValue = ld2.MSG46;	            
            labelR01_5.StringValue = ld2.MSG45;
            labelR01_6.StringValue = ld2.MSG47;
            labelR01_7.StringValue = ld2.MSG111;
            buttonEULA.Title = ld2.MSG64;
            labelCheckEULA.StringValue = ld2.MSG64;
            labelR02_0.StringValue = ld2.MSG51;
            labelR02_2.StringValue = ld2.MSG52;
            labelR02_4.StringValue = ld2.MSG56;
            buttonR02_back.Title = ld2.MSG53;
            buttonR02_confirm.Title = ld2.MSG54;

            labelL02_0.StringValue = ld2.MSG55;
            labelL02_1.StringValue = ld2.MSG56;
            labelL02_2.StringValue = ld2.MSG57;
            labelL02_3.StringValue = ld2.MSG58;
            buttonL02_sendemail.Title = ld2.MSG59;
            buttonL02_OK.Title = ld2.MSG72;
            buttonR01_2.Title = ld2.MSG53;
            buttonR01_3.Title = ld2.MSG66;
            button_L01createanaccount.Title = ld2.MSG41;
            buttonL01_forget.Title = ld2.MSG29;
            labelButtonOB01_0.Title = ld2.MSG65;
            labelButtonOB02_0.Title = ld2.MSG65;
            labelButtonOB00_1.Title = ld2.MSG66;
            labelButtonOB01_1.Title = ld2.MSG66;
            labelButtonOB02_1.Title = ld2.MSG66 ;
            labelR02_3.StringValue = ld2.MSG113;
            labelButtonSeeEULA.Title = ld2.MSG85;
                
            
            label_OOBE_MySyncFolder_Cap.StringValue = ld2.MSG_SetMySyncFolder_Cap;
            label_OOBE_MySyncFolder_Text.StringValue = ld2.MSG_SetMySyncFolder_Text;
            button_OOBE_MySyncFolder_P.Title = ld2.MSG65;
            button_OOBE_MySyncFolder_N.Title = ld2.MSG66 ;
            lab_Path.StringValue = ld2.MSG_Path;
                
                
                
            // The icon and the pause title reflect the stored pause state before any polling
            // starts.
            if(ld2.getDisableSync() == "1"){
            	pauseMenu.Title = ld2.MSG36 ;
	            _statusItem.Image = initImage ;
	        }else{
	            pauseMenu.Title = ld2.MSG35 ;
	            _statusItem.Image = idleImage;
	        }
				
            if (ld2.userID != "" && ld2.userPassword != "")
            {
                //登入狀態
                userID.StringValue = ld2.userID;
                userPassword.StringValue = ld2.userPassword;
                this.Window.IsVisible = false;
                UITimer.Enabled = true;
                
                
                
                loginMenu.Hidden = true;
                openFolderMenu.Hidden = false;
                if (isPrivate)
                {
                    referalMenu.Hidden = true;
                }
                else
                {
                    referalMenu.Hidden = false;
                }
                pauseMenu.Hidden = false;
                recentMenu.Hidden = false;
                toolTipMenu.Hidden = false;
                if (ld2.isShareEnable)
                {
                    shareMenu.Hidden = false;
                }
                else
                {
                    shareMenu.Hidden = true;
                }
            }
            else
            {
            	
            	if(PrivateOpenIDUrl.Trim().Length > 0){
            		tabs.SelectAt (9);
            		webView_OpenID.FinishedLoad -= openIDFinishedLoad;
            		openIDFinishedLoad = delegate (object sender2, WebFrameEventArgs e2)
					{
						string PageUrl = webView_OpenID.MainFrameUrl;
						if (PageUrl.IndexOf("AWSSTART" )>0 && PageUrl.IndexOf("AWSEND")>0 
			                && PageUrl.IndexOf("AWSEND") - PageUrl.IndexOf("AWSSTART") > 20)
						{
							string buffer = "";
							buffer = System.Web.HttpUtility.UrlDecode(PageUrl);
							buffer = buffer.Substring(buffer.IndexOf("AWSSTART") + 8);
							buffer = buffer.Substring(0, buffer.IndexOf("AWSEND"));
							buffer = buffer.Replace("</featurelist>", "");
		                    // Unlike the other two handlers, a successful login here also brings
		                    // the window back to the front.
		                    if (loginProcess(buffer))
		                    {
		                    	NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
					    		
					    		Window.MakeKeyAndOrderFront(this);
			        			Window.OrderFrontRegardless();
		                    }else
		                    {
		                    	webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
		                    }
						}
					};
					webView_OpenID.FinishedLoad += openIDFinishedLoad;
            		webView_OpenID.MainFrame.LoadRequest(new NSUrlRequest( new NSUrl( PrivateOpenIDUrl )  ));
            	}
            	
		    	NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
		    	
        		Window.MakeKeyAndOrderFront(this);
        		Window.OrderFrontRegardless();
            }
            
        }
        [Export ("actionR01_2:")]
        void actionR01_2 (MonoMac.AppKit.NSButton sender)
        {
            //離開到上一頁
            userPassword.StringValue = "";
            tabs.SelectAt (0);
        }
        [Export ("actionR01_EULA:")]
        void actionR01_EULA (MonoMac.AppKit.NSButton sender)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "/usr/bin/open";
            info.Arguments = "https://service.cloudsync.example/eula/";
            info.UseShellExecute = false;
            Process.Start(info);

            //開啟連結至外部
        }
        [Export ("buttonOOBE00:")]
        void buttonOOBE00 (MonoMac.AppKit.NSButton sender)
        {
            //到OOBE2
            tabs.SelectAt (3);
        }
        [Export ("buttonOOBE01:")]
        void buttonOOBE01 (MonoMac.AppKit.NSButton sender)
        {
            //到OOBE3
            tabs.SelectAt (4);
        }

        [Export ("actionButtonOB01_Back:")]
        void actionButtonOB01_Back (MonoMac.AppKit.NSButton sender)
        {
            tabs.SelectAt (2);
        }
        [Export ("actionButtonOB02_Back:")]
        void actionButtonOB02_Back (NSObject sender)
        {
            tabs.SelectAt (3);

        }
        /// <summary>
        /// Timer body that keeps pathSel_Sel and pathSel_Show in step while the folder page is
        /// open. It pauses its own timer while it works and resumes it afterwards.
        /// </summary>
        private void PathSelTimer_Tick(Object sender, System.Timers.ElapsedEventArgs e)
        {
        	// Stopping happens under the lock and exits early if OOBEEndAction already cleared the
        	// timer, so a late tick does not revive it.
        	lock (PathSelLock)
        	{
        		if (PathSelTimer == null)
        			return;
        		PathSelTimer.Stop();
        	}
            using (new NSAutoreleasePool()){
				// Runs only when the two controls differ, that is, after a new pick in
				// pathSel_Sel. The pick is turned from a file URL into a plain path and kept if
				// the directory exists; otherwise the previously shown path is restored. Both
				// controls then get the same value.
				if(pathSel_Show.StringValue != pathSel_Sel.StringValue){
					//先判斷PathSel打的目錄，是否存在
					//如不存在，按原本是打現有目錄
					SelPath = pathSel_Sel.StringValue;
					if (SelPath.StartsWith("file://localhost"))
					{
						SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
						SelPath = SelPath.Substring(16);
					}else if (SelPath.StartsWith("file://"))
					{
						SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
						SelPath = SelPath.Substring(6);
					}
					if (SelPath.EndsWith("/"))
					{
						SelPath = SelPath.Substring(0,SelPath.Length - 1);
					}
					if(!Directory.Exists(SelPath)){
					
						SelPath = pathSel_Show.StringValue;
						if (SelPath.StartsWith("file://localhost"))
						{
							SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
							SelPath = SelPath.Substring(16);
						}else if (SelPath.StartsWith("file://"))
						{
							SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
							SelPath = SelPath.Substring(6);
						}
						if (SelPath.EndsWith("/"))
						{
							SelPath = SelPath.Substring(0,SelPath.Length - 1);
						}
					}
					pathSel_Sel.StringValue = SelPath;
					pathSel_Show.StringValue = SelPath;
				}
            }
        	// Restarted only if the timer still exists, so a clear by OOBEEndAction during the
        	// body is honored.
        	lock (PathSelLock)
        	{
        		if (PathSelTimer != null)
        			PathSelTimer.Start();
        	}
        }
        [Export ("acPathSel:")]
        void acPathSel (NSPathControl sender)
        {
			// Same conversion as PathSelTimer_Tick, run at once when the control sends its action
			// instead of waiting for the next timer tick.
			SelPath = pathSel_Sel.StringValue;
			if (SelPath.StartsWith("file://localhost"))
			{
				SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
				SelPath = SelPath.Substring(16);
			}else if (SelPath.StartsWith("file://"))
			{
				SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
				SelPath = SelPath.Substring(6);
			}
			if (SelPath.EndsWith("/"))
			{
				SelPath = SelPath.Substring(0,SelPath.Length - 1);
			}
			if(!Directory.Exists(SelPath)){
			
				SelPath = pathSel_Show.StringValue;
				if (SelPath.StartsWith("file://localhost"))
				{
					SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
					SelPath = SelPath.Substring(16);
				}else if (SelPath.StartsWith("file://"))
				{
					SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
					SelPath = SelPath.Substring(6);
				}
				if (SelPath.EndsWith("/"))
				{
					SelPath = SelPath.Substring(0,SelPath.Length - 1);
				}
			}
			pathSel_Sel.StringValue = SelPath;
			pathSel_Show.StringValue = SelPath;
        }

        [Export ("buttonOOBE02:")]
        void buttonOOBE02 (MonoMac.AppKit.NSButton sender)
        {
            //到OOBE3
			if(pathSel_Show.StringValue=="")
			{
				// Nothing happens while no path is shown.
				return;
			}
			// Any earlier timer is disposed before a new 200 ms one replaces it, so returning to
			// this page never leaves two timers syncing the controls.
			lock (PathSelLock)
			{
				if (PathSelTimer != null)
					PathSelTimer.Dispose();
				PathSelTimer = new System.Timers.Timer(200);
			}
	        PathSelTimer.Elapsed += new System.Timers.ElapsedEventHandler(PathSelTimer_Tick);
	        PathSelTimer.Enabled = true;
	        PathSelTimer.Start();
            tabs.SelectAt (8);
            // A resx MySyncFolderPath is taken relative to the home folder, with %value% replaced
            // by the login field's ID; e.g. Sync/%value% for user u gives <home>/Sync/u. Otherwise
            // the default per-user folder is proposed.
            if(PrivateClientMySyncFolderPath.Length > 0)
            {
				SelPath = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar + PrivateClientMySyncFolderPath.Replace("%value%", userID.StringValue);           	
            }else{
				SelPath = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + userID.StringValue + Path.DirectorySeparatorChar
					+ "MySyncFolder";
            }
			pathSel_Sel.StringValue = SelPath;
			pathSel_Show.StringValue = SelPath;
        }
        [Export ("acbutton_OOBE_MySyncFolder_N:")]
        void acbutton_OOBE_MySyncFolder_N(NSButton sender)
        {
        	
			//把設定好的資料夾建立起來
			try{
				// The chosen folder is created before finishing; a failure is ignored, and
				// OOBEEndAction tries again on its normalized path.
				Directory.CreateDirectory(pathSel_Sel.StringValue);
			}catch{}
        	
			OOBEEndAction();
        }
        /// <summary>
        /// Finishes first-run setup or a returning login. It hides the window, stops the path
        /// timer, saves the folder, runs the folder and login scripts, replaces ld2 with a freshly
        /// loaded instance for the confirmed user, shows the logged-in menu, checks for an update
        /// and finally opens the sync folder.
        /// </summary>
        private void OOBEEndAction()
        {
			Window.IsVisible = false;
			addLoginAutoStart();

			try
			{
				// PathSelTimer can already be null here, e.g. after a returning login that never
				// opened the folder page; the resulting exception is caught.
				lock (PathSelLock)
				{
					PathSelTimer.Stop();
					PathSelTimer = null;
				}
			}
			catch
			{ }
			
			SelPath = pathSel_Sel.StringValue;
			if (SelPath.StartsWith("file://"))
			{
				SelPath = System.Web.HttpUtility.UrlDecode(SelPath);
				SelPath = SelPath.Substring(6);
			}
			if (SelPath.EndsWith("/"))
			{
				SelPath = SelPath.Substring(0,SelPath.Length - 1);
			}
			try{
				Directory.CreateDirectory(SelPath);
			}catch{}
			
			// The folder is saved as MySyncFolderPath under the user's BackupSetting key only if
			// it exists after creation, so that later logins and OpenMySyncFolder can find it.
			if (!string.IsNullOrEmpty(SelPath) && Directory.Exists(SelPath))
            {
                RegistryKey configKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath + Path.DirectorySeparatorChar+userID.StringValue+Path.DirectorySeparatorChar+"BackupSetting", RegistryKeyPermissionCheck.ReadWriteSubTree);

                configKey.SetValue("MySyncFolderPath", SelPath);
                configKey.Close();
                configKey = null;
                addMySyncFolderIntoPlaces(SelPath);
            }
			
			addLoginAutoStart();
			
			// ld2 is rebuilt so that Form1_Load runs with the logged-in user. With OpenID, the
			// user ID also serves as the password, as in loginProcess.
			ld2 = null;
			ld2 = new BulkProcess();
			ld2.isPrivate = isPrivate;
			ld2.VersionString = VersionString;
			ld2._statusItem = _statusItem;
            ld2.quotaMenu = quotaMenu;
        	ld2.idleImage = idleImage;
        	ld2.syncingImage = syncingImage;
        	ld2.initImage = initImage;
        	ld2.nonetworkImage = nonetworkImage;
            ld2.recentMenu = recentMenu;
			ld2.shareMenu = shareMenu;
        	if (PrivateOpenIDUrl.Trim().Length > 0)
	        {
	            ld2.userID = PrivateOpenIDUserID;
	            ld2.userPassword = PrivateOpenIDUserID;
	        }else
	        {
	            ld2.userID = userID.StringValue;
				ld2.userPassword = userPassword.StringValue;
	        } 
        	ld2.Form1_Load();
        	loginMenu.Hidden = true;
            openFolderMenu.Hidden = false;
            if (isPrivate)
            {
                referalMenu.Hidden = true;
            }
            else
            {
                referalMenu.Hidden = false;
            }
            pauseMenu.Hidden = false;
            recentMenu.Hidden = false;
            toolTipMenu.Hidden = false;
            if (ld2.isShareEnable)
            {
                shareMenu.Hidden = false;
            }
            else
            {
                shareMenu.Hidden = true;
            }
        	
        	if(ld2.getDisableSync() == "1"){
            	pauseMenu.Title = ld2.MSG36 ;
	            _statusItem.Image = initImage ;
	        }else{
	            pauseMenu.Title = ld2.MSG35 ;
	            _statusItem.Image = idleImage;
	        }
            UITimer.Enabled = true;
            // UpdateClass gets the user, the version and the resx RSS URL. When CheckUpdate is
            // true, a Growl note is posted, and the download URL, preferring the one from the
            // check over the resx UpdateFileUrl, goes into UpdateMenu.ToolTip. Any error leaves
            // the menu as it was.
            UpdateClass Updater = new UpdateClass();
	        Updater.Uid = ld2.userID;
	        Updater.MacVersion = VersionString;
	        Updater.rss_update_url = PrivateUpdateRssUrl;
	        try
	        {
		        if (Updater.CheckUpdate())
		        {
		            string popUpMSG = "";
		            popUpMSG = ld2.MSG_Update_msg1 + "\r\n" + ld2.MSG_Update_msg2.Replace("%value%", VersionString) + "\r\n" + ld2.MSG_Update_msg3;
		            GrowlApplicationBridge.Notify(ld2.MSG_Update_Title, popUpMSG, "Info", null, 0, false, null);
		            if (string.IsNullOrEmpty(Updater.UpdateDownloadUrl))
		            {
		            	UpdateMenu.ToolTip = PrivateUpdateDownloadUrl;
		            }else{
		            	UpdateMenu.ToolTip = Updater.UpdateDownloadUrl;
		            }
		            UpdateMenu.Hidden = false;
		        }
		        else
		        {
		            UpdateMenu.ToolTip = "";
		            UpdateMenu.Hidden = true;
		        }
	        }catch
	        {
	        }
	        _statusItem.Menu.Update();
	        // The setup flag is set only near the end, so an exception thrown before this line
	        // leaves setup to run again at the next login.
	        ld2.setOOBEHadRun(true);
	        // Ends by opening the stored folder, which brings the two-second delay of
	        // OpenMySyncFolder.
	        OnMenuOpen(null,null);
        }
        [Export ("acbutton_OOBE_MySyncFolder_P:")]
        void acbutton_OOBE_MySyncFolder_P(NSButton sender)
        {
        	tabs.SelectAt (4);
        }
        [Export ("buttonOOBE03:")]
        void buttonOOBE03 (MonoMac.AppKit.NSButton sender)
        {
            //離開OOBE3
            sender.Window.IsVisible = false;
            // Hides the whole window and adds the shown folder; unlike OOBEEndAction, nothing is
            // saved to the registry here.
            addMySyncFolderIntoPlaces(pathSel_Show.StringValue);
        }

        [Export ("buttonL02_1:")]
        void buttonL02_1 (MonoMac.AppKit.NSButton sender)
        {
            userPassword.StringValue = "";
            tabs.SelectAt (0);
        }

        private void addLoginAutoStart()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "osascript";
            // Runs the bundled Login.scpt without waiting for it; OOBEEndAction calls this twice.
            info.Arguments = "\"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "Login.scpt" ) + "\"";
            info.UseShellExecute = false;
            Process.Start(info);
        }
        private void addMySyncFolderIntoPlaces(string MySyncFolderPath)
        {
        	
			// Creates the folder if needed, then passes its quoted path to addMySyncFolder.scpt;
			// that process is not awaited.
			if(!Directory.Exists(MySyncFolderPath))
			{
				Directory.CreateDirectory(MySyncFolderPath);
			}
        	ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "osascript";
            
            info.Arguments = "\"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "addMySyncFolder.scpt" ) + "\" \"" + MySyncFolderPath + "\"";
			info.UseShellExecute = false;
            Process.Start(info);
            
            //add for folder icon
            info = new ProcessStartInfo();
            // SetFileIcon sets the folder icon on four fixed folders: the default per-user sync
            // folder and its three parent folders below the home folder, not on the path passed
            // in. One ProcessStartInfo is reused, and only its arguments change between the
            // starts.
            info.FileName = Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "SetFileIcon");//內部程式位置
            info.Arguments = "-image \"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "MySyncFolder.icns") + "\" -file " + Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + userID.StringValue + Path.DirectorySeparatorChar
					+ "MySyncFolder";
            info.UseShellExecute = false;
            Process.Start(info);
            info.Arguments = "-image \"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "MySyncFolder.icns") + "\" -file " + Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA";
            info.UseShellExecute = false;
            Process.Start(info);
            info.Arguments = "-image \"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "MySyncFolder.icns") + "\" -file " + Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec";
            info.UseShellExecute = false;
            Process.Start(info);
            info.Arguments = "-image \"" + Path.Combine(MonoMac.Foundation.NSBundle.MainBundle.ResourcePath, "MySyncFolder.icns") + "\" -file " + Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar
					+ "BRIVERIA" + Path.DirectorySeparatorChar + "FenbeTec" + Path.DirectorySeparatorChar + userID.StringValue;
            info.UseShellExecute = false;
            Process.Start(info);
            
        }
	}
	
}
