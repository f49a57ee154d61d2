/*
 * Reconciles one local folder with the server's listing of the matching server folder, then
 * recurses into its subfolders. downloadFolder posts a browse request and checks that the listed
 * file and folder elements add up to the reported total. It then walks local files and
 * directories, matching each by encoded display name or by the ID stored in the mirror: it renames
 * entries to server names and moves unmatched, unmodified ones into trashPath. A last pass creates
 * or recurses into server folders and downloads or re-stamps server files. tokenString, etagString
 * (replaced from each reply's scrip), path-keyed mirror values and dropSyncFromServer are shared
 * across all of it and across recursive calls; the remaining methods send rename and propfind
 * requests or read and write registry values under the user's key.
 */
using System;

using System.Web;          //for Upload
using System.IO;           //for Streams
using System.Text;         //for StringBuilder
using System.Text.RegularExpressions;    //for Regex
using System.Xml;
using Microsoft.Win32;
using Obsaza.Utility; //for SimpleBase64

namespace RalvoRio.Lorravel
{
	public partial class BulkProcess
	{
		/// <summary>
		/// Syncs the local directory downloadPath against server folder currentFolderID. Nothing is
		/// returned: failures either return early or are written to debugLog, and the method calls
		/// itself once for each server subfolder it handles.
		/// </summary>
		public void downloadFolder(string downloadPath,string currentFolderID)
		{
			// dropSyncFromServer is checked again before each local or server deletion below, so
			// setting it while a sync runs stops the next destructive step.
			if(this.dropSyncFromServer == true)
				return;
			if((tokenString==""))
				return;
			// The scrip element is never sent empty; an unset etag goes out as "system.new".
			if((etagString==""))
				etagString = "system.new";
			
			XmlDocument objDoc = new XmlDocument();
			XmlNodeList objRoot;
			XmlNodeList objPage;
			XmlNodeList objFile;	
			XmlNodeList objFolder;
			XmlNodeList objattrRoot;
			string xmlString;
			string output = "";

			if(this.getDisableSync()=="1")
				return;//fail did not tell server
           
			xmlString = "<browse><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><folderid>"+currentFolderID+"</folderid><language>"+userLanguage+"</language></browse>";

			// Success is judged by finding the substring "<status>0</status>" anywhere in the
			// reply, before the XML is parsed at all.
			output = postData(infoRelayURL+"/folder/browse/" ,xmlString,false);
			if(output.IndexOf("<status>0</status>")==-1)
				return;//fail

			try
			{
				// The outer try covers parsing; a malformed reply, or a missing scrip, page or
				// totalcount element, ends in the final catch with one log line and no local
				// changes.
				objDoc.LoadXml(output);
				objRoot = objDoc.SelectNodes("browse");				
				objDoc = null;
				// The scrip from this reply replaces etagString, so the updateattribute posts and
				// the recursive browse calls below send the newer value.
				etagString=objRoot.Item(0).SelectNodes("scrip").Item(0).InnerText;
				objPage = objRoot.Item(0).SelectNodes("page");
				
				int totalCount = Convert.ToInt32(objPage.Item(0).SelectNodes("totalcount").Item(0).InnerText);//get totalcount
				
				objFile = objRoot.Item(0).SelectNodes("file");
				objFolder = objRoot.Item(0).SelectNodes("folder");

				// A listing that does not account for every entry is ignored. Example: totalcount
				// 5 with 3 file and 1 folder elements gives 4 != 5, so the method returns before
				// touching the disk.
				if( objFile.Count + objFolder.Count  != totalCount )
					return;//fail

				string[] files;
				string[] directories;
				//************processing folders****************
				if(Directory.Exists(downloadPath))
				{
					// The local passes run only when downloadPath exists. Entries on the exclude
					// list are never matched, renamed or moved.
					files = Directory.GetFiles(downloadPath, "*.*");
					for(int count=0; count<files.Length ; count++)
					{
						if(isInExcludeList(files[count],false))
							continue;
						bool findNameIsSame = false; 
						bool idFound = false;
						// The FILE_ID mirror value is keyed by full local path; it is empty for a
						// file that was never synced.
						string tmpFileId = this.getMirrorValue("FILE_ID", files[count]);
						string serverFileName = "";						
						XmlNode xNode = null;
						// findNameIsSame is set but never reset inside this loop, so once one
						// server entry matches by name, every later iteration sees it as true. The
						// server name is recorded from an ID match only while no name match has
						// been seen.
						for(int i=0; i <=(objFile.Count - 1); i++)
						{
							// Names are compared in encoded form, so the local name must encode to
							// exactly the server's display text.
							if(objFile.Item(i).SelectNodes("display").Item(0).InnerText == SimpleBase64.Encode(Path.GetFileName(files[count])))
							{
								findNameIsSame = true;
							}

							if(objFile.Item(i).SelectNodes("id").Item(0).InnerText == tmpFileId)
							{
								if(findNameIsSame == false)
								{
									serverFileName = SimpleBase64.Decode(objFile.Item(i).SelectNodes("display").Item(0).InnerText);
									xNode = objFile.Item(i);
								}
								idFound = true;
							}

							// A name match with no mirror ID adopts the server entry. Because the
							// break below follows at once, item i here is the entry whose name
							// just matched.
							if(findNameIsSame == true && tmpFileId == "")
							{
								string fileID = objFile.Item(i).SelectNodes("id").Item(0).InnerText;
								UInt32 serverModifyTime = 0;
								Int64  serverClientFileSize	= 0; 
								string serverDevice = "";
								string serverFileHash = "";
								// Absent child elements show up as a null from Item(0) and a
								// NullReferenceException. A missing size or x-timeforsynccheck
								// therefore falls to the catch, which resets the time to 0 even
								// when the size was already read.
								if(objFile.Item(i).SelectNodes("attribute")!=null)
								{
									try
									{
										objattrRoot = objFile.Item(i).SelectNodes("attribute");
										serverClientFileSize = Convert.ToInt64(objFile.Item(i).SelectNodes("size").Item(0).InnerText);
										serverModifyTime= Convert.ToUInt32(objattrRoot.Item(0).SelectNodes("x-timeforsynccheck").Item(0).InnerText);
										try
										{
											serverFileHash = objattrRoot.Item(0).SelectNodes("finfo").Item(0).InnerText;
										}
										catch
										{
											serverFileHash = "";
										}
										try
										{
											serverDevice= objattrRoot.Item(0).SelectNodes("x-machinename").Item(0).InnerText;
										}
										catch
										{
										}
									}
									catch (Exception)
									{		
										serverModifyTime=0;
									}
								}


								// FILE_MODIFIEDTIME is stored as the server's time, not the local
								// one. Later passes treat the file as unmodified only while its
								// local write time equals this value.
								this.debugLog("INFO","copy server info into local mirror");
								//we need it
								this.setMirrorValue("FILE_MODIFIEDTIME",files[count],Convert.ToString(serverModifyTime));//set mirror file's modified time
								this.setMirrorValue("FILE_ID",files[count],fileID);
								this.setMirrorValue("FILE_LASTPROCESSINGTIME",files[count],Convert.ToString(System.DateTime.Now));
								this.setMirrorValue("FILE_DEVICE",files[count],serverDevice);
								FileInfo fi = new FileInfo(files[count]);
								// Example: a local write time of 1000 seconds after
								// unix_start_time and a length of 42, against a server time of
								// 1000 and a size of 42, gives presentation "1"; any difference
								// gives "0".
								TimeSpan span = fi.LastWriteTimeUtc - this.unix_start_time;
								if(Convert.ToUInt64(span.TotalSeconds) == serverModifyTime && fi.Length == serverClientFileSize)
									this.changePresentation(files[count],"1",false);
								else
									this.changePresentation(files[count],"0",false);
								fi = null;
								break;
							}


							// With both a name match and a non-empty mirror ID, the scan keeps
							// going until the ID is also found.
							if((idFound == true) && (findNameIsSame!=false))
								break;							
						}


						// A file whose mirror ID points at a server entry with a different name is
						// renamed to that name. This happens only when the new path resolves
						// directly inside downloadPath: "a.txt" qualifies, while "../a.txt"
						// resolves to another parent and is skipped.
						if(findNameIsSame ==false)
						{
							//change local file name
						if(idFound == true && Path.GetDirectoryName(Path.GetFullPath(downloadPath + Path.DirectorySeparatorChar + serverFileName)) == Path.GetFullPath(downloadPath).TrimEnd(Path.DirectorySeparatorChar))
							{
								try
								{
									string path = Path.GetDirectoryName(files[count]);
									File.Move(files[count],path + Path.DirectorySeparatorChar + serverFileName);
									// Only the old path's FILE_ID is cleared. The later
									// server-file pass then sees the renamed file as existing with
									// no mirror ID.
									this.setMirrorValue("FILE_ID",files[count],"");
								}
								catch
								{
									// When the move fails, the in-memory server entry's display
									// text is blanked, so the server-file pass below skips it
									// through its length check.
									xNode.SelectNodes("display").Item(0).InnerText="";
								}
							}
						}

						// Neither the name nor the ID matched. The local file is a candidate for
						// removal, but only if it is unchanged since the last recorded sync.
						if((findNameIsSame ==false)&&(idFound==false))
						{
							FileInfo fi = new FileInfo(files[count]);
							ulong unixtime = 0;
							TimeSpan span = fi.LastWriteTimeUtc - this.unix_start_time;
							// Both sides are whole seconds since unix_start_time. An unparsable
							// mirror value becomes 0, which will not equal the file's time except
							// at that exact instant.
							unixtime = Convert.ToUInt64(span.TotalSeconds);
							fi = null;	//release resource
							ulong localTime = 0;
							try
							{
								localTime = Convert.ToUInt64(this.getMirrorValue("FILE_MODIFIEDTIME",files[count]));
							}
							catch
							{
								localTime = 0;
							}
							string notSync = this.getMirrorValue("FILE_NOTSYNC",files[count]);

							// Unequal times mean the local file was changed after the last sync,
							// so it is left in place.
							if(unixtime == localTime)
							{//local file is not modified, we delete the file
								if(this.dropSyncFromServer == true)
									return;

								try
								{
									if(notSync!="DO_NOT_SYNC_THIS_FILE")
									{
										// Type "0" asks about a file, scoped by the parent
										// directory's FOLDER_ID. Only a result of 2 leads to the
										// move; any other result leaves the file.
										int cloudState	= this.checkIfFileOrFolderInCloud("0",tmpFileId,false,this.getMirrorValue("FOLDER_ID",Path.GetDirectoryName(files[count])));
										if(cloudState == 2)
										{
											this.debugLog("INFO", "server has no this file, and local file not changed, delete local file:" + files[count]);
											// On a name clash in trashPath, a space and the
											// current tick count are inserted before the
											// extension, e.g. "report.txt" becomes "report
											// <ticks>.txt".
											if (File.Exists(trashPath + Path.DirectorySeparatorChar + Path.GetFileName(files[count]))) {
												File.Move(files[count],trashPath + Path.DirectorySeparatorChar +
												          Path.GetFileNameWithoutExtension(files[count]) + " " +
												          DateTime.Now.Ticks + Path.GetExtension(files[count]));
											} else {
												File.Move(files[count],trashPath + Path.DirectorySeparatorChar + Path.GetFileName(files[count]));
											}
											this.addHistory("delete:"+files[count],"OK",false);
											// Every mirror key for the old path is cleared, so a
											// new file later created at that path starts out
											// unsynced.
											this.setMirrorValue("FILE_ID",files[count],"");
											this.setMirrorValue("PRESENTATION",files[count],"");
											this.setMirrorValue("FILE_MODIFIEDTIME",files[count],"");
											this.setMirrorValue("FILE_STAT",files[count],"");
											this.setMirrorValue("FILE_STAT2",files[count],"");
											this.setMirrorValue("FILE_DEVICE",files[count],"");
											this.setMirrorValue("FILE_LASTPROCESSINGTIME",files[count],"");
											this.setMirrorValue("FILE_HEADVERSION",files[count],"");//(dummy for new version)
										}
										else
										{

											this.debugLog("INFO","server did have the file after folderbrowse");
											continue;
										}
									}
								}
								catch
								{
								}
							}
						}
					}

					// The folder pass works like the file pass but uses FOLDER_ID. It never adopts
					// server IDs for folders that match only by name.
					directories = Directory.GetDirectories(downloadPath, "*");
					
					for(int count=0; count<directories.Length ; count++)
					{
						if(isInExcludeList(directories[count],false))
							continue;		

						bool findNameIsSame	= false; 
						bool idFound			= false;
						string folderId		= this.getMirrorValue("FOLDER_ID",directories[count]);
						string serverFolderName		= "";
						XmlNode xNode		= null;
						for(int i=0; i <=(objFolder.Count - 1); i++)
						{
							// A name match breaks out at once, so a folder with a matching name is
							// never compared by ID.
							if(objFolder.Item(i).SelectNodes("display").Item(0).InnerText == SimpleBase64.Encode(Path.GetFileName(directories[count])))
							{
								findNameIsSame = true;
								break;
							}
							if(objFolder.Item(i).SelectNodes("id").Item(0).InnerText == folderId)
							{
								if(findNameIsSame == false)
								{
									serverFolderName	= SimpleBase64.Decode(objFolder.Item(i).SelectNodes("display").Item(0).InnerText);
									xNode	= objFolder.Item(i);
								}
								idFound = true;
							}
							if((idFound == true) && (findNameIsSame!=false))
								break;
						}

						if(findNameIsSame ==false)
						{
							
							// Same rename-to-server-name rule as for files, with the same check
							// that the target stays directly inside downloadPath.
							if(idFound == true && Path.GetDirectoryName(Path.GetFullPath(downloadPath + Path.DirectorySeparatorChar + serverFolderName)) == Path.GetFullPath(downloadPath).TrimEnd(Path.DirectorySeparatorChar))
							{
								try
								{
									string path = Path.GetDirectoryName(directories[count]);
									Directory.Move(directories[count],path + Path.DirectorySeparatorChar + serverFolderName);
								}
								catch
								{
									// When the move fails, the blanked display text makes the
									// server-folder pass skip this entry.
									xNode.SelectNodes("display").Item(0).InnerText="";
								}
							}
						}

						if(!findNameIsSame && !idFound)
						{
							try
							{
								//according to discussion, it's ok to remove folder.
								if(this.dropSyncFromServer==true)
									return;

								// Only folders that carry a mirror FOLDER_ID are considered. A
								// local folder that was never synced is kept regardless of the
								// server's listing.
								if(this.getMirrorValue("FOLDER_ID",directories[count])!="")
								{
									// Type "1" asks about a folder; again only a result of 2 moves
									// it to trashPath.
									Int32 cloudState = this.checkIfFileOrFolderInCloud("1",folderId,false,this.getMirrorValue("FOLDER_ID",Path.GetDirectoryName(directories[count])));
									if(cloudState == 2)
									{
										this.debugLog("INFO","server has no this folder, delete local folder:"+directories[count]);
										if(Directory.Exists(trashPath + Path.DirectorySeparatorChar + Path.GetFileName(directories[count])))
										{
											// On a name clash, a space and the tick count are
											// appended to the folder name.
											Directory.Move(directories[count], trashPath + Path.DirectorySeparatorChar + Path.GetFileName(directories[count]) + " " + DateTime.Now.Ticks);
										}
										else
										{
											Directory.Move(directories[count], trashPath + Path.DirectorySeparatorChar + Path.GetFileName(directories[count]));
										}
										this.debugLog("INFO","delete folder:"+directories[count]+" OK");
										this.addHistory("delete folder:"+directories[count],"OK",false);
										// Only the folder's own FOLDER_ID and PRESENTATION are
										// cleared; mirror entries for paths inside it are not
										// touched here.
										this.setMirrorValue("FOLDER_ID",directories[count],"");
										this.setMirrorValue("PRESENTATION",directories[count],"");
									}
									else
									{
										this.debugLog("INFO","server did have the folder after folderbrowse");
									}
								}
							}
							catch
							{
							}
						}
					}
				}
				files = null;
				directories = null;

				//*******last ,process nas shared folder's sub folder*******

				bool foundBigpacker = false;
				// Finds the first BIGPACKER entry in the special folder list and stops there. When
				// downloadPath starts with that entry's local path (a plain string prefix test),
				// server subfolders are not walked, but files are still processed.
				for(int list=0;list<specialFolderListCount;list++)
				{
					if (specialFolderDisplayList[list] == "BIGPACKER")
					{
						if (downloadPath.StartsWith(specialFolderLocalPathList[list]))
						{
							foundBigpacker = true;
						}
						break;

					}
				}
				if(foundBigpacker == false)
				{
					
					for(int count=0; count<=(objFolder.Count - 1) ; count++)
					{
						try
						{
							// Both settings are re-read for each subfolder. A return here also
							// skips the file pass that follows.
							if((this.getBackupEnable()=="0") || (this.getDisableSync()=="1"))
								return;//fail did not tell server
							
							// Entries blanked by a failed rename above are skipped here.
							if(objFolder[count].SelectNodes("display")[0].InnerText.Length > 0)

							{
								string localPath = downloadPath+Path.DirectorySeparatorChar+SimpleBase64.Decode(objFolder.Item(count).SelectNodes("display").Item(0).InnerText);
								// Paths are cut to 247 characters, e.g. a 260-character path loses
								// its last 13. The containment check that follows then runs on the
								// shortened path.
								if(localPath.Length > 247)
									localPath = localPath.Substring(0,247);
								if(Path.GetDirectoryName(Path.GetFullPath(localPath)) != Path.GetFullPath(downloadPath).TrimEnd(Path.DirectorySeparatorChar))
									continue;//a display name that leaves this folder
								string ID = objFolder.Item(count).SelectNodes("id").Item(0).InnerText;
								string mirrorID= this.getMirrorValue("FOLDER_ID",localPath);
								// A server folder with no local directory and no mirror ID is new.
								// It is created, marked in the mirror, and synced by recursion
								// with its own ID.
								if((!Directory.Exists(localPath))&&(mirrorID==""))
								{//directory not exist , mirror not exist
									// The attribute lookup runs before the directory is created. A
									// "NETWORK_ERROR" result is only logged, and creation still
									// proceeds.
									string folderAttr = this.getFolderAttr(Path.GetFileName(localPath),currentFolderID);
									Directory.CreateDirectory(localPath);
									if(folderAttr == "NETWORK_ERROR")
									{
										this.debugLog("Error","getFolerAttr() in downloadFolder(): Network error.");
									}
									if(folderAttr.IndexOf("hidden")!=-1)
									{
										DirectoryInfo dirInfo = new DirectoryInfo(localPath);
										// The assignment replaces the directory's whole attribute
										// set with Hidden.
										dirInfo.Attributes = FileAttributes.Hidden;
										dirInfo = null;
									}
									this.setMirrorValue("FOLDER_ID",localPath,ID);
									this.setMirrorValue("PRESENTATION",localPath,"1");
									// Recursion depth follows the depth of the server tree.
									this.downloadFolder(localPath,ID);
								}
								else
								{
									// A mirror ID without a local directory is read as a local
									// deletion, so the folder is deleted on the server and its
									// mirror entry cleared.
									if(!Directory.Exists(localPath))
									{
										if(this.dropSyncFromServer==true)
											return;
										this.deleteFolderFile("FOLDER",ID,false);

										this.setMirrorValue("FOLDER_ID",localPath,"");
										this.setMirrorValue("PRESENTATION",localPath,"");
										continue;
									}
									this.downloadFolder(localPath,ID);
								}
								
							}
						}
						catch(Exception)
						{
							// The log line decodes the display text again; an exception thrown
							// here reaches the outer catch.
							this.debugLog("ERROR","DownloadFolder Error, folders, folder:"+downloadPath+Path.DirectorySeparatorChar+SimpleBase64.Decode(objFolder.Item(count).SelectNodes("display").Item(0).InnerText));
						}
					}
				}
				// Server files are processed after all subfolders have been recursed into.
				for(int count=0; count<=(objFile.Count - 1) ; count++)
				{
					try
					{
						if(objFile[count].SelectNodes("display")[0].InnerText.Length > 0)

						{
							if((this.getBackupEnable()=="0") || (this.getDisableSync()=="1"))
								return;//fail did not tell server

							// An entry whose display text decodes to an empty name is skipped.
							if(SimpleBase64.Decode(objFile.Item(count).SelectNodes("display").Item(0).InnerText).Equals("") == true)
								continue;
							
							// createdtime is required; a missing element throws, and only this
							// file is logged and skipped.
							string createTime = objFile.Item(count).SelectNodes("createdtime").Item(0).InnerText;
							string localPath = downloadPath+Path.DirectorySeparatorChar+SimpleBase64.Decode(objFile.Item(count).SelectNodes("display").Item(0).InnerText);
							// Names containing "(virus infected)" are never downloaded or
							// re-stamped.
							if(SimpleBase64.Decode(objFile.Item(count).SelectNodes("display").Item(0).InnerText).IndexOf("(virus infected)")!=-1)
								continue;
							if(Path.GetDirectoryName(Path.GetFullPath(localPath)) != Path.GetFullPath(downloadPath).TrimEnd(Path.DirectorySeparatorChar))
								continue;//a display name that leaves this folder

							string ID = objFile.Item(count).SelectNodes("id").Item(0).InnerText;
							uint serverModifyTime=0;
							long  serverClientFileSize=0; 
							string serverDevice = "";
							string serverFileHash = "";
							// A missing attribute element throws from Item(0) and skips the file.
							// Empty attribute text leaves the time at 0, which triggers the
							// re-stamping below.
							if(objFile.Item(count).SelectNodes("attribute").Item(0).InnerText!="")
							{
								try
								{
									
									objattrRoot = objFile.Item(count).SelectNodes("attribute");
									serverClientFileSize = Convert.ToInt64(objFile.Item(count).SelectNodes("size").Item(0).InnerText);
									serverModifyTime= Convert.ToUInt32(objattrRoot.Item(0).SelectNodes("x-timeforsynccheck").Item(0).InnerText);

									try
									{
										serverFileHash = objattrRoot.Item(0).SelectNodes("finfo").Item(0).InnerText;
									}
									catch
									{
										serverFileHash = "";
									}
									try
									{
										serverDevice= objattrRoot.Item(0).SelectNodes("x-machinename").Item(0).InnerText;
									}
									catch
									{
									}
								}
                               
								catch (Exception)
								{		 serverModifyTime=0;//it will re-upload the file
								}
							}


							// A server file with no local file and no mirror ID is downloaded with
							// the server's time, size, device, hash and creation time.
							if((!System.IO.File.Exists(localPath))&&(this.getMirrorValue("FILE_ID",localPath)==""))
							{//file not exist , mirror ID not exist
								this.debugLog("INFO","server has a new file, and local has no mirror info, download this file:"+localPath+", fileid = "+ID);
								this.downloadFile(localPath,ID,serverModifyTime,false,currentFolderID,serverDevice,serverClientFileSize,serverFileHash,createTime);

								// A time of 0 means the server entry had no usable
								// x-timeforsynccheck. After the download, the local write time is
								// written back to the server.
								if(serverModifyTime==0)
								{
									FileInfo fi = new FileInfo(localPath);
									ulong unixtime = 0;
									int fileSize = 0;
									try
									{
										TimeSpan span = fi.LastWriteTimeUtc - this.unix_start_time;
										unixtime = Convert.ToUInt64(span.TotalSeconds);
										fileSize = Convert.ToInt32(fi.Length);
									}
									catch
									{
									}
									objattrRoot = objFile.Item(count).SelectNodes("attribute");
									string attributeXmlStr = objattrRoot.Item(0).InnerXml;
									// The attribute XML is rebuilt as a string. When the element
									// is missing it is appended; otherwise only its value is
									// replaced. Example: inner XML
									// "<a>1</a><x-timeforsynccheck>5</x-timeforsynccheck><b/>"
									// with unixtime 9 becomes
									// "<attribute><a>1</a><x-timeforsynccheck>9</x-timeforsynccheck><b/></attribute>".
									int pos = attributeXmlStr.IndexOf("<x-timeforsynccheck>");
									if(pos==(-1))
									{
										attributeXmlStr = "<attribute>"+attributeXmlStr;
										attributeXmlStr += "<x-timeforsynccheck>";
										attributeXmlStr += unixtime.ToString();
										attributeXmlStr += "</x-timeforsynccheck>";
										attributeXmlStr += "</attribute>";
										attributeXmlStr = "<updateattribute><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><fileid>"+ID+"</fileid>"+attributeXmlStr+"</updateattribute>";
										// The reply to updateattribute is not inspected.
										this.postData(infoRelayURL+"/file/updateattribute/",attributeXmlStr,false);
										this.debugLog("INFO","add sync time to server file:"+localPath+", fileid = "+ID);
									}
									else
									{

										// The tail starts at the closing tag, so everything after
										// the old value, including that tag, is kept.
										int endIndex = attributeXmlStr.IndexOf("</x-timeforsynccheck>");
										string tailXml = attributeXmlStr.Substring(endIndex);
										attributeXmlStr = attributeXmlStr.Substring(0,pos);
										attributeXmlStr +="<x-timeforsynccheck>";
										attributeXmlStr +=unixtime.ToString();
										attributeXmlStr = "<attribute>"+attributeXmlStr;
										attributeXmlStr += tailXml;
										attributeXmlStr +="</attribute>";
										attributeXmlStr = "<updateattribute><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><fileid>"+ID+"</fileid>"+attributeXmlStr+"</updateattribute>";
										string outputString = this.postData(infoRelayURL+"/file/updateattribute/",attributeXmlStr,false);
										this.debugLog("INFO","update sync time to server file:"+localPath+", fileid = "+ID);

									}
								}
							}
							else
							{

								ulong localTime = 0;
								try
								{
									// An unparsable or empty FILE_MODIFIEDTIME leaves localTime at
									// 0.
									localTime = Convert.ToUInt64(this.getMirrorValue("FILE_MODIFIEDTIME",localPath));
								}
								catch
								{
								}
								FileInfo fi = new FileInfo(localPath);
								ulong unixtime = 0;
								int fileSize = 0;
								try
								{
									// For a missing file, or one whose time precedes
									// unix_start_time, the conversion throws and unixtime stays 0.
									// Files over Int32 length fail only on fileSize, after
									// unixtime has already been set.
									unixtime = Convert.ToUInt64(((fi.LastWriteTimeUtc - this.unix_start_time).TotalSeconds));
									fileSize = Convert.ToInt32(fi.Length);
								}
								catch
								{
								}

								// A mirror ID without a local file is read as a local deletion:
								// the server file is deleted and every mirror key for the path is
								// cleared.
								if(!System.IO.File.Exists(localPath) && this.getMirrorValue("FILE_ID",localPath)!="")
								{//orgin file not exist , mirror ID is exist
									this.debugLog("INFO","server has a new file, local has no this file, but local has mirror info, delete server file:"+localPath+", fileid = "+ID);

									if(this.dropSyncFromServer==true)
										return;
									this.deleteFolderFile("FILE",ID,false);

									this.setMirrorValue("FILE_ID",localPath,"");
									this.setMirrorValue("PRESENTATION",localPath,"");
									this.setMirrorValue("FILE_MODIFIEDTIME",localPath,"");
									this.setMirrorValue("FILE_STAT",localPath,"");
									this.setMirrorValue("FILE_STAT2",localPath,"");
									this.setMirrorValue("FILE_DEVICE",localPath,"");
									this.setMirrorValue("FILE_LASTPROCESSINGTIME",localPath,"");
									continue;
								}
								else if(System.IO.File.Exists(localPath) && this.getMirrorValue("FILE_ID",localPath)=="")
								{ //orgin file exist , mirror ID not exist
									// A local file with no mirror ID is compared by write time.
									// One at least as new as the server's sync time is skipped
									// with continue.
									if(unixtime < serverModifyTime)
									{
										this.debugLog("INFO","conflict situation, current server file will be downloaded:" + localPath +", fileid = "+ID);
									}
									else
									{
										this.debugLog("INFO","server has file, but local has newer version, server file will be updated:" + localPath +", fileid = "+ID);
										continue;
									}
								}
								else if(System.IO.File.Exists(localPath) && this.getMirrorValue("FILE_ID",localPath)!="")
								{ //orgin file exist , mirror ID exist
									// Both sides exist but the server has no sync time. unixtime
									// was taken before this download, and that value is what gets
									// written to the server.
									if(serverModifyTime==0)
									{
										string storeFileId = this.downloadFile(localPath, ID, serverModifyTime, false, currentFolderID, serverDevice, serverClientFileSize, serverFileHash, createTime);
										objattrRoot = objFile.Item(count).SelectNodes("attribute");
										string attributeXmlStr = objattrRoot.Item(0).InnerXml;
										int pos = attributeXmlStr.IndexOf("<x-timeforsynccheck>");
										if(pos==(-1))
										{
											attributeXmlStr = "<attribute>"+attributeXmlStr;
											attributeXmlStr += "<x-timeforsynccheck>";
											attributeXmlStr += unixtime.ToString();
											attributeXmlStr += "</x-timeforsynccheck>";
											attributeXmlStr += "</attribute>";
											attributeXmlStr = "<updateattribute><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><fileid>"+ID+"</fileid>"+attributeXmlStr+"</updateattribute>";
											this.postData(infoRelayURL+"/file/updateattribute/",attributeXmlStr,false);
											this.debugLog("INFO","add sync time to server file:"+localPath+", fileid = "+ID);
										}
										else
										{
											int endIndex = attributeXmlStr.IndexOf("</x-timeforsynccheck>");
											string tailXml = attributeXmlStr.Substring(endIndex);
											attributeXmlStr = attributeXmlStr.Substring(0,pos);
											attributeXmlStr +="<x-timeforsynccheck>";
											attributeXmlStr +=unixtime.ToString();
											attributeXmlStr = "<attribute>"+attributeXmlStr;
											attributeXmlStr += tailXml;
											attributeXmlStr +="</attribute>";
											attributeXmlStr = "<updateattribute><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><fileid>"+ID+"</fileid>"+attributeXmlStr+"</updateattribute>";
											string outputString = this.postData(infoRelayURL+"/file/updateattribute/",attributeXmlStr,false);
											this.debugLog("INFO","update sync time to server file:"+localPath+", fileid = "+ID);

										}
										continue;
									}
									else
									{
										// Equal times mean the local file is unchanged since the
										// last sync, so the mirror time alone is compared with the
										// server's. Example: local and mirror at 100 with the
										// server at 120 triggers a download; with the server at
										// 80, the mirror time is cleared.
										if(unixtime == localTime)
										{
											if(localTime == serverModifyTime)
											{
												//we dont care
												continue;
											}
											else if(localTime < serverModifyTime) 
											{
												this.debugLog("INFO","server has a new file, local has the file, server time > local time, download this file:"+localPath+", fileid = "+ID);
												this.downloadFile(localPath,ID,serverModifyTime,false,currentFolderID,serverDevice,serverClientFileSize,serverFileHash,createTime);
												continue;
										
											}
											else if(localTime > serverModifyTime) 
											{//success situation ,local file will be update
												// Clearing the mirror time makes later comparisons
												// read 0, so a file with a nonzero write time no
												// longer counts as unchanged.
												this.setMirrorValue("FILE_MODIFIEDTIME",localPath,"");//set mirror file is not updated							
												continue;
											}
								
										}
										else if(unixtime != localTime)
										{
											// A local file edited since the last sync is left
											// untouched in this pass.
											continue;
										}
									}
								}
							}
						}
					}
					catch(Exception)
					{
						// Per-file errors are logged, and the loop moves on to the next server
						// file.
						this.debugLog("ERROR","DownloadFolder Error, files, file:"+downloadPath+Path.DirectorySeparatorChar+SimpleBase64.Decode(objFile.Item(count).SelectNodes("display").Item(0).InnerText));
					}
				}
				objFile = null;
				objFolder = null;
			}
			catch
			{
				// Catches parse failures and anything else that escapes the per-item handlers.
				this.debugLog("ERROR","downloadFolder: Unexpected Error.");
			}
		}
		//***********	RENAME FOLDER, FILE	***********

