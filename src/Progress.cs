/*
 * Runs a selneRio update window that drives an Updater object on a worker thread through scanning,
 * downloading and extracting, with status lines and progress posted back to the form. Started with
 * no arguments, it works hidden in the tray: it retries on a two-minute timer until a connection
 * check succeeds, downloads any updates, then waits for the user to press Update. Started with any
 * argument, it works in the open and installs in one pass after a single prompt. Worker threads
 * reach the controls through Invoke. The text of the single button is the state that decides what
 * a click does.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace Minotor.selneRio.Tools
{
	/// <summary>
	/// Summary description for Progress.
	/// </summary>
	public class Progress : Form
	{
		/// <summary>
		/// Folder the updater runs from; passed to each Updater and used to relaunch selneRio2.exe
		/// after an install.
		/// </summary>
		private string selneRioPath=Application.StartupPath;
		
		/// <summary>
		/// Only one worker runs at a time; Progress_Load, the Update button and the timer replace
		/// it, and cancel, restart and closing check IsAlive first.
		/// </summary>
		private Thread				m_WorkerThread = null;
		/// <summary>
		/// Created by each scan thread and kept, so BackgroundThreadUpdate can extract what
		/// BackgroundThread downloaded; its failed flag picks the final messages and overrides
		/// autoClose.
		/// </summary>
		private Updater				updateProcess = null;

  		/// <summary>
  		/// Both events start unsignalled, are reset by every Progress_Load and are handed to each
  		/// new Updater.
  		/// </summary>
  		ManualResetEvent			m_EventStopThread = null;
		ManualResetEvent			m_EventThreadStopped= null;

		/// <summary>
		/// Public so that code holding this form can pass them to Invoke and run them on the UI
		/// thread, as ForegroundThread does with the add-string and caption ones.
		/// </summary>
		public DelegateAddString		m_DelegateAddString;
		public DelegateProgressIncrease	m_DelegateProgressIncrease;
		public DelegateProgressMaximum	m_DelegateProgressMaximum;
		public DelegateCaption			m_DelegateCaption;
		public DelegateThreadFinished	m_DelegateThreadFinished=null;
		private System.Windows.Forms.Label lblUpd;
		private System.Windows.Forms.HelpProvider helpProvider1;
		private System.Windows.Forms.ProgressBar progBar;
		private System.Windows.Forms.ListBox lstDetails;
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.Button btnOk;
		private HansBlomme.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ContextMenu mnuTray;
		private System.Windows.Forms.MenuItem mnuOpen;
		private System.Windows.Forms.MenuItem mnuExit;
		private System.Windows.Forms.ContextMenu mnuOptions;
		private System.Windows.Forms.MenuItem mnuClear;
		private System.Windows.Forms.MenuItem mnuRestart;
		private System.Windows.Forms.Label lblOptions;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Set by the worker before it invokes ThreadFinished; true makes the window close itself,
		/// false leaves it open with a Close button.
		/// </summary>
		private bool autoClose=false;
		/// <summary>
		/// Holds one Brush per line of lstDetails at the same index, so lines and brushes must
		/// always be added and cleared together.
		/// </summary>
		private ArrayList brushColours = new ArrayList();

		public Progress()
		{
			InitializeComponent();
			// Main sets the static flag before the form is built, so a background start begins
			// minimised and off the taskbar.
			if (background==true)
			{
				this.WindowState=FormWindowState.Minimized;
				this.ShowInTaskbar = false;
				this.Hide();
			}
			// Assigned after InitializeComponent so it replaces the designer's help path with one
			// beside the executable.
			helpProvider1.HelpNamespace = Application.StartupPath + "\\Help Files\\" + "selneRio2Help.chm";
			m_DelegateAddString     = new DelegateAddString(AddString);
            m_DelegateProgressIncrease = new DelegateProgressIncrease(ProgressIncrease);
			m_DelegateProgressMaximum  = new DelegateProgressMaximum(ProgressMaximum);
			m_DelegateCaption       = new DelegateCaption(SetCaption);
			m_DelegateThreadFinished= new DelegateThreadFinished(ThreadFinished);
			m_EventStopThread       = new ManualResetEvent(false);
			m_EventThreadStopped    = new ManualResetEvent(false);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Progress));
			this.lblMessage = new System.Windows.Forms.Label();
			this.progBar = new System.Windows.Forms.ProgressBar();
			this.lblUpd = new System.Windows.Forms.Label();
			this.lstDetails = new System.Windows.Forms.ListBox();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.btnOk = new System.Windows.Forms.Button();
			this.notifyIcon1 = new HansBlomme.Windows.Forms.NotifyIcon(this.components);
			this.mnuTray = new System.Windows.Forms.ContextMenu();
			this.mnuOpen = new System.Windows.Forms.MenuItem();
			this.mnuExit = new System.Windows.Forms.MenuItem();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.mnuOptions = new System.Windows.Forms.ContextMenu();
			this.mnuClear = new System.Windows.Forms.MenuItem();
			this.mnuRestart = new System.Windows.Forms.MenuItem();
			this.lblOptions = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(8, 8);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(328, 16);
			this.lblMessage.TabIndex = 0;
			this.lblMessage.Text = "Please wait...";
			// 
			// progBar
			// 
			this.progBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progBar.Location = new System.Drawing.Point(8, 24);
			this.progBar.Name = "progBar";
			this.progBar.Size = new System.Drawing.Size(328, 24);
			this.progBar.TabIndex = 1;
			// 
			// lblUpd
			// 
			this.lblUpd.Location = new System.Drawing.Point(8, 56);
			this.lblUpd.Name = "lblUpd";
			this.lblUpd.Size = new System.Drawing.Size(328, 16);
			this.lblUpd.TabIndex = 2;
			this.lblUpd.Text = "Details:";
			// 
			// lstDetails
			// 
			this.lstDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lstDetails.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.helpProvider1.SetHelpKeyword(this.lstDetails, "Updater");
			this.helpProvider1.SetHelpNavigator(this.lstDetails, System.Windows.Forms.HelpNavigator.KeywordIndex);
			this.helpProvider1.SetHelpString(this.lstDetails, "A list of all the available updates that can be applied to your copy of selneRio.  " +
				"It is strongly recommended that you download and update your system as soon as p" +
				"ossible");
			this.lstDetails.IntegralHeight = false;
			this.lstDetails.Location = new System.Drawing.Point(8, 72);
			this.lstDetails.Name = "lstDetails";
			this.helpProvider1.SetShowHelp(this.lstDetails, true);
			this.lstDetails.Size = new System.Drawing.Size(328, 134);
			this.lstDetails.TabIndex = 3;
			this.lstDetails.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lstDetails_DrawItem);
			// 
			// helpProvider1
			// 
			this.helpProvider1.HelpNamespace = "C:\\Program Files\\Microsoft Visual Studio .NET 2003\\Common7\\IDE\\Help Files\\easyG" +
				"en2Help.chm";
			// 
			// btnOk
			// 
			this.btnOk.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOk.Location = new System.Drawing.Point(248, 216);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 24);
			this.btnOk.TabIndex = 4;
			this.btnOk.Text = "Cancel";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.mnuTray;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "selneRio Updater";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.BalloonClick += new HansBlomme.Windows.Forms.NotifyIcon.BalloonClickEventHandler(this.notifyIcon1_BalloonClick);
			this.notifyIcon1.DoubleClick += new HansBlomme.Windows.Forms.NotifyIcon.DoubleClickEventHandler(this.notifyIcon1_DoubleClick);
			// 
			// mnuTray
			// 
			this.mnuTray.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.mnuOpen,
																						 this.mnuExit});
			// 
			// mnuOpen
			// 
			this.mnuOpen.Index = 0;
			this.mnuOpen.Text = "Open";
			this.mnuOpen.Click += new System.EventHandler(this.notifyIcon1_DoubleClick);
			// 
			// mnuExit
			// 
			this.mnuExit.Index = 1;
			this.mnuExit.Text = "Exit";
			this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 120000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// mnuOptions
			// 
			this.mnuOptions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.mnuClear,
																						 this.mnuRestart});
			// 
			// mnuClear
			// 
			this.mnuClear.Index = 0;
			this.mnuClear.Text = "Clear downloaded updates";
			this.mnuClear.Click += new System.EventHandler(this.mnuClear_Click);
			// 
			// mnuRestart
			// 
			this.mnuRestart.Index = 1;
			this.mnuRestart.Text = "Restart update process";
			this.mnuRestart.Click += new System.EventHandler(this.mnuRestart_Click);
			// 
			// lblOptions
			// 
			this.lblOptions.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblOptions.ForeColor = System.Drawing.Color.DimGray;
			this.lblOptions.Location = new System.Drawing.Point(8, 224);
			this.lblOptions.Name = "lblOptions";
			this.lblOptions.Size = new System.Drawing.Size(128, 16);
			this.lblOptions.TabIndex = 5;
			this.lblOptions.Text = "Right click for options...";
			// 
			// Progress
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(344, 248);
			this.ContextMenu = this.mnuOptions;
			this.Controls.Add(this.lblOptions);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.lstDetails);
			this.Controls.Add(this.lblUpd);
			this.Controls.Add(this.progBar);
			this.Controls.Add(this.lblMessage);
			this.helpProvider1.SetHelpKeyword(this, "Updater");
			this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.KeywordIndex);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimumSize = new System.Drawing.Size(352, 282);
			this.Name = "Progress";
			this.helpProvider1.SetShowHelp(this, true);
			this.Text = "Update Manager";
			this.Resize += new System.EventHandler(this.Progress_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Progress_Closing);
			this.Load += new System.EventHandler(this.Progress_Load);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main(string[] args) 
		{
			// Visual styles are enabled before any form is created.
			Application.EnableVisualStyles();
			Application.DoEvents();
			// Any argument at all switches to foreground mode; with none the static default keeps
			// background true.
			if (args.Length>0) background = false;
			
			Application.Run(new Progress());
		}

		/// <summary>
		/// Starts a run from a clean state: menu off, button back to Cancel, list and brushes
		/// cleared, events reset, then a new worker for the current mode. Restart and the retry
		/// after a partial update also come through here.
		/// </summary>
		private void Progress_Load(object sender, System.EventArgs e)
		{
			EnableMenu(false);
			btnOk.Text              = "Cancel"; 
			lstDetails.Items.Clear();
			brushColours.Clear();
			m_EventStopThread.Reset();
			m_EventThreadStopped.Reset();
			if (background==true)
			{
				m_WorkerThread  = new Thread( new ThreadStart( BackgroundThread ) );
			}
			else
			{
				m_WorkerThread  = new Thread( new ThreadStart( ForegroundThread ) );
			}
			m_WorkerThread.Name     = "selneRio Updater";
			m_WorkerThread.Start();
		}

		/// <summary>
		/// Returns true if any process named selneRio2 exists, even when close is set and it has
		/// just been closed. With close set, each instance is asked to close its main window and is
		/// waited on with no time limit. If the lookup throws, the user is asked to close selneRio
		/// by hand; Cancel calls Application.Exit, and either way false comes back, so callers go
		/// on as if it were not running and will not relaunch it.
		/// </summary>
		private bool selneRioProcess(bool close) 
		{
			try 
			{
				Process[] selneRioProcs = Process.GetProcessesByName("selneRio2");
				if (selneRioProcs.Length > 0) 
				{
					if (close) 
					{
						foreach (Process proc in selneRioProcs) 
						{
							proc.CloseMainWindow();
							proc.WaitForExit();
							proc.Close();
						}
					}
					return true;
				} 
				else 
				{
					return false;
				}
			} 
			catch 
			{
                DialogResult response = MessageBox.Show("The selneRio updater could not identify if selneRio was running or not, this could be the result of you using a non-administrational account or the required Process performace counters are dissabled on your system.  Please see Microsoft support documentation for details on enabling Process performance counters.\n\nTo continue with the update, please make sure selneRio is closed and click OK when ready to continue, failure to close selneRio will result in updates not being correctly installed!", "Could not detect if selneRio is running!", MessageBoxButtons.OKCancel ,MessageBoxIcon.Warning);
				if (response == DialogResult.Cancel) 
				{
					Application.Exit();
				}
				return false;
			}
		}
		/// <summary>
		/// A successful load of the remote update list counts as a working connection; the document
		/// itself is discarded. With XmlResolver null, no external resources are fetched during the
		/// load. On failure the waiting message shows and the two-minute timer starts, whose tick
		/// retries BackgroundThread.
		/// </summary>
		private bool CheckConnection()
		{
			try 
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.XmlResolver = null;
				doc.Load("http://www.updates.example/eg2_cfg/egn2_3_updates.xml");
				return true;
			} 

			catch 
			{
				// an aborted check may end after the window has gone...
				if (IsHandleCreated) this.Invoke(new MethodInvoker(delegate
				{
					lblMessage.Text="Waiting for an internet connection...";
					timer1.Start();
				}));
				return false;
			}
		}

		/// <summary>
		/// Without a connection it only re-enables the menu and leaves retrying to the timer.
		/// Otherwise it stops the timer, scans, and if lines appeared downloads them and leaves the
		/// button on Update, so installing waits for the user. An empty list means there is nothing
		/// to do, and ThreadFinished closes the form.
		/// </summary>
		private void BackgroundThread() 
		{
			if (! CheckConnection()) 
			{
				this.Invoke(new MethodInvoker(delegate { EnableMenu(true); }));
				return;
			}
			this.Invoke(new MethodInvoker(delegate
			{
				timer1.Stop();
				timer1.Enabled = false;

				EnableMenu(false);
			}));

			updateProcess = new Updater(m_EventStopThread, m_EventThreadStopped, this, selneRioPath);

			this.Invoke(new MethodInvoker(delegate { notifyIcon1.Text = "selneRio Updater [Scanning Assemblies]"; }));
			updateProcess.ScanAssemblies();
			// A non-empty details list after the scan is taken to mean updates were found.
			if (lstDetails.Items.Count > 0) 
			{
				this.Invoke(new MethodInvoker(delegate { notifyIcon1.Text  = "selneRio Updater [Downloading Updates]"; }));
				updateProcess.DownloadFiles();
				this.Invoke(new MethodInvoker(delegate
				{
					notifyIcon1.Text  = "selneRio Updater";
					if ( updateProcess.failed == false) notifyIcon1.ShowBalloon(HansBlomme.Windows.Forms.NotifyIcon.EBalloonIcon.Info,"Updates are available and ready to be installed!","selneRio",30);
					else notifyIcon1.ShowBalloon(HansBlomme.Windows.Forms.NotifyIcon.EBalloonIcon.Info,"Updates are available and ready to be installed, although one or more updates failed to download sucessfully!","selneRio",30);
					lblMessage.Text="Updates are available, click Update to install";
					EnableMenu(true);
					btnOk.Text = "Update";
				}));
			}
			else 
			{
				autoClose = true;
				this.Invoke(m_DelegateThreadFinished);
			}
		}

		
		/// <summary>
		/// Runs on a new worker when Update is clicked, reusing the updateProcess that already
		/// holds the downloads.
		/// </summary>
		private void BackgroundThreadUpdate() 
		{
			bool wasRunning;
			DialogResult response=new DialogResult();

			this.Invoke(new MethodInvoker(delegate { EnableMenu(false); }));

			// Checks Is selneRio running if so close it.
			wasRunning = selneRioProcess(false);
			if (wasRunning == true) 
			{
				response = MessageBox.Show(this, "selneRio is currently running and must be closed before updates can be installed, please save your work and click OK to close selneRio and install updates!", "selneRio Open", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
			}
			else 
			{
				response=DialogResult.OK;
			}
			// Cancel on the running-app prompt skips the install and falls through to the
			// autoClose choice.
			if (response == DialogResult.OK) // User picked ok so lets update.
			{
				// Closes every instance and waits for each to exit before files are extracted.
				if (wasRunning==true) selneRioProcess(true);
				this.Update();
				this.Invoke(new MethodInvoker(delegate
				{
					notifyIcon1.Text  = "selneRio Updater [Updateing Assemblies]";
					lblMessage.Text = "Updateing...";
				}));
				updateProcess.ExtractFiles();//Processes the downloaded files
				this.Invoke(new MethodInvoker(delegate
				{
					notifyIcon1.Text  = "selneRio Updater";
					AddString("All Done!", System.Drawing.Brushes.Black);
					lblMessage.Text    = "Update process complete!";
				}));
				
				// A minimised window may be hidden, so it gets a tray balloon instead of a modal
				// box.
				if (this.WindowState==FormWindowState.Minimized) 
				{
					if (updateProcess.failed==false) notifyIcon1.ShowBalloon(HansBlomme.Windows.Forms.NotifyIcon.EBalloonIcon.Info,"Updates have been installed, your copy of selneRio is now up-to-date!","selneRio",5);
					else notifyIcon1.ShowBalloon(HansBlomme.Windows.Forms.NotifyIcon.EBalloonIcon.Info,"selneRio was unable to update one or more components, please try again later!\nIf the problem persists, please contact selneRio support.","selneRio",5);
				}
				else 
				{
					if (updateProcess.failed==false) MessageBox.Show(this, "Updates have been installed, your copy of selneRio is now up-to-date!", "Update Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
					else 
					{
						response = MessageBox.Show(this, "selneRio was unable to update one or more components, do you want to try and update these components again now?\n\nIf the problem persists, please contact selneRio support.", "Update Partially Completed", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
						if (response== DialogResult.Yes) 
						{
							// The retry clears downloads, then restarts through Progress_Load;
							// returning here skips ThreadFinished and leaves the new worker in
							// charge.
							this.Invoke(new EventHandler(mnuClear_Click), new object[] { null, null });
							this.Invoke(new EventHandler(Progress_Load), new object[] { null, null });
							return;
						}

					}
				}
				// Only an instance this run closed is relaunched.
				if (wasRunning==true) Process.Start(selneRioPath + "\\selneRio2.exe");
			}
			// A failed update keeps the window open so the list stays readable.
			if ( updateProcess.failed==true)  autoClose = false;
			else  autoClose = true;
			this.Invoke(m_DelegateThreadFinished);
		}


		/// <summary>
		/// No connection check or timer here: it scans, asks once if lines appeared, then downloads
		/// and extracts in one go. autoClose ends true when selneRio was running, when the user
		/// cancels or when there are no updates, but a failed update forces it back to false at the
		/// end.
		/// </summary>
		private void ForegroundThread() 
		{
			
			updateProcess = new Updater(m_EventStopThread, m_EventThreadStopped, this, selneRioPath);

			updateProcess.ScanAssemblies();
			
			if (lstDetails.Items.Count > 0) 
			{
				DialogResult response;
				// Checks Is selneRio running if so close it.
				bool wasRunning = selneRioProcess(false);
				if (wasRunning == true) 
				{
					autoClose = true;
					response = MessageBox.Show(this, "selneRio has found new updates, selneRio will now be closed, please save any work and click OK to continue!", "Updates available", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
				}
				else 
				{
					response = MessageBox.Show(this, "selneRio has found new updates, click OK to continue!", "Updates available", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
				}
				if (response == DialogResult.OK) 
				{ // User picked ok so lets update.
					if (wasRunning==true) 
					{
						selneRioProcess(true);
					}
					this.Update();
					updateProcess.DownloadFiles();

					updateProcess.ExtractFiles();
					// Goes through the public delegates so the list and caption change on the UI
					// thread.
					this.Invoke(m_DelegateAddString, new object[] { "All Done!", System.Drawing.Brushes.Black });
					this.Invoke(m_DelegateCaption, new object[] { "Update process complete!", Color.Black });
					if (updateProcess.failed==false) MessageBox.Show(this, "Updates have been installed, your copy of selneRio is now up-to-date!", "Update Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
					else 
					{
						response = MessageBox.Show(this, "selneRio was unable to update one or more components, do you want to try and update these components again now?\n\nIf the problem persists, please contact selneRio support.", "Update Partially Completed", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
						if (response== DialogResult.Yes) 
						{
							this.Invoke(new EventHandler(mnuClear_Click), new object[] { null, null });
							this.Invoke(new EventHandler(Progress_Load), new object[] { null, null });
							return;
						}
					}
					if (wasRunning==true) Process.Start(selneRioPath + "\\selneRio2.exe");
				}
				else 
				{
					autoClose = true;
				}
			}
			else 
			{
				MessageBox.Show(this, "Your copy of selneRio is up-to-date, there are no updates currently available!", "No Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
				autoClose = true;
			}
			if (updateProcess.failed == true) autoClose = false;
			this.Invoke(m_DelegateThreadFinished);
		}
		
		/// <summary>
		/// Aborts the worker only if one exists and is still alive; it does not wait for it to end.
		/// </summary>
		private void StopThread()
		{
			if (m_WorkerThread != null)
			{
				if (m_WorkerThread.IsAlive == true)
				{
					m_WorkerThread.Abort();
				}
			}
		}

		/// <summary>
		/// Scrolls so the newest line comes into view.
		/// </summary>
		private void AddString(string s, Brush b)
		{
			lstDetails.Items.Add(s);
			brushColours.Add(b);
			lstDetails.TopIndex = lstDetails.Items.Count - 1;
		}

		private void SetCaption(string s, Color c)
		{
			lblMessage.Text = s;
			lblMessage.ForeColor = c;
		}

		private void ProgressIncrease()
		{
			progBar.Increment(1);
		}

		/// <summary>
		/// Sets the range and rewinds to 0 for each new phase; with a maximum of 5 the bar fills
		/// after five ProgressIncrease calls, and Increment holds it at the maximum after that.
		/// </summary>
		private void ProgressMaximum(int v)
		{
			progBar.Maximum = v;
			progBar.Value   = 0;
		}

		/// <summary>
		/// Runs on the UI thread at the end of a worker: menu back on, button to Close, and an
		/// automatic close when autoClose is set.
		/// </summary>
		private void ThreadFinished()
		{
			EnableMenu(true);
			btnOk.Text = "Close";
			if (autoClose==true) 
			{
				this.DialogResult = DialogResult.OK;
				Close();
				Dispose();
			}
		}

		/// <summary>
		/// Cancel while a worker runs suspends it during the question, then resumes it before
		/// StopThread aborts it or lets it continue; Update starts the install worker; any other
		/// case closes the window.
		/// </summary>
		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Cancel with no live worker falls through to the last branch and closes.
			if (btnOk.Text == "Cancel" && m_WorkerThread.IsAlive) 
			{
				m_WorkerThread.Suspend();
				if (DialogResult.Yes == MessageBox.Show("selneRio has not finished updating, stop update now?", "Cancel Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) 
				{
					m_WorkerThread.Resume();
					StopThread();
					btnOk.Text = "Close";
					EnableMenu(true);
				} else 
				{
					m_WorkerThread.Resume();
				}
			}
			else if (btnOk.Text == "Update")
			{
				btnOk.Text = "Cancel";
				// Uses the updateProcess left by the background scan that set the Update text.
				m_WorkerThread  = new Thread( new ThreadStart( BackgroundThreadUpdate ) );
				m_WorkerThread.Start();
			}
			else
			{
				this.DialogResult = DialogResult.OK;
				Close();
				Dispose();
			}
		}

		/// <summary>
		/// Draws each line with the brush stored at its index; an index with no brush, such as -1
		/// on an empty list, throws and the empty catch leaves the item undrawn.
		/// </summary>
		private void lstDetails_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
		{
			try
			{
				lstDetails.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
				e.DrawBackground();

				// We will use same Font and location for each item
				Font ListFont = new Font(e.Font.FontFamily, e.Font.Size , System.Drawing.FontStyle.Regular);
				// The brush colour will come from the array
				Brush MyBrush = (Brush)brushColours[e.Index];
				e.Graphics.DrawString(lstDetails.Items[e.Index].ToString(),ListFont, MyBrush, e.Bounds, System.Drawing.StringFormat.GenericDefault);
				ListFont.Dispose();
				e.DrawFocusRectangle();
			}
			catch {}
		}

		/// <summary>
		/// Minimising hides the window, leaving only the tray icon.
		/// </summary>
		private void Progress_Resize(object sender, System.EventArgs e)
		{
			if (FormWindowState.Minimized==this.WindowState) 
			{
				this.Hide();
			}
		}

		/// <summary>
		/// Also wired to the tray menu's Open item.
		/// </summary>
		private void notifyIcon1_DoubleClick(object sender, System.EventArgs e)
		{
			this.Show();
			this.WindowState = FormWindowState.Normal;
			this.ShowInTaskbar = true;
			this.BringToFront();
		}

		private void notifyIcon1_BalloonClick(object sender)
		{
			this.Show();
			this.WindowState = FormWindowState.Normal;
			this.ShowInTaskbar = true;
			this.BringToFront();
		}

		/// <summary>
		/// Starts a new background scan if no worker is alive; BackgroundThread stops the timer
		/// once a connection succeeds.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			if (m_WorkerThread.IsAlive==false)
			{
				m_WorkerThread  = new Thread( new ThreadStart( BackgroundThread ) );
				m_WorkerThread.Start();
			}
		}

		/// <summary>
		/// Aborts a worker that is still alive when the window closes.
		/// </summary>
		private void Progress_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (m_WorkerThread.IsAlive==true) m_WorkerThread.Abort();
		}

		/// <summary>
		/// Forces the Cancel path: with a live worker the user is asked, and a Yes turns the text
		/// to Close so the second call closes; with no live worker the first call closes at once.
		/// </summary>
		private void mnuExit_Click(object sender, System.EventArgs e)
		{
			btnOk.Text = "Cancel";
			btnOk_Click(null, null);
			if (btnOk.Text == "Close") btnOk_Click(null, null);
		}

		/// <summary>
		/// Static so Main can set it before the form exists; defaults to the hidden tray mode.
		/// </summary>
		private static bool background = true;

		/// <summary>
		/// The options menu (clear and restart) is off while a worker runs and on when it ends.
		/// </summary>
		private void EnableMenu(bool active)
		{
			mnuClear.Enabled = active;
			mnuRestart.Enabled = active;
		}

		/// <summary>
		/// Deletes the temp folder of downloaded updates with all its contents and sets the button
		/// to Close, dropping any pending Update. A missing folder or locked file ends in the catch
		/// and is reported.
		/// </summary>
		private void mnuClear_Click(object sender, System.EventArgs e)
		{
			// with no sender it is the update process's own retry, which clears its downloads first
			if (!m_WorkerThread.IsAlive || sender == null) 
			{
				btnOk.Text = "Close";
				try 
				{
					Cursor = Cursors.WaitCursor;
					System.IO.Directory.Delete(System.IO.Path.GetTempPath() + @"\selneRio Updates", true);
					Cursor = Cursors.Default;
					MessageBox.Show("All uninstalled, downloaded updates, have been removed!","Downloaded Updates Deleted",MessageBoxButtons.OK, MessageBoxIcon.Information);
				} 
				catch (Exception ex) 
				{
					Cursor = Cursors.Default;
					MessageBox.Show("Could not clear downloaded updates!\n\n" + ex.Message, "Clearing Updates Failed",MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Restarts only when no worker is alive.
		/// </summary>
		private void mnuRestart_Click(object sender, System.EventArgs e)
		{
			if (!m_WorkerThread.IsAlive) 
			{
				Progress_Load(null, null);
			}
		}

    }
}
