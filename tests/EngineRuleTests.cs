using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using RalvoRio.Lorravel;
using Xunit;

namespace WebStorage.Tests
{
	// Rules under the sync and backup jobs whose faults the job tests would not show.
	[Collection("cloud")]
	public class EngineRuleTests
	{
		readonly CloudFixture cloud;

		public EngineRuleTests(CloudFixture cloud)
		{
			this.cloud = cloud;
		}

		static object Call(BulkProcess engine, string method, params object[] args)
		{
			return typeof(BulkProcess).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, args);
		}

		static void Write(string path, string text, DateTime time)
		{
			File.WriteAllText(path, text);
			File.SetLastWriteTimeUtc(path, time);
		}

		// Mirror store: a folder's item values read back (= [ ] in folder and file names), follow the folder and its
		// subfolders through a rename, and go with a deleted folder.
		[Fact]
		public void MirrorStoreRoundTripThroughRenameAndDelete()
		{
			string root = Path.Combine(Path.GetTempPath(), "t3-mirror-" + Guid.NewGuid().ToString("N"));
			BulkProcess engine = new BulkProcess();
			engine.userID = "mirror@example.com";
			engine.PCFolderID = "-10000";
			engine.mirrorFolderPath = Path.Combine(root, "aws");
			string dir = Path.Combine(root, "Photos [2014] a=b"), renamed = Path.Combine(root, "Album [2]");
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			Call(engine, "setMirrorValue", "FILE_ID", Path.Combine(dir, "x[1]=y.txt"), "7");
			Call(engine, "setMirrorValue", "FILE_ID", Path.Combine(dir, "sub", "z.txt"), "8");
			Assert.Equal("7", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(dir, "x[1]=y.txt")));
			Assert.Equal("8", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(dir, "sub", "z.txt")));

			Directory.Move(dir, renamed);
			Call(engine, "renameMirror", dir, renamed);
			Assert.Equal("7", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(renamed, "x[1]=y.txt")));
			Assert.Equal("8", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(renamed, "sub", "z.txt")));
			Assert.Equal("", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(dir, "x[1]=y.txt")));

			Call(engine, "deleteMirror", renamed);
			Assert.Equal("", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(renamed, "x[1]=y.txt")));
			Assert.Equal("", Call(engine, "getMirrorValue", "FILE_ID", Path.Combine(renamed, "sub", "z.txt")));
		}

		// Conflict renaming: a local file the client has no record of, whose name the server has, replaces the server's
		// file when it is newer, and is kept as name[MACHINE]_time.ext (sent as a new file) when it is older.
		[Fact]
		public void UnrecordedLocalFileOverwritesWhenNewerAndIsRenamedWhenOlder()
		{
			string user = cloud.AddAccount("conflict");
			string mine;
			string other = Path.Combine(SyncTests.SavedLogin(cloud, user, out mine), "Other");
			Directory.CreateDirectory(other);
			DateTime server = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
			Write(Path.Combine(mine, "f.txt"), "server", server);
			Write(Path.Combine(mine, "g.txt"), "server", server);
			new BulkProcess().scanSyncFolders();

			BulkProcess second = new BulkProcess();
			second.mainSyncFolderPath = other;
			Write(Path.Combine(other, "f.txt"), "older", server.AddMinutes(-1));
			Write(Path.Combine(other, "g.txt"), "newer", server.AddMinutes(1));
			// a file the web put up (no x-timeforsynccheck) is overwritten as well
			second.postData(second.webRelayURL + "/webrelay/binaryupload/", "<binaryupload><token>" + second.tokenString + "</token><userid>" + user
				+ "</userid><parent>" + SyncTests.Entry(cloud, user, "MySyncFolder")[1] + "</parent><fileid>system.new</fileid><display>"
				+ Obsaza.Utility.SimpleBase64.Encode("h.txt") + "</display><size>3</size><attribute><finfo>archive</finfo></attribute><data>d2Vi</data></binaryupload>", false);
			Write(Path.Combine(other, "h.txt"), "local", server);
			second.scanSyncFolders();
			string copy = "f[" + Environment.MachineName + "]_" + (server.AddMinutes(-1) - new DateTime(1970, 1, 1)).TotalSeconds + ".txt";
			Assert.Equal(new string[] { copy, "g.txt", "h.txt" }, Directory.GetFiles(other).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal("server", SyncTests.Stored(cloud, SyncTests.Entry(cloud, user, "f.txt")[1]));
			Assert.Equal("older", SyncTests.Stored(cloud, SyncTests.Entry(cloud, user, copy)[1]));
			Assert.Equal("newer", SyncTests.Stored(cloud, SyncTests.Entry(cloud, user, "g.txt")[1]));
			Assert.Equal("local", SyncTests.Stored(cloud, SyncTests.Entry(cloud, user, "h.txt")[1]));
		}

		// Exclusion on the scan path: isInExcludeList (isOfficeTempFile is called nowhere) keeps dot-files (.DS_Store,
		// AppleDouble "._", Office/LibreOffice lock files ".~lock…#") and the Finder's "Icon\r" local; other files go up.
		[Fact]
		public void ScanLeavesDotFilesAndFinderIconLocal()
		{
			string user = cloud.AddAccount("exclude");
			string mine;
			SyncTests.SavedLogin(cloud, user, out mine);
			foreach (string name in new string[] { "report.docx", ".DS_Store", "._report.docx", ".~lock.report.docx#", "Icon\r" })
				File.WriteAllText(Path.Combine(mine, name), "x");
			new BulkProcess().scanSyncFolders();
			Assert.Equal(new string[] { "MySyncFolder", "report.docx" }, cloud.Entries(user).Select(e => e[0]).OrderBy(n => n, StringComparer.Ordinal));
		}

		// Differential backup chunk list: after a shrink the chunks past the new end are no longer taken as sent, so a file
		// grown back sends them again; the server's copy equals the file after every upload. A new time with no changed
		// chunk still ends the upload and keeps the file's id; a file of BackupExcluRule is not marked as backed up.
		[Fact]
		public void DifferentialBackupAfterShrinkAndRegrowKeepsServerCopyEqual()
		{
			string user = cloud.AddAccount("chunks");
			string mine;
			string docs = Path.Combine(SyncTests.SavedLogin(cloud, user, out mine), "Docs");
			Directory.CreateDirectory(docs);
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupRule", docs, "");
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupSetting", "BackupEnable", "1");
			BulkProcess engine = new BulkProcess();
			string pc = engine.getCurrentFolderID("pc", "-3", true);
			byte[] full = new byte[3 * 16384];
			for (int i = 0; i < full.Length; i++)
				full[i] = (byte)('a' + i / 16384);
			string file = Path.Combine(docs, "log.bin");
			int minute = 0;
			foreach (byte[] version in new byte[][] { full, full.Take(20000).ToArray(), full })
			{
				File.WriteAllBytes(file, version);
				File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 1, 12, ++minute, 0, DateTimeKind.Utc));
				Assert.True(engine.uploadFile(file, pc, true, false, true, false));
				Assert.Equal(version, File.ReadAllBytes(Path.Combine(cloud.DataFolder, "files", SyncTests.Entry(cloud, user, "log.bin")[1])));
			}
			File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 1, 12, ++minute, 0, DateTimeKind.Utc));
			Assert.True(engine.uploadFile(file, pc, true, false, true, false));
			Assert.Equal(SyncTests.Entry(cloud, user, "log.bin")[1], Call(engine, "getMirrorValue", "FILE_ID", file));
			CloudFixture.Set(cloud.Lorravel + "/" + user + "/BackupExcluRule", file, "");
			full[0] = (byte)'z';
			File.WriteAllBytes(file, full);
			File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 1, 12, ++minute, 0, DateTimeKind.Utc));
			Assert.True(engine.uploadFile(file, pc, true, false, true, false));
			Assert.Equal("", Call(engine, "getMirrorValue", "PRESENTATION", file));
		}

		// Backup schedule (DisableBackupAutomation) across midnight: the evening after the start holds on a chosen day
		// although the day before is not chosen; the hours between the stop and the start are dropped.
		[Fact]
		public void BackupScheduleWindowAcrossMidnight()
		{
			BulkProcess engine = new BulkProcess();
			engine.userID = "schedule-" + Guid.NewGuid().ToString("N") + "@example.com";
			string setting = cloud.Lorravel + "/" + engine.userID + "/BackupSetting";
			Func<int, string> at = minutes => DateTime.Now.AddMinutes(minutes).ToString("HH:mm");
			CloudFixture.Set(setting, "DisableBackupAutomation", "1");
			CloudFixture.Set(setting, "BackupDay", DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? "7" : ((int)DateTime.Now.DayOfWeek).ToString());
			CloudFixture.Set(setting, "BackupStartTime", at(-1));
			CloudFixture.Set(setting, "BackupStopTime", at(-2));
			Assert.False((bool)Call(engine, "checkIfNeedDropBackupBecauseofScheduleStopTime"));
			CloudFixture.Set(setting, "BackupDay", "1,2,3,4,5,6,7");
			CloudFixture.Set(setting, "BackupStartTime", at(2));
			CloudFixture.Set(setting, "BackupStopTime", at(-1));
			Assert.True((bool)Call(engine, "checkIfNeedDropBackupBecauseofScheduleStopTime"));
		}

		// Download resume: a download that does not get through installs nothing and keeps its partial file; the next one
		// asks for the rest from the partial file's length (&of=) and appends it.
		[Fact]
		public void DownloadResumesFromPartialFileAndNeverInstallsPartOfAFile()
		{
			string user = cloud.AddAccount("resume");
			string mine;
			string target = Path.Combine(SyncTests.SavedLogin(cloud, user, out mine), "movie.bin");
			byte[] content = Enumerable.Range(0, 40000).Select(i => (byte)(i % 251)).ToArray();
			File.WriteAllBytes(Path.Combine(mine, "movie.bin"), content);
			BulkProcess engine = new BulkProcess();
			engine.scanSyncFolders();
			string[] entry = SyncTests.Entry(cloud, user, "movie.bin");
			Action download = () => engine.downloadFile(target, entry[1], 0, false, entry[2], "", content.Length, "", "1");

			string relay = engine.webRelayURL;
			engine.webRelayURL = "http://127.0.0.1:1";
			download();
			RegistryKey transactions = SyncTests.UserKey(cloud, user, "/DownloadTransaction");
			string partial = Path.Combine(engine.downloadTempPath, (string)transactions.OpenSubKey(transactions.GetSubKeyNames().Single()).GetValue("TransID"));
			File.WriteAllBytes(partial, Enumerable.Repeat((byte)'P', 10000).ToArray());
			download();
			Assert.False(File.Exists(target));

			engine.webRelayURL = relay;
			download();
			Assert.Equal(Enumerable.Repeat((byte)'P', 10000).Concat(content.Skip(10000)), File.ReadAllBytes(target));
			Assert.False(File.Exists(partial));
		}

		// Server names that leave the folder: a file or folder whose server name holds ".." (new, or renamed from one the
		// client has) is not written, moved or created outside MySyncFolder.
		[Fact]
		public void ServerNamesWithParentSegmentsStayInsideSyncFolder()
		{
			string user = cloud.AddAccount("escape");
			string mine;
			string root = SyncTests.SavedLogin(cloud, user, out mine);
			BulkProcess second = new BulkProcess();
			second.mainSyncFolderPath = Path.Combine(root, "Other");
			Directory.CreateDirectory(Path.Combine(second.mainSyncFolderPath, "had"));
			File.WriteAllText(Path.Combine(second.mainSyncFolderPath, "had.txt"), "had");
			second.scanSyncFolders();
			BulkProcess engine = new BulkProcess();
			engine.syncFromServer();
			Assert.True(Directory.Exists(Path.Combine(mine, "had")));
			Assert.Equal("had", File.ReadAllText(Path.Combine(mine, "had.txt")));

			Directory.CreateDirectory(Path.Combine(second.mainSyncFolderPath, "new"));
			File.WriteAllText(Path.Combine(second.mainSyncFolderPath, "new.txt"), "new");
			second.scanSyncFolders();
			foreach (string name in new string[] { "had", "new" })
			{
				Assert.Equal("0", second.renameFolderFile("FILE", "../" + name + ".txt", second.getFileID(Path.Combine(second.mainSyncFolderPath, name + ".txt")), false));
				Assert.Equal("0", second.renameFolderFile("FOLDER", "../" + name, second.getFolderID(Path.Combine(second.mainSyncFolderPath, name)), false));
			}
			engine.syncFromServer();
			Assert.Equal(new string[] { "MySyncFolder", "Other" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal("had", File.ReadAllText(Path.Combine(mine, "had.txt")));
		}

		// A sync from the server that stops early (token refused; MySyncFolder's place taken by a file) does not leave the
		// engine "syncing": a local delete after it still reaches the server.
		[Fact]
		public void SyncFromServerThatStopsEarlyLetsLaterDeletesReachServer()
		{
			string user = cloud.AddAccount("early");
			string mine;
			SyncTests.SavedLogin(cloud, user, out mine);
			File.WriteAllText(Path.Combine(mine, "a.txt"), "a");
			File.WriteAllText(Path.Combine(mine, "b.txt"), "b");
			BulkProcess engine = new BulkProcess();
			engine.scanSyncFolders();
			string token = engine.tokenString;
			engine.tokenString = "expired";
			engine.syncFromServer();
			engine.tokenString = token;
			File.Delete(Path.Combine(mine, "a.txt"));
			engine.deleteProcess(Path.Combine(mine, "a.txt"), false);
			Assert.Null(SyncTests.Entry(cloud, user, "a.txt"));

			Directory.Move(mine, mine + ".away");
			File.WriteAllText(mine, "");
			engine.syncFromServer();
			File.Delete(mine);
			Directory.Move(mine + ".away", mine);
			File.Delete(Path.Combine(mine, "b.txt"));
			engine.deleteProcess(Path.Combine(mine, "b.txt"), false);
			Assert.Null(SyncTests.Entry(cloud, user, "b.txt"));
		}

		// A folder upload whose token the server no longer takes stops at the subfolder that met it, without retrying it
		// ten times five seconds apart.
		[Fact]
		public void FolderUploadWithRefusedTokenStopsAtOnce()
		{
			string user = cloud.AddAccount("refused");
			string mine;
			SyncTests.SavedLogin(cloud, user, out mine);
			BulkProcess engine = new BulkProcess();
			engine.scanSyncFolders();
			Directory.CreateDirectory(Path.Combine(mine, "sub"));
			engine.tokenString = "expired";
			DateTime start = DateTime.Now;
			Assert.False(engine.uploadFolder(mine, "-5", false, false, false));
			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(20));
		}
	}
}
