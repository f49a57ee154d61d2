// Stand-in for the WebStorage cloud service: the per-user folder tree and the stored files.
// files/tree.txt holds one entry a line (tab-separated): id, parent, owner, folder|file, display (base64 as sent),
// size, createdtime, changeseq, headversion, tracked (1 = registered by setchangeseq), base64 of the attribute XML.
// Contents are in files/<id>; an open allocate/trunk transaction writes files/<transid>.part.
// Roots -5 (sync folders) and -3 (PC backup folders) are virtual, one of each per user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace CloudServer
{
	public partial class StandInServer
	{
		class Entry
		{
			public int Id, Parent, HeadVersion;
			public string Owner, Display, Attribute;
			public bool IsFolder, Tracked;
			public long Size, Created, ChangeSeq;
		}

		class Transaction
		{
			public Entry File;
			public string Owner, TempPath, Attribute;
			public long Size;
		}

		const int TrunkSize = 16384;
		Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
		Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
		int nextId = 1;

		string TreeFile { get { return Path.Combine(dataFolder, "files", "tree.txt"); } }

		string ContentPath(int id) { return Path.Combine(dataFolder, "files", id.ToString()); }

		static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

		void LoadTree()
		{
			entries.Clear();
			foreach (string part in Directory.GetFiles(Path.Combine(dataFolder, "files"), "*.part"))
				File.Delete(part);
			if (File.Exists(TreeFile))
				foreach (string line in File.ReadAllLines(TreeFile))
				{
					string[] f = line.Split('\t');
					if (f.Length < 11)
						continue;
					Entry e = new Entry { Id = Convert.ToInt32(f[0]), Parent = Convert.ToInt32(f[1]), Owner = f[2], IsFolder = f[3] == "folder",
						Display = f[4], Size = Convert.ToInt64(f[5]), Created = Convert.ToInt64(f[6]), ChangeSeq = Convert.ToInt64(f[7]),
						HeadVersion = Convert.ToInt32(f[8]), Tracked = f[9] == "1", Attribute = Encoding.UTF8.GetString(Convert.FromBase64String(f[10])) };
					entries[e.Id] = e;
				}
			nextId = entries.Count == 0 ? 1 : entries.Keys.Max() + 1;
		}

		void SaveTree()
		{
			File.WriteAllLines(TreeFile, entries.Values.OrderBy(e => e.Id).Select(e => string.Join("\t", e.Id, e.Parent, e.Owner,
				e.IsFolder ? "folder" : "file", e.Display, e.Size, e.Created, e.ChangeSeq, e.HeadVersion, e.Tracked ? "1" : "0",
				Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Attribute)))).ToArray());
		}

		static int Id(string text)
		{
			int id;
			return int.TryParse(text, out id) ? id : int.MinValue;
		}

		static string Attr(XmlElement q)
		{
			XmlNode node = q.SelectSingleNode("attribute");
			return node == null ? "" : node.InnerXml;
		}

		static byte[] Bytes(string base64)
		{
			try { return Convert.FromBase64String(base64); }
			catch (FormatException) { return null; }
		}

		Entry Get(string user, int id, bool folder)
		{
			Entry e;
			return entries.TryGetValue(id, out e) && e.Owner == user && e.IsFolder == folder ? e : null;
		}

		bool IsFolder(string user, int id)
		{
			return id == -5 || id == -3 || Get(user, id, true) != null;
		}

		List<Entry> Children(string user, int parent)
		{
			return entries.Values.Where(e => e.Parent == parent && e.Owner == user).OrderBy(e => e.Id).ToList();
		}

		long UsedBytes(string user)
		{
			return entries.Values.Where(e => e.Owner == user && !e.IsFolder).Sum(e => e.Size);
		}

		bool OverQuota(string user, long oldSize, long newSize)
		{
			Account a = FindAccount(user);
			return a == null || UsedBytes(user) - oldSize + newSize > a.QuotaMB * 1048576;
		}

		Entry Add(string user, int parent, bool folder, string display, string attribute)
		{
			Entry e = new Entry { Id = nextId++, Parent = parent, Owner = user, IsFolder = folder, Display = display,
				Attribute = attribute, Created = Now(), ChangeSeq = 1, HeadVersion = folder ? 1 : 0 };
			entries[e.Id] = e;
			return e;
		}

		// Something below the folder changed: it and every folder above it get a new changeseq.
		void Changed(int folderID)
		{
			Entry f;
			while (entries.TryGetValue(folderID, out f))
			{
				f.ChangeSeq++;
				folderID = f.Parent;
			}
			SaveTree();
		}

		void Commit(Entry e, long size, string attribute)
		{
			e.Size = size;
			e.Attribute = attribute;
			e.HeadVersion++;
			e.Created = Now();
			Changed(e.Parent);
		}

		void Delete(Entry e)
		{
			foreach (Entry child in Children(e.Owner, e.Id))
				Delete(child);
			entries.Remove(e.Id);
			File.Delete(ContentPath(e.Id));
		}

		string TreeCall(string call, XmlElement q)
		{
			string root;
			switch (call)
			{
				case "file/allocate": root = "upload"; break;
				case "webrelay/binaryupload": root = "finishbinaryupload"; break;
				case "find/propfind": case "folder/create": case "folder/browse": case "fsentry/getentryinfo": case "file/updateattribute":
				case "folder/rename": case "file/rename": case "folder/remove": case "file/remove": case "folder/setchangeseq":
				case "folder/getallchangeseq": case "file/trunk":
					root = call.Substring(call.IndexOf('/') + 1); break;
				default: return null;
			}
			string user;
			if (!tokens.TryGetValue(Value(q, "token"), out user))
				return Reply(root, 2, "");
			bool folder = call.StartsWith("folder/");
			Entry e;
			switch (call)
			{
				case "find/propfind":
				{
					int parent = Id(Value(q, "parent"));
					if (!IsFolder(user, parent))
						return Reply(root, 218, "");
					string type = Value(q, "type");
					e = Children(user, parent).FirstOrDefault(c => c.Display == Value(q, "find") && (type == "" || c.IsFolder == (type == "system.folder")));
					if (e == null)
						return Reply(root, 0, "<type>system.notfound</type><id></id>");
					string attribute = e.IsFolder && !e.Attribute.Contains("<finfo>") ? e.Attribute + "<finfo>directory</finfo>" : e.Attribute;
					return Reply(root, 0, "<type>" + (e.IsFolder ? "system.folder" : "system.file") + "</type><id>" + e.Id + "</id><attribute>" + attribute + "</attribute>");
				}
				case "folder/create":
				{
					int parent = Id(Value(q, "parent"));
					if (!IsFolder(user, parent))
						return Reply(root, 218, "");
					if (Children(user, parent).Any(c => c.Display == Value(q, "display")))
						return Reply(root, 214, "");
					e = Add(user, parent, true, Value(q, "display"), Attr(q));
					Changed(parent);
					return Reply(root, 0, "<id>" + e.Id + "</id>");
				}
				case "folder/browse":
				{
					int id = Id(Value(q, "folderid"));
					if (!IsFolder(user, id))
						return Reply(root, 218, "");
					List<Entry> children = Children(user, id);
					StringBuilder list = new StringBuilder("<page><totalcount>" + children.Count + "</totalcount></page>");
					foreach (Entry c in children.Where(c => c.IsFolder))
						list.Append("<folder><id>" + c.Id + "</id><display>" + c.Display + "</display></folder>");
					foreach (Entry c in children.Where(c => !c.IsFolder))
						list.Append("<file><id>" + c.Id + "</id><display>" + c.Display + "</display><size>" + c.Size + "</size><createdtime>"
							+ c.Created + "</createdtime><attribute>" + c.Attribute + "</attribute></file>");
					return Reply(root, 0, list.ToString());
				}
				case "fsentry/getentryinfo":
					folder = Value(q, "isfolder") == "1";
					e = Get(user, Id(Value(q, "entryid")), folder);
					if (e == null)
						return Reply(root, folder ? 218 : 219, "");
					return Reply(root, 0, "<id>" + e.Id + "</id><parent>" + e.Parent + "</parent><display>" + e.Display + "</display><headversion>"
						+ e.HeadVersion + "</headversion><filesize>" + e.Size + "</filesize><attribute>" + e.Attribute + "</attribute>");
				case "file/updateattribute":
					e = Get(user, Id(Value(q, "fileid")), false);
					if (e == null)
						return Reply(root, 219, "");
					e.Attribute = Attr(q);
					Changed(e.Parent);
					return Reply(root, 0, "");
				case "folder/rename":
				case "file/rename":
					e = Get(user, Id(Value(q, "id")), folder);
					if (e == null)
						return Reply(root, 218, "");
					if (Children(user, e.Parent).Any(c => c != e && c.Display == Value(q, "display")))
						return Reply(root, 214, "");
					e.Display = Value(q, "display");
					Changed(e.Parent);
					return Reply(root, 0, "");
				case "folder/remove":
				case "file/remove":
					e = Get(user, Id(Value(q, "id")), folder);
					if (e == null)
						return Reply(root, folder ? 218 : 219, "");
					Delete(e);
					Changed(e.Parent);
					return Reply(root, 0, "");
				case "folder/setchangeseq":
					e = Get(user, Id(Value(q, "folderid")), true);
					if (e == null)
						return Reply(root, 218, "");
					e.Tracked = true;
					SaveTree();
					return Reply(root, 0, "");
				case "folder/getallchangeseq":
					return Reply(root, 0, "<syncinterval>10</syncinterval>" + string.Concat(entries.Values.Where(f => f.Owner == user && f.Tracked)
						.OrderBy(f => f.Id).Select(f => "<syncfolder><folderid>" + f.Id + "</folderid><changeseq>" + f.ChangeSeq + "</changeseq></syncfolder>")));
				case "file/allocate":
				{
					e = Get(user, Id(Value(q, "fileid")), false);
					if (e == null)
						return Reply(root, 219, "");
					long size;
					if (!long.TryParse(Value(q, "size"), out size) || size < 0)
						return Reply(root, 226, "");
					if (OverQuota(user, e.Size, size))
						return Reply(root, 224, "");
					string transid = Guid.NewGuid().ToString("N");
					Transaction t = new Transaction { File = e, Owner = user, Size = size, Attribute = Attr(q),
						TempPath = Path.Combine(dataFolder, "files", transid + ".part") };
					if (File.Exists(ContentPath(e.Id)))
						File.Copy(ContentPath(e.Id), t.TempPath);
					else
						File.WriteAllBytes(t.TempPath, new byte[0]);
					transactions[transid] = t;
					return Reply(root, 0, "<transid>" + transid + "</transid>");
				}
				case "file/trunk":
				{
					Transaction t;
					int sequence = Id(Value(q, "sequence"));
					if (!transactions.TryGetValue(Value(q, "transid"), out t) || t.Owner != user || !entries.ContainsKey(t.File.Id))
						return Reply(root, 219, "");
					byte[] data = Bytes(Value(q, "data"));
					if (sequence < 1 || data == null)
						return Reply(root, 226, "");
					using (FileStream fs = new FileStream(t.TempPath, FileMode.Open, FileAccess.Write))
					{
						fs.Seek((long)(sequence - 1) * TrunkSize, SeekOrigin.Begin);
						fs.Write(data, 0, data.Length);
						if (Value(q, "final") == "1")
							fs.SetLength(t.Size);
					}
					if (Value(q, "final") == "1")
					{
						transactions.Remove(Value(q, "transid"));
						File.Delete(ContentPath(t.File.Id));
						File.Move(t.TempPath, ContentPath(t.File.Id));
						Commit(t.File, t.Size, t.Attribute);
					}
					return Reply(root, 0, "<fileid>" + t.File.Id + "</fileid>");
				}
				case "webrelay/binaryupload":
				{
					int parent = Id(Value(q, "parent"));
					if (!IsFolder(user, parent))
						return Reply(root, 218, "");
					byte[] data = Bytes(Value(q, "data"));
					long size;
					if (data == null || !long.TryParse(Value(q, "size"), out size) || size != data.Length)
						return Reply(root, 226, "");
					string display = Value(q, "display");
					e = Get(user, Id(Value(q, "fileid")), false) ?? Children(user, parent).FirstOrDefault(c => !c.IsFolder && c.Display == display);
					if (OverQuota(user, e == null ? 0 : e.Size, size))
						return Reply(root, 224, "");
					if (e == null)
						e = Add(user, parent, false, display, "");
					File.WriteAllBytes(ContentPath(e.Id), data);
					Commit(e, size, Attr(q));
					return Reply(root, 0, "<fileid>" + e.Id + "</fileid>");
				}
			}
			return null;
		}

		// GET /webrelay/directdownload/<token>/?fi=<id>&of=<offset>: the bytes from the offset on; errors are never 200.
		void DirectDownload(HttpListenerContext context, string token, string fileID, string offsetText)
		{
			string user;
			long offset = 0;
			if (!tokens.TryGetValue(token, out user))
			{
				Send(context, 403, "text/plain", "token expired");
				return;
			}
			Entry e = Get(user, Id(fileID), false);
			if (e == null || (offsetText != null && !long.TryParse(offsetText, out offset)) || offset < 0 || offset > e.Size)
			{
				Send(context, e == null ? 404 : 416, "text/plain", "no such file or offset");
				return;
			}
			using (FileStream fs = File.Exists(ContentPath(e.Id)) ? File.OpenRead(ContentPath(e.Id)) : null)
			{
				context.Response.StatusCode = 200;
				context.Response.ContentType = "application/octet-stream";
				context.Response.ContentLength64 = e.Size - offset;
				if (fs != null)
				{
					fs.Seek(offset, SeekOrigin.Begin);
					fs.CopyTo(context.Response.OutputStream);
				}
			}
		}
	}
}
