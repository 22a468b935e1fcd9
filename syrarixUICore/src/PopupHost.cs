using SkiaSharp;
using System;
using System.Drawing;

namespace syrarix.UI.Core
{
	/// <summary>
	/// Request raised to ask a host to show a popup; the host writes AppliedPosition and Handled
	/// back onto the same instance.
	/// </summary>
	public class PopupRequestEventArgs : EventArgs
	{
		public bool Resizable { get; set; }
		public string? Title { get; set; }
		public bool RequestKeyboardFocus { get; set; }
		public Guid Id { get; set; }
		public Control? Content { get; set; }
		public PointF Position { get; set; } // requested top-left in window coords
		public Anchor Anchor { get; set; } = Anchor.TopLeft;
		public Point Offset { get; set; } = new Point(0, 0);
		/// <summary>
		/// A negative value means no preference; the host picks the size.
		/// </summary>
		public float DesiredWidth { get; set; } = -1; // optional
		public float DesiredHeight { get; set; } = -1; // optional
		public PointF AppliedPosition { get; set; } // result after clamping (written by host)
		public bool Handled { get; set; } // host sets true if popup shown
		public bool DockToViewport { get; set; } // if true, popup stays within viewport bounds
		public Action? OnClosed { get; set; }
	}

	/// <summary>
	/// Identifies the popup to close by the Id given in its show request.
	/// </summary>
	public class PopupHideRequestEventArgs : EventArgs
	{
		public Guid Id { get; set; }
		public bool Handled { get; set; }
	}
}