		public string renameFolderFile(string type,string name,string currentID,bool isBackup)
		{
			// Renames a folder or file by server ID. Returns "" without a token, "0" on success,
			// "218" for that status, and "999" for any other reply.
			if(tokenString=="")
				return "";
			if(etagString=="")
				etagString = "system.new";
			//inputdata
			string xmlString,XMLOutput;
			XmlDocument objDoc = new XmlDocument();
			string computerSeqString;
			// For backup items the computerseq element is added, and isBackup is also passed on to
			// postData.
			if(isBackup)
				computerSeqString="<computerseq>"+this.ComputerSeq+"</computerseq>";
			else
				computerSeqString="";
			xmlString = "<rename><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid>"+computerSeqString+"<id>"+currentID+"</id><display>"+SimpleBase64.Encode(name)+"</display><isencrypted>0</isencrypted><issharing>0</issharing></rename>";

			// Only the exact string "FOLDER" selects the folder endpoint; any other type uses the
			// file endpoint.
			if(type == "FOLDER")
				XMLOutput = postData(infoRelayURL+"/folder/rename/" ,xmlString,isBackup);
			else
				XMLOutput = postData(infoRelayURL+"/file/rename/" ,xmlString,isBackup);

			// Status tests are substring searches checked in order, so the first status found
			// decides the result.
			if(XMLOutput.IndexOf("<status>0</status>")!=-1)
				return "0";
			else if(XMLOutput.IndexOf("<status>218</status>")!=-1)
				return "218";
			else
				return "999";
		}

