using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using RalvoRio.Lorravel;
using Xunit;

namespace WebStorage.Tests
{
	[Collection("cloud")]
	public class SyncTests
	{
		readonly CloudFixture cloud;

		public SyncTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		// A saved login as AAA keeps it, MySyncFolder set for the user; the folders live under the returned temp root.
		internal static string SavedLogin(CloudFixture cloud, string user, out string syncFolder)
		{
			AAA auth = new AAA { userID = user, userPassword = "secret", isPrivate = true, WorkID = cloud.WorkID,
				lorravelKeyPath = cloud.Lorravel, PrivateClientResxSGUrl = cloud.Url + "/sg" };
			auth.requestToken();
			Assert.Equal("0", auth.status);
			// Each user gets a root of its own under the temp folder, so tests that run one after
			// another never share a sync folder.
			string root = Path.Combine(Path.GetTempPath(), "t3-" + user);
			syncFolder = Path.Combine(root, "MySyncFolder");
			Directory.CreateDirectory(syncFolder);
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "MySyncFolderPath", syncFolder);
			return root;
		}

		internal static RegistryKey UserKey(CloudFixture cloud, string user, string sub)
		{
			// sub must start with "/", as in "/Stat" or "/BackupSetting", because it is appended
			// straight to the user's key path.
			return Registry.CurrentUser.CreateSubKey(cloud.Lorravel + "/" + user + sub);
		}

		// The server's entry of that name (under that parent id when given), or null.
		internal static string[] Entry(CloudFixture cloud, string user, string name, string parent = null)
		{
			// Each server entry is read as e[0] name, e[1] id and e[2] parent id.
			return cloud.Entries(user).FirstOrDefault(e => e[0] == name && (parent == null || e[2] == parent));
		}

		internal static string Stored(CloudFixture cloud, string id)
		{
			// The server keeps each file's content under DataFolder/files, named by the file's id.
			return File.ReadAllText(Path.Combine(cloud.DataFolder, "files", id));
		}

