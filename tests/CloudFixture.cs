using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CloudServer;
using Microsoft.Win32;
using MonoMac.Foundation;
using RalvoRio.Lorravel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebStorage.Tests
{
	// One stand-in server for the whole run, on a free loopback port, and the private-cloud settings file
	// (the shipped stubs/CloudServer/PrivateCloud.resx with that port) in the test bundle's Languages folder.
	public class CloudFixture : IDisposable
	{
		public static readonly string Bundle = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(BulkProcess).Assembly.Location)));
		public static readonly string Repository = Path.GetFullPath(Path.Combine(Bundle, "..", "..", ".."));
		public static readonly string Languages = Path.Combine(Bundle, "Contents", "Languages", "Languages");
		public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		public readonly string WorkID = "Test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public StandInServer Server;

		public CloudFixture()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Directory.CreateDirectory(DataFolder);
			// The server starts with no accounts. AddAccount appends lines to this file.
			File.WriteAllText(Path.Combine(DataFolder, "accounts.txt"), "");
			UsePrivateCloud("PrivateCloud.resx");
			Server = new StandInServer(Port, DataFolder);
			Server.Start();
		}

		public string Url { get { return Server.BaseUrl; } }

		// Puts one of the shipped settings files (stubs/CloudServer/<name>) in the bundle, pointed at this server.
		public void UsePrivateCloud(string name)
		{
			string text = File.ReadAllText(Path.Combine(Repository, "stubs", "CloudServer", name));
			Directory.CreateDirectory(Languages);
			// Both the port and the StandIn name are replaced. WorkID is also the last segment of
			// the Lorravel registry path, so each run keeps its own settings.
			File.WriteAllText(Path.Combine(Languages, "PrivateCloud.resx"), text.Replace("127.0.0.1:8480", "127.0.0.1:" + Port).Replace("<value>StandIn</value>", "<value>" + WorkID + "</value>"));
		}

		// A fresh account (own user id per test): accounts.txt line, then the server reloads it.
		public string AddAccount(string name, string password = "secret", string active = "1", string otp = "", string quotaMB = "1024", string moved = "0")
		{
			// The suffix gives each call its own user id, so tests sharing one server never meet
			// each other's accounts.
			string user = name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
			// The columns follow accounts.txt: user, password, active, otp, quotaMB, expire,
			// share, moved.
			File.AppendAllText(Path.Combine(DataFolder, "accounts.txt"), string.Join("\t", user, password, active, otp, quotaMB, "2030-12-31", "1", moved) + "\n");
			// The server reads accounts.txt only in Start, so it is restarted on the same port and
			// folder. Tokens and captchas issued before are lost, because they live only in the
			// old instance.
			Server.Stop();
			Server = new StandInServer(Port, DataFolder);
			Server.Start();
			return user;
		}

		// The server's entries of a user (files/tree.txt): display name (decoded) -> id, parent, folder|file.
		public System.Collections.Generic.List<string[]> Entries(string user)
		{
			System.Collections.Generic.List<string[]> list = new System.Collections.Generic.List<string[]>();
			// This throws if files/tree.txt has not been written yet.
			foreach (string line in File.ReadAllLines(Path.Combine(DataFolder, "files", "tree.txt")))
			{
				string[] f = line.Split('\t');
				if (f.Length > 4 && f[2] == user)
					list.Add(new string[] { Obsaza.Utility.SimpleBase64.Decode(f[4]), f[0], f[1], f[3] });
			}
			return list;
		}

		public string Lorravel { get { return "Software/OBSAZA/OmniStore/LorraVel/" + WorkID; } }

		public void Dispose()
		{
			Server.Stop();
		}

		// Waits for a condition the background engine brings about.
		public static bool WaitFor(Func<bool> condition, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (DateTime.Now < end)
			{
				try { if (condition()) return true; } catch { }
				Thread.Sleep(250);
			}
			return false;
		}

		// An action sent as Cocoa would: the method that carries the [Export] selector.
		public static void Send(object controller, string selector, object sender = null)
		{
			foreach (MethodInfo m in controller.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				ExportAttribute export = (ExportAttribute)Attribute.GetCustomAttribute(m, typeof(ExportAttribute));
				if (export != null && export.Selector == selector)
				{
					// A sender is passed only when the method takes a parameter.
					m.Invoke(controller, m.GetParameters().Length == 0 ? null : new object[] { sender });
					return;
				}
			}
			throw new MissingMethodException(selector);
		}

		// An outlet, read through GetNativeField as the controller's own properties do.
		public static T Outlet<T>(NSObject controller, string name) where T : class
		{
			return (T)(object)controller.GetNativeField(name);
		}

		// A registry write from the test. Mono's registry drops an open key, or a value just written, when another thread
		// closes the same key, and the program's timers and engine open and close keys all the time: the write is tried
		// again until the key reads it back.
		public static void Set(string key, string name, object value)
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					RegistryKey rk = Registry.CurrentUser.CreateSubKey(key);
					rk.SetValue(name, value);
					rk.Close();
					rk = Registry.CurrentUser.CreateSubKey(key);
					bool kept = Equals(rk.GetValue(name), value);
					rk.Close();
					// There are at most six attempts. After the last one it returns even if the
					// value did not read back, and an IOException is rethrown.
					if (kept || attempt == 5) return;
				}
				catch (IOException)
				{
					if (attempt == 5) throw;
				}
			}
		}

		public static object Field(object target, string name)
		{
			// GetField gives null for a name it cannot find, so a wrong name ends in a
			// NullReferenceException.
			return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
		}

		public static void SetField(object target, string name, object value)
		{
			target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
		}
	}

	[CollectionDefinition("cloud")]
	public class CloudCollection : ICollectionFixture<CloudFixture> { }
}