		/// <summary>
		/// Looks up a folder by encoded name under parentFolderID and returns the finfo text of its
		/// attribute element. It returns "" on failure and "NETWORK_ERROR" for status 999;
		/// downloadFolder searches the result for "hidden". Unlike the other lookups, it does not
		/// check for an empty token or etag first.
		/// </summary>
		public string getFolderAttr(string currentFolderName,string parentFolderID)
		{
			string xmlString,XMLOutput,folderAttri="";

			//inputdata
			XmlDocument	objDoc = new XmlDocument();
			xmlString = "<propfind><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><parent>"+parentFolderID+"</parent><find>"+SimpleBase64.Encode(currentFolderName)+"</find><type>system.folder</type></propfind>";

			XMLOutput = postData(infoRelayURL+"/find/propfind/" ,xmlString,true);
			if(XMLOutput.IndexOf("<status>2</status>")!=-1)
			{//fail
				this.debugLog("Error","getCurrentFolderID: Invalid username / password.");
				// Status 2 clears the token through setToken. Other requests then stop at their
				// empty-token checks until a new token is set.
				this.setToken("");
				objDoc = null;
				return "";
			}
			else if(XMLOutput.IndexOf("<status>999</status>")!=-1)
			{
				this.debugLog("Error","getCurrentFolderID: Network error.");
				objDoc = null;
				return "NETWORK_ERROR";
			}
			else if(XMLOutput.IndexOf("<status>0</status>")==(-1))
			{//fail
				this.debugLog("Error","getCurrentFolderID: Unexcepted result.");
				objDoc = null;
				return "";
			}

			try
			{
				objDoc.LoadXml(XMLOutput);
				XmlNodeList objRoot = objDoc.SelectNodes("propfind");
				etagString=objRoot.Item(0).SelectNodes("scrip").Item(0).InnerText;
						
				// The type value is not used afterwards, but a missing type element still throws
				// and returns "".
				string type  =objRoot.Item(0).SelectNodes("type").Item(0).InnerText;
				string now = Convert.ToString(Convert.ToUInt32((DateTime.Now-unix_start_time).TotalSeconds));
				folderAttri  =objRoot.Item(0).SelectNodes("attribute").Item(0).SelectNodes("finfo").Item(0).InnerText;
			}
			catch
			{
				this.debugLog("Error","getFolderAttr: Invalid XML.");
				objDoc = null;
				return "";
			}
			objDoc = null;
			return folderAttri;
		}

