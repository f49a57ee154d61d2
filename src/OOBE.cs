namespace FenbeTec
{
	using System;
	using System.Windows.Forms;
	using MonoMac.Foundation;
	using MonoMac.AppKit;

	// The strongly typed NSWindow
	[Register ("OOBE")]
	public class OOBE : NSWindow
	{		
		#region Constructors

		// Called when created from unmanaged code
		public OOBE (nint handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public OOBE (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion
	}

	/// <summary>
	/// The XIB and the Objective-C runtime find this controller by the registered name, so changing
	/// it breaks that binding.
	/// </summary>
	[Register ("OOBEController")]
	public class OOBEController : NSWindowController
	{
		//called when created from unmanaged code
		public OOBEController (nint handle) : base (handle)
		{
			Initialize ();
		}
		
		// called when created directly reading from an XIB file
		[Export ("initWithCoder:")]
		public OOBEController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public OOBEController () : base ("OOBE")
		{
			Initialize ();
		}

		#region Computed Properties
		public new OOBE Window {
			// The cast holds only while the nib's window is an OOBE; any other window class throws
			// InvalidCastException here.
			get { return (OOBE)base.Window; }
		}
		#endregion
		
		//shared initialization code
		void Initialize ()
		{
		}
	}



}
