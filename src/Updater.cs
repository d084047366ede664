/*
 * Compares installed assemblies against a remote XML list of updates, downloads zipped
 * replacements and unpacks them over the installed files, reporting every step to a Progress form.
 * The public methods are meant to run in order on a worker thread. ScanAssemblies fills updates
 * (description to download name) and keyFiles (description to target path). DownloadFiles reads
 * updates and fills tmps (description to local zip path). ExtractFiles then walks tmps and calls
 * ExtractFile, which joins tmps and keyFiles by the same description key. All form changes go
 * through m_form.Invoke so the form's delegates run on its own thread.
 */
using System;

using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Drawing;

using System.Collections;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;



namespace Minotor.selneRio.Tools
{
	// Delegates...
	public delegate void DelegateThreadFinished();
	/// <summary>
	/// Signatures of the form callbacks; the object arrays passed to m_form.Invoke must match these
	/// parameter lists.
	/// </summary>
	public delegate void DelegateProgressMaximum(int v);
	public delegate void DelegateAddString(string s, Brush b);
	public delegate void DelegateCaption(string s, Color c);
	public delegate void DelegateProgressIncrease();


	/// <summary>
	/// Holds the state shared by the three steps, so one instance must carry a run from scan to
	/// extract.
	/// </summary>
	public class Updater 
	{

		#region Private Members

		/// <summary>
		/// Install root: scanned for assemblies and used as the base for the target paths of new
		/// files.
		/// </summary>
		private string m_path;
		/// <summary>
		/// The three tables share the update description as key, so one description identifies one
		/// update across all steps.
		/// </summary>
		private Hashtable updates = new Hashtable();
		private Hashtable tmps = new Hashtable();
		private Hashtable keyFiles = new Hashtable();

		private ManualResetEvent m_EventStop;
		private ManualResetEvent m_EventStopped;

		private Progress m_form;

		#endregion Private Members

		#region Public Members

        /// <summary>
        /// Set by any step that reports a failure to the user and never reset here, so callers read
        /// it after the last step.
        /// </summary>
        public bool failed = false;

		#endregion Public Members

		#region Constructor

		public Updater(ManualResetEvent eventStop, ManualResetEvent eventStopped, Progress form, string path)
		{
			m_EventStop = eventStop;
			m_EventStopped = eventStopped;

			m_form = form;
			m_path = path;
		}

		#endregion Constructor


		#region Public Methods
		#region Thread Methods