		/// <summary>
		/// Same propfind as getFolderAttr but with type system.file. Status 2 clears tokenString
		/// directly rather than through setToken.
		/// </summary>
		public string getFileAttr(string currentFolderID,string currentFileName)
		{
			if(tokenString=="")
				return "";
			if(etagString=="")
				etagString = "system.new";
			string xmlString,XMLOutput;

			//inputdata
			XmlDocument	objDoc = new XmlDocument();
			xmlString = "<propfind><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><parent>"+currentFolderID+"</parent><find>"+SimpleBase64.Encode(currentFileName)+"</find><type>system.file</type></propfind>";

			XMLOutput = postData(infoRelayURL+"/find/propfind/" ,xmlString,true);
			if(XMLOutput.IndexOf("<status>2</status>")!=-1)
			{//fail
				tokenString = "";
				objDoc = null;
				return "";
			}
			else if(XMLOutput.IndexOf("<status>999</status>")!=-1)
			{
				this.debugLog("Error","getFileAttr(): Network Error.");
				objDoc = null;
				return "NETWORK_ERROR";
			}
			else if(XMLOutput.IndexOf("<status>0</status>")==(-1))
			{//fail
				objDoc = null;
				return "";
			}
			try
			{
				objDoc.LoadXml(XMLOutput);
				XmlNodeList objRoot = objDoc.SelectNodes("propfind");
				etagString=objRoot.Item(0).SelectNodes("scrip").Item(0).InnerText;
				string type=objRoot.Item(0).SelectNodes("type").Item(0).InnerText;
				return objRoot.Item(0).SelectNodes("attribute").Item(0).SelectNodes("finfo").Item(0).InnerText;
			}
			catch
			{
				this.debugLog("ERROR","getCurrentFileID: Invalid XML.");
				return "";
			}
		}

