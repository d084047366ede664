/*
 * Runs the Updater and its Progress window against a local update site: each test builds a
 * temporary install folder and a site folder, starts the site process serving it, and then checks
 * the details list, the failed flag and the files left in the install and download folders. Direct
 * tests create the window and updater with NewUpdater and call ScanAssemblies, DownloadFiles and
 * ExtractFiles in that order on the test thread. Window tests use NewWindow and pump the window
 * with Run, whose steps wait until the button reads Update. Downloads is shared by every test, and
 * NewSite empties it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Minotor.selneRio.Tools;
using Xunit;

public class UpdaterTests
{
	/// <summary>
	/// The test run's output folder; Stubs.dll, update_site.py, UpdateManager.exe and the zip
	/// library are copied from here.
	/// </summary>
	static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// The folder the tests expect downloads in; the File.Exists checks rely on NewSite emptying it
	/// first.
	/// </summary>
	static readonly string Downloads = Path.Combine(Path.GetTempPath(), "selneRio Updates");

	// The update site stand-in (stubs/update_site.py) serving a folder, until disposed.
	class UpdateSite : IDisposable
	{
		readonly Process process;

		public UpdateSite(string folder)
		{
			// The served folder is passed as the script's argument; both paths are quoted so that
			// a temp path with spaces stays one argument.
			process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Built, "update_site.py") + "\" \"" + folder + "\"") { UseShellExecute = false });
			// Polls until both the HTTP port 80 and the FTP port 21 accept a connection; after 100
			// failed tries (about 10 s at 100 ms each) the filter no longer matches and the
			// SocketException escapes the constructor.
			for (int tries = 0; ; tries++)
			{
				try
				{
					new TcpClient("127.0.0.1", 80).Close();
					new TcpClient("127.0.0.1", 21).Close();
					return;
				}
				catch (SocketException) when (tries < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			process.Kill();
			// Waits for the exit so that the next test's site does not start while this one still
			// runs.
			process.WaitForExit();
		}
	}

	static string NewFolder()
	{
		// The random name gives each call a fresh, empty folder.
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	}

	// An install folder holding a copy of Stubs.dll (file version 1.0.0.0) and a PlugIns.cfg.
	static string NewInstall(string plugIns)
	{
		string folder = NewFolder();
		File.Copy(Path.Combine(Built, "Stubs.dll"), Path.Combine(folder, "Stubs.dll"));
		File.WriteAllText(Path.Combine(folder, "PlugIns.cfg"), "<PlugIns>" + plugIns + "</PlugIns>");
		return folder;
	}

	// An update site folder with the update list made of the given entries; earlier downloads are cleared.
	static string NewSite(params string[] updates)
	{
		string folder = NewFolder();
		Directory.CreateDirectory(Path.Combine(folder, "eg2_cfg"));
		File.WriteAllText(Path.Combine(folder, "eg2_cfg", "egn2_3_updates.xml"), "<updates>" + string.Concat(updates) + "</updates>");
		// Clearing the folder here stops zips from earlier tests from passing this test's download
		// checks.
		if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
		return folder;
	}

	static string Update(string name, string version, string description, string download, string add = null)
	{
		string[] parts = version.Split('.');
		return "<update><name>" + name + "</name><version><major>" + parts[0] + "</major><minor>" + parts[1] +
			"</minor><build>" + parts[2] + "</build><revision>" + parts[3] + "</revision></version><description>" +
			description + "</description><download>" + download + "</download>" + (add == null ? "" : "<add>" + add + "</add>") + "</update>";
	}

	static void Zip(string path, string entry, string content)
	{
		byte[] data = Encoding.UTF8.GetBytes(content);
		// Disposing the stream finishes the archive and closes the file, so the zip is complete
		// once this returns.
		using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
		{
			zip.PutNextEntry(new ZipEntry(entry));
			zip.Write(data, 0, data.Length);
		}
	}

	// The window and updater as Progress joins them, on this thread; the updater's Invoke needs the window's handle.
	static Updater NewUpdater(Progress form, string installFolder)
	{
		_ = form.Handle;
		// Both events start unsignalled.
		return new Updater(new ManualResetEvent(false), new ManualResetEvent(false), form, installFolder);
	}

	// The window as Main starts it with no argument, for the given install folder.
	static Progress NewWindow(string installFolder, out Button button)
	{
		Progress form = new Progress();
		// Sets the private field that Main would otherwise set, so the window works on the test's
		// install folder.
		typeof(Progress).GetField("selneRioPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, installFolder);
		// Find also searches nested controls; indexing [0] throws if no btnOk exists.
		button = (Button)form.Controls.Find("btnOk", true)[0];
		return form;
	}

	// Runs the window on this thread until it closes, answering each message box with its first
	// button (OK or Yes) and taking each step once it returns true; false if still open after 30 s.
	static bool Run(Progress form, params Func<bool>[] steps)
	{
		int next = 0;
		// closed stays true unless a failed step or the deadline closes the window.
		bool stepping = false, closed = true;
		Exception error = null;
		DateTime end = DateTime.Now.AddSeconds(30);
		using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
		{
			timer.Tick += delegate
			{
				// Walks backwards because a click can close a box and shrink OpenForms during the
				// loop.
				for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
				{
					Form box = Application.OpenForms[i];
					// A message box is recognised as a form whose type is nested in MessageBox;
					// its first control is clicked through Invoke on the box's own thread.
					if (box.GetType().DeclaringType == typeof(MessageBox) && box.Visible) box.Invoke(new MethodInvoker(((Button)box.Controls[0]).PerformClick));
				}
				// a step runs outside the tick, so that the boxes it opens are answered
				if (!stepping && next < steps.Length && form.IsHandleCreated)
				{
					stepping = true;
					form.BeginInvoke(new MethodInvoker(delegate
					{
						try
						{
							// A step that returns false is tried again on a later tick, so a step
							// can wait for a state such as the button reading Update.
							if (steps[next]()) next++;
						}
						catch (Exception e)
						{
							error = e;
						}
						// Cleared only after the step returns, so no two steps ever overlap.
						stepping = false;
					}));
				}
				// Closing the form ends Application.Run below, so a hung window cannot block the
				// test past the deadline.
				if (error != null || DateTime.Now > end)
				{
					closed = false;
					timer.Stop();
					form.Close();
				}
			};
			timer.Start();
			// Blocks this thread, pumping messages, until the form closes through a step, the
			// window itself or the deadline.
			Application.Run(form);
		}
		// The step's exception is thrown only after the message loop has ended, so the test fails
		// with it as the inner exception.
		if (error != null) throw new Exception("A step failed", error);
		return closed;
	}

	static string[] Lines(Progress form)
	{
		ListBox list = (ListBox)form.Controls.Find("lstDetails", true)[0];
		return list.Items.Cast<object>().Select(item => item.ToString()).ToArray();
	}

	static string LineAfter(Progress form, string line)
	{
		string[] lines = Lines(form);
		// If the line is absent, IndexOf gives -1 and the first line is returned.
		return lines[Array.IndexOf(lines, line) + 1];
	}

	[Fact]
	public void Scan_without_an_update_site_fails_with_error_lines()
	{
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, NewInstall(""));
			// No site is running, so the scan cannot connect; the details begin with the error
			// line and end with the retry prompt.
			updater.ScanAssemblies();

			Assert.True(updater.failed);
			string[] lines = Lines(form);
			Assert.Equal("The Updater could not complete the operation because an error occurred: -", lines[0]);
			Assert.Equal("Please try again later.", lines.Last());
		}
	}

	[Fact]
	public void Scan_offers_newer_builds_and_revisions_and_missing_new_files()
	{
		// The plug-in is listed in PlugIns.cfg by absolute path, so the scan checks it in the
		// build folder.
		string install = NewInstall("<PlugIn dll=\"" + Path.Combine(Built, "UpdateManager.exe") + "\" />");
		Directory.CreateDirectory(Path.Combine(install, "lib"));
		File.Copy(Path.Combine(Built, "ICSharpCode.SharpZipLib.dll"), Path.Combine(install, "lib", "ICSharpCode.SharpZipLib.dll"));
		File.WriteAllText(Path.Combine(install, "lib", "Installed.dll"), "");
		string site = NewSite(
			Update("Stubs.dll", "1.0.1.0", "Stubs build", "a.zip"),
			Update("Stubs.dll", "1.0.0.1", "Stubs revision", "a.zip"),
			Update("Stubs.dll", "2.0.0.0", "Stubs major", "a.zip"),
			Update("Stubs.dll", "1.1.0.0", "Stubs minor", "a.zip"),
			Update("Stubs.dll", "1.0.0.0", "Stubs same", "a.zip"),
			Update("ICSharpCode.SharpZipLib.dll", "1.4.3.0", "Zip library", "a.zip"),
			Update("UpdateManager.exe", "1.0.1.0", "Plug-in", "a.zip"),
			Update("Missing.dll", "1.0.0.0", "Missing add", "a.zip", "lib/Missing.dll"),
			Update("Installed.dll", "1.0.0.0", "Installed add", "a.zip", "lib/Installed.dll"));
		using (new UpdateSite(site))
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, install);
			updater.ScanAssemblies();

			Assert.False(updater.failed);
			// Sorting makes the check independent of the order in which the scan writes its lines.
			Assert.Equal(new[] {
				"New update for Missing add",
				"Update found for Plug-in",
				"Update found for Stubs build",
				"Update found for Stubs revision",
				"Update found for Zip library" }, Lines(form).OrderBy(line => line));
		}
	}

	[Fact]
	public void Download_fetches_to_the_temp_folder_and_install_unzips_over_the_files()
	{
		string install = NewInstall("");
		string site = NewSite(
			Update("Stubs.dll", "1.0.1.0", "Stubs", "stubs.zip"),
			Update("New.dll", "1.0.0.0", "New plug-in", "new.zip", "New.dll"));
		// The entries hold plain text so that the installed files can be read back and compared.
		Zip(Path.Combine(site, "stubs.zip"), "Stubs.dll", "new stubs");
		Zip(Path.Combine(site, "new.zip"), "New.dll", "new plug-in");
		using (new UpdateSite(site))
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, install);
			updater.ScanAssemblies();
			updater.DownloadFiles();

			Assert.True(File.Exists(Path.Combine(Downloads, "stubs.zip")));
			Assert.True(File.Exists(Path.Combine(Downloads, "new.zip")));

			updater.ExtractFiles();

			Assert.False(updater.failed);
			Assert.Equal("new stubs", File.ReadAllText(Path.Combine(install, "Stubs.dll")));
			Assert.Equal("new plug-in", File.ReadAllText(Path.Combine(install, "New.dll")));
			// After extracting, the downloaded zip is removed.
			Assert.False(File.Exists(Path.Combine(Downloads, "stubs.zip")));
		}
	}

	[Fact]
	public void Download_of_a_file_the_site_lacks_fails()
	{
		string site = NewSite(Update("Stubs.dll", "1.0.1.0", "Stubs", "absent.zip"));
		using (new UpdateSite(site))
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, NewInstall(""));
			updater.ScanAssemblies();
			updater.DownloadFiles();

			Assert.True(updater.failed);
			// The description "Stubs" names the download line, and "Failed." must follow it
			// directly.
			Assert.Equal("Failed.", LineAfter(form, "Downloading Stubs..."));
		}
	}

	[Fact]
	public void Install_of_a_damaged_zip_fails_and_keeps_the_old_file()
	{
		string site = NewSite(
			Update("Stubs.dll", "1.0.1.0", "Stubs", "cut.zip"),
			Update("New.dll", "1.0.0.0", "New plug-in", "damaged.zip", "New.dll"));
		Random random = new Random(1);
		// The seeded Random gives the same content on each run; 20000 random letters from a to y
		// barely compress, so cutting the zip in half leaves the entry's data incomplete.
		Zip(Path.Combine(site, "cut.zip"), "Stubs.dll", new string(Enumerable.Range(0, 20000).Select(i => (char)random.Next('a', 'z')).ToArray()));
		using (FileStream zip = File.OpenWrite(Path.Combine(site, "cut.zip"))) zip.SetLength(zip.Length / 2);
		File.WriteAllText(Path.Combine(site, "damaged.zip"), "not a zip");
		string install = NewInstall("");
		byte[] old = File.ReadAllBytes(Path.Combine(install, "Stubs.dll"));
		using (new UpdateSite(site))
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, install);
			updater.ScanAssemblies();
			updater.DownloadFiles();
			// The download does not check the zips; the damage only shows when they are extracted.
			Assert.False(updater.failed);
			updater.ExtractFiles();

			Assert.True(updater.failed);
			Assert.Equal("Failed.", LineAfter(form, "Updating Stubs..."));
			Assert.Equal("Failed.", LineAfter(form, "Updating New plug-in..."));
			Assert.Equal(old, File.ReadAllBytes(Path.Combine(install, "Stubs.dll")));
			Assert.False(File.Exists(Path.Combine(install, "New.dll")));
		}
	}

	[Fact]
	public void Background_run_downloads_and_offers_the_updates()
	{
		string site = NewSite(Update("New.dll", "1.0.0.0", "New plug-in", "new.zip", "New.dll"));
		Zip(Path.Combine(site, "new.zip"), "New.dll", "new plug-in");
		// a change of the window from the worker thread throws there, and Update is never offered
		Control.CheckForIllegalCrossThreadCalls = true;
		try
		{
			using (new UpdateSite(site))
			using (Progress form = NewWindow(NewInstall(""), out Button button))
			{
				// A true result means the step's Close ended the run within 30 s; false would mean
				// the button never read Update.
				Assert.True(Run(form, () =>
				{
					if (button.Text != "Update") return false;
					form.Close();
					return true;
				}));
			}
		}
		finally
		{
			// Restores the default so that later tests on this thread are not checked.
			Control.CheckForIllegalCrossThreadCalls = false;
		}
		// The zip was fetched while the window waited, before any click.
		Assert.True(File.Exists(Path.Combine(Downloads, "new.zip")));
	}

	[Fact]
	public void Update_installs_on_a_worker_thread_and_a_retry_fetches_the_update_again()
	{
		string install = NewInstall("");
		string site = NewSite(Update("New.dll", "1.0.0.0", "New plug-in", "new.zip", "New.dll"));
		// the first install fails; the site then holds a good zip, and the prompt's Yes retries
		File.WriteAllText(Path.Combine(site, "new.zip"), "not a zip");
		string afterClick = null;
		using (new UpdateSite(site))
		using (Progress form = NewWindow(install, out Button button))
		{
			Assert.True(Run(form,
				() =>
				{
					if (button.Text != "Update") return false;
					// The good zip replaces the bad one only after the background download, so the
					// first click installs the bad zip and only a fresh download can fetch this
					// one.
					Zip(Path.Combine(site, "new.zip"), "New.dll", "new plug-in");
					// The click is made on a shown, restored window.
					form.Show();
					form.WindowState = FormWindowState.Normal;
					button.PerformClick();
					return true;
				},
				() =>
				{
					if (button.Text != "Update") return false;
					button.PerformClick();
					// The text is read as soon as PerformClick returns.
					afterClick = button.Text;
					return true;
				}));
		}
		// the click returns while the install runs, with Cancel offered
		Assert.Equal("Cancel", afterClick);
		Assert.Equal("new plug-in", File.ReadAllText(Path.Combine(install, "New.dll")));
	}

	[Fact]
	public void Restart_after_the_updates_are_withdrawn_closes()
	{
		string site = NewSite(Update("New.dll", "1.0.0.0", "New plug-in", "new.zip", "New.dll"));
		using (new UpdateSite(site))
		using (Progress form = NewWindow(NewInstall(""), out Button button))
		{
			Assert.True(Run(form, () =>
			{
				if (button.Text != "Update") return false;
				// The site then lists no updates, so the restart through the second tray menu item
				// finds none, and the window must close on its own within 30 s.
				File.WriteAllText(Path.Combine(site, "eg2_cfg", "egn2_3_updates.xml"), "<updates></updates>");
				form.ContextMenu.MenuItems[1].PerformClick();
				return true;
			}));
		}
	}

	[Fact]
	public void Tray_exit_closes_the_window_during_and_after_a_run()
	{
		string install = NewInstall("");
		FieldInfo exit = typeof(Progress).GetField("mnuExit", BindingFlags.NonPublic | BindingFlags.Instance);
		// during: the update site takes the connection and never answers
		TcpListener silent = new TcpListener(IPAddress.Loopback, 80);
		silent.Start();
		try
		{
			using (Progress form = NewWindow(install, out _))
			{
				// The first step clicks Exit while the worker still waits on the silent listener.
				Assert.True(Run(form, () => { ((MenuItem)exit.GetValue(form)).PerformClick(); return true; }));
			}
		}
		finally
		{
			// Frees port 80 for the update site used in the second half.
			silent.Stop();
		}
		// after: updates are offered and the worker has finished
		using (new UpdateSite(NewSite(Update("New.dll", "1.0.0.0", "New plug-in", "new.zip", "New.dll"))))
		using (Progress form = NewWindow(install, out Button button))
		{
			Assert.True(Run(form, () =>
			{
				// Exit is clicked only once the button reads Update.
				if (button.Text != "Update") return false;
				((MenuItem)exit.GetValue(form)).PerformClick();
				return true;
			}));
		}
	}
}
