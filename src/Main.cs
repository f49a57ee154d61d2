/*
 * Initializes the shared NSApplication, installs AppDelegate as its delegate and runs it; once
 * launched, the delegate creates a MainWindowController and calls launching on it.
 */
namespace FenbeTec
{
	using System;
	using MonoMac.Foundation;
	using MonoMac.AppKit;

	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			NSApplication.SharedApplication.Delegate = new AppDelegate ();
			NSApplication.Main (args);
		}
	}

	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public override void FinishedLaunching (NSObject notification)
		{
			mainWindowController = new MainWindowController ();
			mainWindowController.launching ();
		}
	}
}