		/// <summary>
		/// Sends the same file propfind as getFileAttr but returns the server ID of the matched
		/// file. It returns "NETWORK_ERROR" for status 999 and "" otherwise on failure.
		/// </summary>
		public string getCurrentFileID(string currentFolderID,string currentFileName)
		{
			if(tokenString=="")
				return "";
			if(etagString=="")
				etagString = "system.new";
			string xmlString,XMLOutput;

			//inputdata
			XmlDocument	objDoc = new XmlDocument();
			xmlString = "<propfind><token>"+tokenString+"</token><scrip>"+etagString+"</scrip><userid>"+userID+"</userid><parent>"+currentFolderID+"</parent><find>"+SimpleBase64.Encode(currentFileName)+"</find><type>system.file</type></propfind>";

			XMLOutput = postData(infoRelayURL+"/find/propfind/" ,xmlString,true);
			if(XMLOutput.IndexOf("<status>2</status>")!=-1)
			{//fail
				tokenString = "";
				objDoc = null;
				return "";
			}
			else if(XMLOutput.IndexOf("<status>999</status>")!=-1)
			{
				objDoc = null;
				return "NETWORK_ERROR";
			}
			else if(XMLOutput.IndexOf("<status>0</status>")==(-1))
			{//fail
				objDoc = null;
				return "";
			}
			try
			{
				objDoc.LoadXml(XMLOutput);
				XmlNodeList objRoot = objDoc.SelectNodes("propfind");
				etagString=objRoot.Item(0).SelectNodes("scrip").Item(0).InnerText;
				string type=objRoot.Item(0).SelectNodes("type").Item(0).InnerText;
				return objRoot.Item(0).SelectNodes("id").Item(0).InnerText;
			}
			catch
			{
				this.debugLog("ERROR","getCurrentFileID: Invalid XML.");
				return "";
			}
		}