		/// <summary>
		/// Builds the list of local assemblies, matches them against the remote list by internal
		/// name and version, then queues entries for files not installed yet.
		/// </summary>
		public void ScanAssemblies()
		{
			try
			{
				// start the progress bar...
                string caption = "Scanning selneRio assemblies...";
                this.m_form.Invoke(this.m_form.m_DelegateCaption, new object[] { caption, Color.Black });
				
				try
				{
					// get all the assemblies in the selneRio directory...
					ArrayList files = new ArrayList();
					// Only the root and its direct subdirectories are scanned, not deeper levels.
					files.AddRange(Directory.GetFiles(m_path));
					foreach (string subPath in Directory.GetDirectories(m_path))
					{
						files.AddRange(Directory.GetFiles(subPath));
					}
					// Sorting puts equal paths next to each other so a duplicate can be found by
					// comparing with the previous entry.
					files.Sort();
					string lastFile = "";
					foreach (string file in files)
					{
						if (file == lastFile)
						{
							files.Remove(file);
						}
						lastFile = file;
					}
					
					// get any assemblies in PlugIns.cfg as well...
					XmlTextReader reader = new XmlTextReader(m_path + @"\PlugIns.cfg");
					while (reader.Read())
					{
						try
						{
							string tmpFile = reader.GetAttribute("dll");
							if (!files.Contains(tmpFile)) files.Add(tmpFile);
						}
						catch {}
					}
					reader.Close();
					// log onto the net and check for updates...
					caption = "Checking for available updates...";
					this.m_form.Invoke(this.m_form.m_DelegateCaption, new object[] { caption, Color.Black });
					// One progress step per candidate file; the increment below runs even when a
					// file's check throws.
					this.m_form.Invoke(this.m_form.m_DelegateProgressMaximum, new object[] { files.Count });
					XmlDocument updatesFile = new XmlDocument();
					XmlNodeList nodes;
					// A load failure here skips all matching and is reported by the outer catch.
					updatesFile.Load("http://updates.example/eg2_cfg/egn2_3_updates.xml");
					foreach (string file in files)
					{
						try
						{
							FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
							nodes = updatesFile.SelectNodes("/updates/update[name = '"+info.InternalName+"']");
							foreach (XmlNode node in nodes)
							{
								bool update = false;
								if ( int.Parse(node.SelectSingleNode("version/major").InnerText) == info.FileMajorPart &&
									int.Parse(node.SelectSingleNode("version/minor").InnerText) == info.FileMinorPart &&
									int.Parse(node.SelectSingleNode("version/build").InnerText) > info.FileBuildPart)
								{
									update = true;
								}
								else if ( int.Parse(node.SelectSingleNode("version/major").InnerText) == info.FileMajorPart &&
									int.Parse(node.SelectSingleNode("version/minor").InnerText) == info.FileMinorPart &&
									int.Parse(node.SelectSingleNode("version/build").InnerText) == info.FileBuildPart &&
									int.Parse(node.SelectSingleNode("version/revision").InnerText) > info.FilePrivatePart)
								{
									update = true;
								}
								if (update)
								{
									caption = "Update found for " + node.SelectSingleNode("description").InnerText;
									this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Black });
									// Hashtable.Add throws on a repeated description; the per-file
									// catch then skips it before keyFiles is touched, so the two
									// tables stay paired.
									updates.Add(node.SelectSingleNode("description").InnerText, node.SelectSingleNode("download").InnerText);
                                    keyFiles.Add(node.SelectSingleNode("description").InnerText, file);
								}
							}
						}
						catch  {}
						this.m_form.Invoke(this.m_form.m_DelegateProgressIncrease, new object[] {});
					}
					
					// now check for new files that were not available when client was first installed...
					nodes = updatesFile.SelectNodes("/updates/update/add/..");
					foreach (XmlNode node in nodes)
					{
						// Queued only if not already queued as an update and the target path is
						// not among the scanned files.
						if (!updates.ContainsKey(node.SelectSingleNode("description").InnerText) &&
							!files.Contains(m_path + Path.DirectorySeparatorChar + node.SelectSingleNode("add").InnerText.Replace('/', Path.DirectorySeparatorChar)))
						{
							caption = "New update for " + node.SelectSingleNode("description").InnerText;
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Black });
							updates.Add(node.SelectSingleNode("description").InnerText, node.SelectSingleNode("download").InnerText);
                            keyFiles.Add(node.SelectSingleNode("description").InnerText, m_path + @"\" + node.SelectSingleNode("add").InnerText);
						}
					}
				}
				catch (ThreadAbortException) {}
				catch (Exception ex)
				{
                    failed = true;
					caption = "The Updater could not complete the operation because an error occurred: -";
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					caption = ex.Message;
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					caption = "Please try again later.";
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					// The finished callback is raised here only on error; on success the caller
					// moves to the next step.
					this.m_form.Invoke(this.m_form.m_DelegateThreadFinished, null);
				}
			}
			catch {}
		}

		/// <summary>
		/// Fetches each queued update into a temp folder and records the local zip path in tmps for
		/// ExtractFiles.
		/// </summary>
		public void DownloadFiles()
		{
			try
			{
				// create the download directory....
				string updatePath;
				// All zips go to a fixed subfolder of the user's temp path, so they survive
				// between runs.
				updatePath = Path.GetTempPath();
				Directory.CreateDirectory(updatePath + @"\selneRio Updates");
				updatePath = updatePath + @"\selneRio Updates";
				string caption;

				// The number of files to download
				this.m_form.Invoke(this.m_form.m_DelegateProgressMaximum, new object[] { updates.Count });

				// Let the users know that we're marching forward...
				caption = "Connecting to updates site...";
                this.m_form.Invoke(this.m_form.m_DelegateCaption, new object[] { caption, Color.Black });

				DevPower.Net.Ftp ftp = new DevPower.Net.Ftp();
				try
				{

					// log on to FTP site and download the files...
					ftp.Connect( "updates.example", "updater@updates.example", "<ftp-password>");
					ftp.List();
					caption = "Downloading files...";
					this.m_form.Invoke(this.m_form.m_DelegateCaption, new object[] { caption, Color.Black });
					// Each file is tried on its own; one failure marks failed but the loop goes
					// on.
					foreach (string file in updates.Keys)
					{
						try
						{
							caption = "Downloading " + file + "...";
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.DarkBlue });
							
							// create the file in the temp directory...
							if (!File.Exists(updatePath + @"\" + updates[file].ToString()))
							{
								ftp.GetFile(updates[file].ToString(), updatePath);
							}

							// add tmp file to the files to update...
							tmps.Add(file, updatePath + @"\" + updates[file].ToString());
							
							// go to next file...
							caption = "Success!";
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Gray });
							this.m_form.Invoke(this.m_form.m_DelegateProgressIncrease, new object[] {});
						}
						catch (ThreadAbortException) {}
						catch
						{
							failed = true;
							caption = "Failed.";
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
							try
							{ 
								// The partial or bad zip is removed so the next run downloads it
								// afresh.
								if (File.Exists(updatePath + @"\" + updates[file].ToString())) File.Delete(updatePath + @"\" + updates[file].ToString()); 
							} catch {}

						}
					}

				}
				catch (ThreadAbortException) {}
				catch (Exception ex)
				{
					failed = true;
					caption = "The Updater could not complete the operation because an error occurred: -";
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					caption = ex.Message;
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					caption = "Please try again later.";
					this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
					this.m_form.Invoke(this.m_form.m_DelegateThreadFinished, null);

				}
				finally
				{
					// Runs on success, error and abort alike, so the connection is always closed.
					ftp.Disconnect();
					ftp = null;
				}
			}
			catch {}
		}

		/// <summary>
		/// Installs each downloaded zip; entries whose temp file has gone are skipped but still
		/// advance the progress bar.
		/// </summary>
		public void ExtractFiles()
		{
			try
			{
				// okay now upadate those nasty little buggers...
				this.m_form.Invoke(this.m_form.m_DelegateProgressMaximum, new object[] { tmps.Count });
				string caption;
				caption = "Updating files...";
				this.m_form.Invoke(this.m_form.m_DelegateCaption, new object[] { caption, Color.Black });
				foreach (string file in tmps.Keys)
				{
					if (File.Exists(tmps[file].ToString()))
					{
						caption = "Updating " + file + "...";
						this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Blue });
						if (ExtractFile(file))
						{
							caption = "Success!";
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Gray });
						}
						else
						{
							failed = true;
							caption = "Failed.";
							this.m_form.Invoke(this.m_form.m_DelegateAddString, new object[] { caption, Brushes.Red });
						}
					}
					this.m_form.Invoke(this.m_form.m_DelegateProgressIncrease, new object[] {});
				}
			}
			catch {}
		}

		/// <summary>
		/// Returns true when every file entry was written and the zip deleted. Every non-directory
		/// entry is written to the same target path keyFiles[file]. An existing target is first
		/// copied to a .bak beside it; for example, Foo.dll becomes Foo.bak.
		/// </summary>
		public bool ExtractFile(string file)
		{
			FileStream streamWriter = null;
			ZipInputStream s = null;
			string bak = null;
			try
			{
				// unzip the temp file and copy it to the old file...
				s = new ZipInputStream(File.Open(tmps[file].ToString(), FileMode.Open));
				ZipEntry theEntry;
				while ((theEntry = s.GetNextEntry()) != null) 
				{  
					// Directory entries end in a separator and have an empty file name, so they
					// are skipped.
					if (Path.GetFileName(theEntry.Name) != String.Empty)
					{
						// Create the file
						try
						{
							if (File.Exists(keyFiles[file].ToString()))
							{
								// The overwrite flag lets a .bak left by an earlier run be
								// replaced.
								bak = Path.ChangeExtension(keyFiles[file].ToString(), "bak");
								File.Copy(keyFiles[file].ToString(), bak, true);
								File.Delete(keyFiles[file].ToString());
								streamWriter = File.Create(keyFiles[file].ToString());
							}
							else
							{
								streamWriter = File.Create(keyFiles[file].ToString());
							}
						}
						catch 
						{
							return false;
						}
					
						int size = 2048;
						byte[] data = new byte[size];
						while (true) 
						{
							// Copies in 2048-byte chunks until Read returns 0 at the end of the
							// entry.
							size = s.Read(data, 0, data.Length);
							if (size > 0) 
							{
								streamWriter.Write(data, 0, size);
							} 
							else 
							{
								break;
							}
						}
						streamWriter.Close();
						// The backup is dropped only after the new file was fully written and
						// closed.
						if (bak != null) File.Delete(bak);
					}
				}
				s.Close();
				// delete the temp file...
				File.Delete(tmps[file].ToString());
				return true;
			}
			catch
			{
				// a file still open was not all written: remove it and put the old one back...
				if (streamWriter != null && streamWriter.CanWrite)
				{
					streamWriter.Close();
					File.Delete(keyFiles[file].ToString());
					if (bak != null && File.Exists(bak)) File.Move(bak, keyFiles[file].ToString());
				}
				return false;
			}
			finally
			{
				// Also runs after the early return when the target cannot be created, so the zip
				// is never left open.
				if (s != null) s.Close();
			}
		}

		#endregion Thread Methods
		#endregion Public Methods

	}
}
