// Stand-in for HansBlomme.Windows.Forms.NotifyIcon, the tray icon with balloon tips that the
// Update Manager was built against. It hands the work to System.Windows.Forms.NotifyIcon.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace HansBlomme.Windows.Forms
{
	public class NotifyIcon
	{
		public delegate void BalloonClickEventHandler(object sender);
		public delegate void DoubleClickEventHandler(object sender, EventArgs e);

		public enum EBalloonIcon
		{
			Info = ToolTipIcon.Info
		}

		public event BalloonClickEventHandler BalloonClick;
		public event DoubleClickEventHandler DoubleClick;

		private System.Windows.Forms.NotifyIcon icon;
		private SynchronizationContext context;

		public NotifyIcon(IContainer container)
		{
			icon = new System.Windows.Forms.NotifyIcon(container);
			// Under Mono its finalizer touches the closed display when the form was never disposed.
			GC.SuppressFinalize(icon);
			context = SynchronizationContext.Current;
			icon.BalloonTipClicked += new EventHandler(icon_BalloonTipClicked);
			icon.DoubleClick += new EventHandler(icon_DoubleClick);
		}

		public ContextMenu ContextMenu
		{
			get { return icon.ContextMenu; }
			set { icon.ContextMenu = value; }
		}

		public Icon Icon
		{
			get { return icon.Icon; }
			set { icon.Icon = value; }
		}

		public string Text
		{
			get { return icon.Text; }
			set { icon.Text = value; }
		}

		public bool Visible
		{
			get { return icon.Visible; }
			set { icon.Visible = value; }
		}

		// timeout is in seconds; the balloon is shown on the thread that created the icon.
		public void ShowBalloon(EBalloonIcon balloonIcon, string text, string title, int timeout)
		{
			context.Post(delegate { icon.ShowBalloonTip(timeout * 1000, title, text, (ToolTipIcon)balloonIcon); }, null);
		}

		private void icon_BalloonTipClicked(object sender, EventArgs e)
		{
			if (BalloonClick != null) BalloonClick(this);
		}

		private void icon_DoubleClick(object sender, EventArgs e)
		{
			if (DoubleClick != null) DoubleClick(this, e);
		}
	}
}
