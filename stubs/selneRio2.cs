// Stand-in for selneRio2.exe, the main program that the Update Manager updates: a plain window
// titled selneRio, so that the updater can find it running, close it and start it again.
using System.Windows.Forms;

class selneRio2
{
	static void Main()
	{
		Form form = new Form();
		form.Text = "selneRio";
		Application.Run(form);
	}
}
