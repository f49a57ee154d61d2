namespace FenbeTec
{
	using System;
	using MonoMac.Foundation;
	using MonoMac.AppKit;

	// The strongly typed NSWindow
	[Register ("Preferences")]
	public class Preferences : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public Preferences (nint handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public Preferences (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion
	}
}
