// Stand-in for MonoMac.Growl (the Growl notification framework): notifications are written to standard output.
using System;
using MonoMac.Foundation;

namespace MonoMac.Growl
{
	public static class GrowlApplicationBridge
	{
		public static NSObject WeakDelegate { get; set; }

		public static void Notify (string title, string description, string notificationName, NSData iconData, int priority, bool isSticky, NSObject clickContext)
		{
			Console.WriteLine ("Growl: " + title + ": " + description);
		}
	}
}
