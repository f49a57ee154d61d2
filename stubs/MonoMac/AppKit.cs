// Stand-in for MonoMac.AppKit (Cocoa's AppKit): windows, controls, the status-bar item, menus and alerts
// are plain objects that keep what is set on them; nothing is drawn. Alerts print to standard output.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching (NSObject notification)
		{
		}
	}

	public class NSApplication : NSObject
	{
		static NSApplication sharedApplication;

		public static void Init ()
		{
			if (sharedApplication == null)
				sharedApplication = new NSApplication ();
		}

		public static NSApplication SharedApplication {
			get {
				Init ();
				return sharedApplication;
			}
		}

		public NSApplicationDelegate Delegate { get; set; }

		// Runs the "event loop": tells the delegate the program has launched, then waits;
		// the program's timers do the work and Environment.Exit ends it.
		public static void Main (string[] args)
		{
			NSApplicationDelegate appDelegate = SharedApplication.Delegate;
			if (appDelegate != null)
				appDelegate.FinishedLaunching (null);
			Thread.Sleep (Timeout.Infinite);
		}

		public void ActivateIgnoringOtherApps (bool flag)
		{
		}
	}

	public class NSWindow : NSObject
	{
		public NSWindow ()
		{
		}

		public NSWindow (nint handle) : base (handle)
		{
		}

		public NSWindow (NSCoder coder) : base (coder)
		{
		}

		public bool IsVisible { get; set; }

		public string Title { get; set; }

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			IsVisible = true;
		}

		public void OrderFrontRegardless ()
		{
			IsVisible = true;
		}

		internal override void OutletCreated (NSObject outlet)
		{
			NSView view = outlet as NSView;
			if (view != null)
				view.Window = this;
		}
	}

	public class NSWindowController : NSObject
	{
		readonly string windowNibName;
		NSWindow window;

		public NSWindowController (IntPtr handle) : base (handle)
		{
		}

		public NSWindowController (nint handle) : base (handle)
		{
		}

		public NSWindowController (NSCoder coder) : base (coder)
		{
		}

		public NSWindowController (string windowNibName)
		{
			this.windowNibName = windowNibName;
		}

		// "Loads the nib" on first use: the window is the NSWindow subclass registered under the nib name.
		public NSWindow Window {
			get {
				lock (this) {
					if (window == null && windowNibName != null) {
						window = (NSWindow)Activator.CreateInstance (FindWindowType (windowNibName), new NSCoder ());
						AwakeFromNib ();
					}
					return window;
				}
			}
		}

		Type FindWindowType (string name)
		{
			List<Assembly> assemblies = new List<Assembly> ();
			assemblies.Add (GetType ().Assembly);
			assemblies.AddRange (AppDomain.CurrentDomain.GetAssemblies ());
			foreach (Assembly assembly in assemblies) {
				Type[] types;
				try {
					types = assembly.GetTypes ();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types;
				}
				foreach (Type t in types) {
					if (t == null || !typeof (NSWindow).IsAssignableFrom (t))
						continue;
					RegisterAttribute register = (RegisterAttribute)Attribute.GetCustomAttribute (t, typeof (RegisterAttribute), false);
					if (register != null && register.Name == name)
						return t;
				}
			}
			return typeof (NSWindow);
		}

		internal override void OutletCreated (NSObject outlet)
		{
			NSView view = outlet as NSView;
			if (view != null)
				view.Window = Window;
		}
	}

	public class NSView : NSObject
	{
		public bool Hidden { get; set; }

		public NSWindow Window { get; internal set; }
	}

	public class NSCell : NSObject
	{
		public string StringValue { get; set; }

		public string Title { get; set; }

		public int Tag { get; set; }
	}

	public enum NSCellStateValue
	{
		Mixed = -1,
		Off = 0,
		On = 1
	}

	public class NSControl : NSView
	{
		NSCell cell;

		public NSControl ()
		{
			Enabled = true;
			StringValue = "";
		}

		public bool Enabled { get; set; }

		public string StringValue { get; set; }

		public virtual NSCell SelectedCell {
			get {
				if (cell == null)
					cell = new NSCell ();
				return cell;
			}
		}
	}

	public class NSButton : NSControl
	{
		public string Title { get; set; }

		public NSCellStateValue State { get; set; }

		// A check box's cell holds its state: "0" off, "1" on.
		public override NSCell SelectedCell {
			get {
				NSCell cell = base.SelectedCell;
				cell.StringValue = ((int)State).ToString ();
				return cell;
			}
		}

		public event EventHandler Activated;

		public void PerformClick (NSObject sender)
		{
			EventHandler handler = Activated;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	public class NSTextField : NSControl
	{
	}

	public class NSStepper : NSControl
	{
	}

	public class NSPathControl : NSControl
	{
		// As one from the nib, it shows a folder (here the home folder) before the user picks one.
		public NSPathControl ()
		{
			StringValue = "file://localhost" + Environment.GetFolderPath (Environment.SpecialFolder.UserProfile) + "/";
		}
	}

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
	}

	// A radio group of two cells tagged 0 and 1 (the program's matrices); the first is selected.
	public class NSMatrix : NSControl
	{
		readonly NSCell[] cells = { new NSCell { Tag = 0 }, new NSCell { Tag = 1 } };
		NSCell selectedCell;

		public NSMatrix ()
		{
			selectedCell = cells [0];
		}

		public NSCell[] Cells {
			get { return cells; }
		}

		public override NSCell SelectedCell {
			get { return selectedCell; }
		}

		public bool SelectCellWithTag (int tag)
		{
			foreach (NSCell cell in cells) {
				if (cell.Tag == tag) {
					selectedCell = cell;
					return true;
				}
			}
			return false;
		}
	}

	public class NSTabView : NSView
	{
		public int SelectedIndex { get; private set; }

		public void SelectAt (int index)
		{
			SelectedIndex = index;
		}
	}

	public class NSToolbarItem : NSObject
	{
		public string Label { get; set; }

		public int Tag { get; set; }
	}

	public class NSImage : NSObject
	{
		public NSImage (string fileName)
		{
			Source = fileName;
		}

		// The image is not downloaded: it keeps its address.
		public NSImage (NSUrl url)
		{
			Source = url == null ? null : url.AbsoluteString;
		}

		// The path or URL the image was made from.
		public string Source { get; private set; }
	}

	public class NSStatusBar : NSObject
	{
		static NSStatusBar systemStatusBar;

		public static NSStatusBar SystemStatusBar {
			get {
				if (systemStatusBar == null)
					systemStatusBar = new NSStatusBar ();
				return systemStatusBar;
			}
		}

		public NSStatusItem CreateStatusItem (float length)
		{
			return new NSStatusItem ();
		}
	}

	public class NSStatusItem : NSObject
	{
		// Returns the very instance that was set (the tray animation compares references).
		public NSImage Image { get; set; }

		public string ToolTip { get; set; }

		public string Title { get; set; }

		public NSMenu Menu { get; set; }

		public bool HighlightMode { get; set; }
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		public NSMenu (string title)
		{
			Title = title;
		}

		public string Title { get; set; }

		public void AddItem (NSMenuItem item)
		{
			lock (items)
				items.Add (item);
		}

		public NSMenuItem[] ItemArray ()
		{
			lock (items)
				return items.ToArray ();
		}

		// What a click on the item at `index` does: the item's Activated.
		public void PerformActionForItem (int index)
		{
			ItemArray () [index].RaiseActivated ();
		}

		public void Update ()
		{
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem (string title)
		{
			Title = title;
		}

		public static NSMenuItem SeparatorItem {
			get { return new NSMenuItem (""); }
		}

		public string Title { get; set; }

		public string ToolTip { get; set; }

		public bool Hidden { get; set; }

		public event EventHandler Activated;

		internal void RaiseActivated ()
		{
			EventHandler handler = Activated;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
	}

	public class NSAlert : NSObject
	{
		NSButton[] buttons;

		public static NSAlert WithMessage (string message, string defaultButton, string alternateButton, string otherButton, string informativeText)
		{
			NSAlert alert = new NSAlert ();
			alert.MessageText = message;
			alert.InformativeText = informativeText;
			List<NSButton> buttons = new List<NSButton> ();
			buttons.Add (new NSButton { Title = defaultButton ?? "OK" });
			if (alternateButton != null)
				buttons.Add (new NSButton { Title = alternateButton });
			if (otherButton != null)
				buttons.Add (new NSButton { Title = otherButton });
			alert.buttons = buttons.ToArray ();
			return alert;
		}

		public string MessageText { get; set; }

		public string InformativeText { get; set; }

		public NSButton[] Buttons {
			get { return buttons; }
		}

		// The last alert run; the button (0 first, 1 second, 2 third) the next alert answers with.
		public static NSAlert Last;
		public static int Answer;

		// Prints the alert and answers with button Answer, then the first again (NSAlertFirstButtonReturn + index).
		public int RunModal ()
		{
			Last = this;
			int answer = Answer;
			Answer = 0;
			Console.WriteLine ("NSAlert: " + MessageText + ": " + InformativeText);
			buttons [answer].PerformClick (this);
			return 1000 + answer;
		}
	}
}
