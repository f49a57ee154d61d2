// Stand-in for MonoMac.Foundation (Cocoa's Foundation framework) and Xamarin's nint:
// plain objects that keep what is set on them, enough for the program to run without a Mac.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System
{
	// Stand-in for Xamarin's native integer (used only as the handle parameter of constructors).
	public struct nint
	{
		readonly long value;

		public nint (long value)
		{
			this.value = value;
		}
	}
}

namespace MonoMac.ObjCRuntime
{
	// Stand-in for MonoMac.ObjCRuntime: the code names the namespace but uses nothing from it;
	// this one type makes the namespace exist.
	static class Runtime
	{
	}
}

namespace MonoMac.Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector)
		{
			Selector = selector;
		}

		public string Selector { get; private set; }
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class ConnectAttribute : Attribute
	{
		public ConnectAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class NSObject
	{
		Dictionary<string, NSObject> nativeFields;

		public NSObject ()
		{
		}

		public NSObject (IntPtr handle)
		{
		}

		public NSObject (nint handle)
		{
		}

		public NSObject (NSCoder coder)
		{
		}

		public virtual void AwakeFromNib ()
		{
		}

		// The outlet named `name`: made on first use from the type of the [Connect (name)] property,
		// as if the nib had connected it.
		public NSObject GetNativeField (string name)
		{
			lock (this) {
				if (nativeFields == null)
					nativeFields = new Dictionary<string, NSObject> ();
				NSObject field;
				if (nativeFields.TryGetValue (name, out field))
					return field;
				for (Type t = GetType (); t != null; t = t.BaseType) {
					foreach (PropertyInfo p in t.GetProperties (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						ConnectAttribute connect = (ConnectAttribute)Attribute.GetCustomAttribute (p, typeof (ConnectAttribute));
						if (connect == null || connect.Name != name)
							continue;
						field = (NSObject)Activator.CreateInstance (p.PropertyType);
						OutletCreated (field);
						nativeFields [name] = field;
						return field;
					}
				}
				return null;
			}
		}

		public void SetNativeField (string name, NSObject value)
		{
			lock (this) {
				if (nativeFields == null)
					nativeFields = new Dictionary<string, NSObject> ();
				nativeFields [name] = value;
			}
		}

		internal virtual void OutletCreated (NSObject outlet)
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSData : NSObject
	{
	}

	public class NSAutoreleasePool : NSObject, IDisposable
	{
		public void Dispose ()
		{
		}
	}

	public class NSBundle : NSObject
	{
		static NSBundle mainBundle;

		// The program's Contents/Resources folder: MonoMac.dll sits there beside WebStorage.exe.
		public static NSBundle MainBundle {
			get {
				if (mainBundle == null)
					mainBundle = new NSBundle ();
				return mainBundle;
			}
		}

		public string ResourcePath {
			get { return Path.GetDirectoryName (typeof (NSBundle).Assembly.Location); }
		}

		public string BundlePath {
			get { return Path.GetDirectoryName (Path.GetDirectoryName (ResourcePath)); }
		}

		public string PathForResource (string name, string ofType)
		{
			string path = Path.Combine (ResourcePath, string.IsNullOrEmpty (ofType) ? name : name + "." + ofType);
			return File.Exists (path) ? path : null;
		}
	}

	public class NSDictionary : NSObject
	{
		public static NSDictionary FromFile (string path)
		{
			if (path == null || !File.Exists (path))
				return null;
			return new NSDictionary ();
		}
	}

	public class NSUrl : NSObject
	{
		public NSUrl (string urlString)
		{
			AbsoluteString = urlString;
		}

		public string AbsoluteString { get; private set; }

		public override string ToString ()
		{
			return AbsoluteString;
		}
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest (NSUrl url)
		{
			Url = url;
		}

		public NSUrl Url { get; private set; }
	}
}