		/// <summary>
		/// Stores filepath as LockedFile under the user's OnProcessingUploadFile registry key.
		/// CreateSubKey opens the key or creates it, and Path.DirectorySeparatorChar serves as the
		/// key separator. Errors are swallowed.
		/// </summary>
		private void setLockedFile(string filepath,bool isBackup)
		{
			try
			{
					RegistryKey regKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath+Path.DirectorySeparatorChar+userID+Path.DirectorySeparatorChar+"File"+Path.DirectorySeparatorChar+"OnProcessingUploadFile");
					regKey.SetValue("LockedFile",filepath);
					regKey.Close();
					regKey = null;

					// An empty path also clears the upload progress values, plus either the backup
					// group or the sync-folder group depending on isBackup.
					if(filepath == "")
					{
						this.updateOnProcessingFileValue("OnProcessingUploadFile","FilePath","");
						this.updateOnProcessingFileValue("OnProcessingUploadFile","ProcessedSize","");
						this.updateOnProcessingFileValue("OnProcessingUploadFile","FileSize","");
						this.updateOnProcessingFileValue("OnProcessingUploadFile","isBackup","");
						this.updateOnProcessingFileValue("OnProcessingUploadFile","addTotal","");

						if(isBackup)
						{
							this.updateOnProcessingFileValue("OnProcessingBackupFile","FilePath","");
							this.updateOnProcessingFileValue("OnProcessingBackupFile","ProcessedSize","");
							this.updateOnProcessingFileValue("OnProcessingBackupFile","FileSize","");
						}
						else
						{
							this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile","Direction","");
							this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile","FilePath","");
							this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile","ProcessedSize","");
							this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile","FileSize","");
						}
					}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads LockedFile back. RegistryKey.GetValue returns null when the value does not exist,
		/// so callers can get null as well as "".
		/// </summary>
		private string getLockedFile()
		{
			string filepath = "";
			try
			{
					RegistryKey regKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath+Path.DirectorySeparatorChar+userID+Path.DirectorySeparatorChar+"File"+Path.DirectorySeparatorChar+"OnProcessingUploadFile");
					filepath = (string)regKey.GetValue("LockedFile");
					regKey.Close();
					regKey = null;
			}
			catch
			{
			}
			return filepath;
		}

		/// <summary>
		/// Reports whether path equals one of the value names under the user's BackupRule key,
		/// using case-sensitive string equality. The key is created if missing, and any error
		/// yields false.
		/// </summary>
		private bool IsRoot(string path)
		{
			bool found	= false;
			try
			{
					RegistryKey regKey = Registry.CurrentUser.CreateSubKey(lorravelKeyPath+Path.DirectorySeparatorChar+userID+Path.DirectorySeparatorChar+"BackupRule");
					foreach(string s in regKey.GetValueNames())
					{
						if(s == path)
						{
							found	= true;
							break;
						}
					}
					regKey.Close();
					regKey = null;
			}
			catch
			{
			}
			return found;
		}
	}
}
