using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Minotor.selneRio.Tools;
using Xunit;

public class UpdaterTests
{
	// The window and updater as Progress joins them, on this thread.
	static Updater NewUpdater(Progress form, string installFolder)
	{
		System.IntPtr handle = form.Handle;
		return new Updater(new ManualResetEvent(false), new ManualResetEvent(false), form, installFolder);
	}

	static string[] Lines(Progress form)
	{
		ListBox list = (ListBox)form.Controls.Find("lstDetails", true)[0];
		return list.Items.Cast<object>().Select(item => item.ToString()).ToArray();
	}

	[Fact]
	public void Scan_without_an_update_site_fails_with_error_lines()
	{
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		File.WriteAllText(Path.Combine(folder, "PlugIns.cfg"), "<PlugIns />");
		using (Progress form = new Progress())
		{
			Updater updater = NewUpdater(form, folder);
			updater.ScanAssemblies();

			Assert.True(updater.failed);
			string[] lines = Lines(form);
			Assert.Equal("The Updater could not complete the operation because an error occurred: -", lines[0]);
			Assert.Equal("Please try again later.", lines.Last());
		}
	}
}