		/// <summary>
		/// A nonzero secondsAhead moves the write time off "now". For example, 5 stamps the file
		/// five seconds in the future, so it reads as newer than anything written just before.
		/// </summary>
		static void Write(string path, string text, int secondsAhead = 0)
		{
			File.WriteAllText(path, text);
			if (secondsAhead != 0)
				File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(secondsAhead));
		}

		// The engine (Form1_Load) keeps MySyncFolder and the server in step both ways; a second client of the
		// same account (own registry and folder, driven through its own scan/rename/delete) makes the server's changes.
		[Fact]
		public void MySyncFolderChangesReachServerAndServerChangesReachFolder()
		{
			string user = cloud.AddAccount("sync");
			string mine;
			string root = SavedLogin(cloud, user, out mine);
			BulkProcess engine = new BulkProcess();
			// The trash lives under the test root so the file the server deletes can be read back
			// later (see the check on s.txt below).
			engine.trashPath = Path.Combine(root, "Trash");
			Directory.CreateDirectory(engine.trashPath);
			engine.Form1_Load();
			try
			{
				// local -> server: upload, create folder
				Write(Path.Combine(mine, "a.txt"), "one");
				Write(Path.Combine(mine, "r.txt"), "r");
				Directory.CreateDirectory(Path.Combine(mine, "docs"));
				Write(Path.Combine(mine, "docs", "b.txt"), "b");
				Directory.CreateDirectory(Path.Combine(mine, "old"));
				Write(Path.Combine(mine, "old", "x.txt"), "x");
				// b.txt and x.txt are looked up under the ids of docs and old, so a file of the
				// same name elsewhere cannot satisfy the wait.
				Assert.True(CloudFixture.WaitFor(() => Entry(cloud, user, "b.txt", Entry(cloud, user, "docs")[1]) != null
					&& Entry(cloud, user, "x.txt", Entry(cloud, user, "old")[1]) != null && Entry(cloud, user, "a.txt") != null
					&& Entry(cloud, user, "r.txt") != null));
				// These ids are kept to prove that the edit updates the same entry and that
				// renaming docs keeps its server id.
				string a = Entry(cloud, user, "a.txt")[1], docs = Entry(cloud, user, "docs")[1];

				// local -> server, while the new items' own events still wait: change, rename (file and folder), remove
				Write(Path.Combine(mine, "a.txt"), "two", 5);
				File.Move(Path.Combine(mine, "r.txt"), Path.Combine(mine, "r2.txt"));
				Directory.Move(Path.Combine(mine, "docs"), Path.Combine(mine, "papers"));
				Directory.Delete(Path.Combine(mine, "old"), true);
				// (Mono reports a file's rename as delete + create: the file is sent again under its new name)
				Assert.True(CloudFixture.WaitFor(() => Stored(cloud, a) == "two" && Stored(cloud, Entry(cloud, user, "r2.txt")[1]) == "r"
					&& Entry(cloud, user, "r.txt") == null && Entry(cloud, user, "papers")[1] == docs
					&& Entry(cloud, user, "old") == null && Entry(cloud, user, "x.txt") == null));

				// the second client puts files and folders on the server -> downloaded
				BulkProcess other = new BulkProcess();
				// The suffix gives the second client its own registry state, apart from the
				// engine's.
				other.lorravelKeyPath += "-other";
				other.mainSyncFolderPath = Path.Combine(root, "Other");
				string theirs = other.mainSyncFolderPath;
				Directory.CreateDirectory(Path.Combine(theirs, "shared"));
				Directory.CreateDirectory(Path.Combine(theirs, "box"));
				Write(Path.Combine(theirs, "shared", "s.txt"), "s");
				Write(Path.Combine(theirs, "c.txt"), "c");
				Write(Path.Combine(theirs, "g.txt"), "g1");
				Write(Path.Combine(theirs, "e.txt"), "e1");
				other.scanSyncFolders();
				Assert.True(CloudFixture.WaitFor(() => File.ReadAllText(Path.Combine(mine, "shared", "s.txt")) == "s"
					&& File.ReadAllText(Path.Combine(mine, "c.txt")) == "c" && File.ReadAllText(Path.Combine(mine, "e.txt")) == "e1"
					&& Directory.Exists(Path.Combine(mine, "box"))));

				// server change, rename (file and folder) and delete -> applied locally, the deleted file goes to the trash
				Thread.Sleep(1100);
				Write(Path.Combine(theirs, "g.txt"), "g2");
				File.Move(Path.Combine(theirs, "c.txt"), Path.Combine(theirs, "d.txt"));
				// renameProcess takes the new path first and the old path second. The move on disk
				// has to happen before the call.
				other.renameProcess(Path.Combine(theirs, "d.txt"), Path.Combine(theirs, "c.txt"), false);
				Directory.Move(Path.Combine(theirs, "box"), Path.Combine(theirs, "crate"));
				other.renameProcess(Path.Combine(theirs, "crate"), Path.Combine(theirs, "box"), false);
				File.Delete(Path.Combine(theirs, "shared", "s.txt"));
				other.deleteProcess(Path.Combine(theirs, "shared", "s.txt"), false);
				other.scanSyncFolders();
				Assert.True(CloudFixture.WaitFor(() => File.ReadAllText(Path.Combine(mine, "g.txt")) == "g2"
					&& File.Exists(Path.Combine(mine, "d.txt")) && !File.Exists(Path.Combine(mine, "c.txt"))
					&& Directory.Exists(Path.Combine(mine, "crate")) && !Directory.Exists(Path.Combine(mine, "box"))
					&& !File.Exists(Path.Combine(mine, "shared", "s.txt"))));
				Assert.Equal("s", File.ReadAllText(Path.Combine(engine.trashPath, "s.txt")));

				// conflict: the server's e.txt is newer than the local edit -> the local edit is kept under a new name
				Write(Path.Combine(theirs, "e.txt"), "theirs", 60);
				other.scanSyncFolders();
				Write(Path.Combine(mine, "e.txt"), "mine", 30);
				// The conflict copy's name starts with the base name, the machine name in
				// brackets, and "_".
				string copy = "e[" + Environment.MachineName + "]_";
				Assert.True(CloudFixture.WaitFor(() => cloud.Entries(user).Any(e => e[0].StartsWith(copy) && Stored(cloud, e[1]) == "mine")
					&& File.ReadAllText(Path.Combine(mine, "e.txt")) == "theirs"
					&& File.ReadAllText(Directory.GetFiles(mine, copy + "*").Single()) == "mine"));
				Assert.Equal("theirs", Stored(cloud, Entry(cloud, user, "e.txt")[1]));
				Assert.Equal("theirs", File.ReadAllText(Path.Combine(mine, "e.txt")));
				// a later pass keeps the file the server renamed (the local move is not taken for a delete)
				string[] d = Entry(cloud, user, "d.txt");
				Assert.NotNull(d);
				Assert.Equal("c", Stored(cloud, d[1]));
				Assert.Equal("c", File.ReadAllText(Path.Combine(mine, "d.txt")));
			}
			finally
			{
				// The engine is switched off even when an assert fails, so it does not keep
				// syncing during later tests.
				engine.setDisableSync("1");
			}
		}

		// A backup rule with backups enabled -> the folder is copied under this PC's folder on the server, one server
		// folder per path segment; a changed file is then sent as its changed 16 KiB chunks only (allocate/trunk).
		[Fact]
		public void BackupCopiesRuleUnderPCFolderAndSendsChangedChunks()
		{
			string user = cloud.AddAccount("backup");
			string mine;
			string docs = Path.Combine(SavedLogin(cloud, user, out mine), "Docs");
			Directory.CreateDirectory(docs);
			// Three 16 KiB chunks are filled with 'a', 'b' and 'c' in turn (i / 16384 gives 0, 1,
			// 2).
			byte[] data = new byte[3 * 16384];
			for (int i = 0; i < data.Length; i++)
				data[i] = (byte)('a' + i / 16384);
			File.WriteAllBytes(Path.Combine(docs, "big.bin"), data);
			string holiday = Path.Combine(Path.GetDirectoryName(docs), "Holiday 2024");
			Directory.CreateDirectory(holiday);
			Write(Path.Combine(holiday, "p.txt"), "p");
			BulkProcess engine = new BulkProcess();
			engine.Form1_Load();
			try
			{
				Func<string, string, string> backedUp = (root, name) =>
				{
					// The PC folder is the entry named after the machine under parent "-3". Each
					// path segment then goes one level deeper. For example, "/tmp/t3-u/Docs" is
					// looked up as tmp, then t3-u, then Docs.
					string folder = Entry(cloud, user, Environment.MachineName, "-3")[1];
					foreach (string segment in root.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
						folder = Entry(cloud, user, segment, folder)[1];
					return Entry(cloud, user, name, folder)[1];
				};
				// switched on while the engine runs; a rule added after the first backup is scanned at once; a blank rule is none
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupRule", "", "");
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupRule", docs, "");
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "BackupEnable", "1");
				Assert.True(CloudFixture.WaitFor(() => backedUp(docs, "big.bin") != null));
				// The trailing "/" adds no segment, because empty entries are dropped in backedUp.
				// The folder name also holds a space.
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupRule", holiday + "/", "");
				Assert.True(CloudFixture.WaitFor(() => backedUp(holiday, "p.txt") != null));
				string stored = Path.Combine(cloud.DataFolder, "files", backedUp(docs, "big.bin"));
				Assert.Equal(data, File.ReadAllBytes(stored));

				// the server's chunk 1 is made to differ: a chunk the client does not send keeps the server's bytes
				byte[] expected = (byte[])data.Clone();
				// Only the first chunk of the server's copy is overwritten, with 'x'.
				for (int i = 0; i < 16384; i++)
					expected[i] = (byte)'x';
				File.WriteAllBytes(stored, expected);
				Thread.Sleep(1100);
				// Byte 16389 lies in the second chunk. Only that chunk should be sent, so the
				// server's first chunk stays 'x'.
				data[16384 + 5] = expected[16384 + 5] = (byte)'B';
				File.WriteAllBytes(Path.Combine(docs, "big.bin"), data);
				Assert.True(CloudFixture.WaitFor(() => File.ReadAllBytes(stored).SequenceEqual(expected)));
				// the next backup scan waits for its period
				string scanned = (string)UserKey(cloud, user, "/Stat").GetValue("LastBackupScanTime");
				// 2.5 s is not enough for the next backup scan, so the recorded scan time must not
				// change.
				Thread.Sleep(2500);
				Assert.Equal(scanned, (string)UserKey(cloud, user, "/Stat").GetValue("LastBackupScanTime"));
			}
			finally
			{
				engine.setDisableSync("1");
			}
		}

		// GetStat "1" makes the engine rebuild the Stat counters of every rule (backup root, MySyncFolder), stale ones dropped.
		[Fact]
		public void GetStatRebuildsCountersOfEveryRule()
		{
			string user = cloud.AddAccount("stat");
			string mine;
			string docs = Path.Combine(SavedLogin(cloud, user, out mine), "Docs");
			Directory.CreateDirectory(Path.Combine(docs, "sub"));
			Write(Path.Combine(docs, "a.txt"), "12345");
			Write(Path.Combine(docs, "sub", "b.txt"), "123");
			Write(Path.Combine(mine, "c.txt"), "1234567");
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupRule", docs, "");
			// A stale count is planted under the rule's Stat key; the rebuild must replace it.
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/Stat" + docs, "TotalFiles", "99");
			BulkProcess engine = new BulkProcess();
			engine.Form1_Load();
			try
			{
				// a restart with backups on rebuilds the mirror under the new PC folder: c.txt stays processed
				Assert.True(CloudFixture.WaitFor(() => Entry(cloud, user, "c.txt") != null));
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "BackupEnable", "1");
				engine = new BulkProcess();
				engine.Form1_Load();
				Assert.True(CloudFixture.WaitFor(() => Entry(cloud, user, "b.txt") != null));
				CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "GetStat", "1");
				// GetStat moves from "1" to "3" once the rebuild is done.
				Assert.True(CloudFixture.WaitFor(() => (string)UserKey(cloud, user, "/BackupSetting").GetValue("GetStat") == "3"));
				// Each rule's counters sit under "/Stat" followed by the rule's path. The empty
				// rule "" holds the totals.
				Func<string, string[]> counters = rule => new string[] { "TotalFiles", "TotalSize", "ProcessedFiles", "ProcessedSize", "TotalFolders" }
					.Select(name => (string)UserKey(cloud, user, "/Stat" + rule).GetValue(name)).ToArray();
				// Docs holds a.txt (5 bytes) and sub/b.txt (3 bytes): 2 files, 8 bytes, 1 folder.
				// MySyncFolder holds c.txt with 7 bytes. The totals are 3 files, 15 bytes, 1
				// folder.
				Assert.Equal(new string[] { "2", "8", "2", "8", "1" }, counters(docs));
				Assert.Equal(new string[] { "1", "7", "1", "7", "0" }, counters(mine));
				Assert.Equal(new string[] { "3", "15", "3", "15", "1" }, counters(""));
			}
			finally
			{
				engine.setDisableSync("1");
			}
		}
	}
}
