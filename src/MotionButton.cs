/*
 * Owner-drawn flat button with rounded corners and a hover fade. Mouse enter and leave set the
 * fade direction and start a timer. Each tick moves a 0 to 1 hover value and repaints. OnPaint
 * blends the fill between two colours by that value, in a blue scheme when Primary is set and a
 * light one otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class MotionButton : Button
{
	private readonly Timer animation;
	private float hover;
	private bool inside;
	public bool Primary;
	public string Glyph = "";
	/// <summary>
	/// Keeps room for the text plus 30 px of horizontal and 18 px of vertical padding, never
	/// shrinking below the base size.
	/// </summary>
	public override Size GetPreferredSize(Size proposedSize)
	{
		Size text = TextRenderer.MeasureText(this.Text, this.Font);
		Size basic = base.GetPreferredSize(proposedSize);
		return new Size(Math.Max(basic.Width, text.Width + 30), Math.Max(basic.Height, text.Height + 18));
	}
	public MotionButton()
	{
		// A 16 ms interval gives about 60 repaints a second while the fade runs.
		animation = new Timer { Interval = 16 };
		// Each tick moves hover by 0.12, clamped to 0..1, so a full fade takes 9 ticks (8 × 0.12 =
		// 0.96, then clamped to 1). The timer stops at either end, which the clamp makes exactly
		// reachable.
		animation.Tick += (s,e) => { hover += (inside ? 1 : -1) * 0.12f; hover = Math.Max(0, Math.Min(1, hover)); this.Invalidate(); if (hover == 0 || hover == 1) animation.Stop(); };
		// User painting with double buffering keeps the custom drawing free of flicker during the
		// fade.
		this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		this.FlatStyle = FlatStyle.Flat;
		this.Cursor = Cursors.Hand;
		this.MouseEnter += (s,e) => { inside = true; animation.Start(); };
		this.MouseLeave += (s,e) => { inside = false; animation.Start(); };
	}
	/// <summary>
	/// Linear blend per channel with an opaque result; alpha is ignored. For example, white to 231
	/// at t = 0.5 gives 255 + (−24 × 0.5) = 243.
	/// </summary>
	private static Color Mix(Color a, Color b, float t) { return Color.FromArgb((int)(a.R + ((b.R - a.R) * t)), (int)(a.G + ((b.G - a.G) * t)), (int)(a.B + ((b.B - a.B) * t))); }
	protected override void OnPaint(PaintEventArgs e)
	{
		// Clearing to the parent's colour makes the corners outside the rounded path blend into
		// the container.
		e.Graphics.Clear(this.Parent == null ? this.BackColor : this.Parent.BackColor);
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		// Inset by 1 px and shrunk by 3 so the outline pen stays inside the control bounds.
		RectangleF rect = new RectangleF(1, 1, this.Width - 3, this.Height - 3);
		using (GraphicsPath path = new GraphicsPath())
		{
			float r = 14; path.AddArc(rect.X, rect.Y, r, r, 180, 90); path.AddArc(rect.Right-r, rect.Y, r, r, 270, 90); path.AddArc(rect.Right-r, rect.Bottom-r, r, r, 0, 90); path.AddArc(rect.X, rect.Bottom-r, r, r, 90, 90); path.CloseFigure();
			Color fill = Primary ? Mix(Color.FromArgb(64,92,172), Color.FromArgb(86,115,203), hover) : Mix(Color.White, Color.FromArgb(231,236,250), hover);
			using (SolidBrush b = new SolidBrush(fill)) e.Graphics.FillPath(b, path);
			using (Pen pen = new Pen(Primary ? fill : Color.FromArgb(218,224,236))) e.Graphics.DrawPath(pen, path);
			Rectangle text = new Rectangle(12, 0, this.Width - 24, this.Height);
			// The image is square, between 1 and 36 px, and placed 10 px from the left. The text
			// area then starts after the image.
			if (this.Image != null) { int size = Math.Min(36, Math.Max(1, this.Height - 16)); e.Graphics.DrawImage(this.Image, new Rectangle(10, (this.Height-size)/2, size, size)); text = new Rectangle(size + 18, 0, Math.Max(1, this.Width - size - 30), this.Height); }
			TextRenderer.DrawText(e.Graphics, this.Text, this.Font, text, this.Enabled ? (Primary ? Color.White : Color.FromArgb(43,55,82)) : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
			if (this.Focused) using (Pen f = new Pen(Color.FromArgb(134,155,211))) e.Graphics.DrawRectangle(f, 4, 4, this.Width - 9, this.Height - 9);
		}
	}
	/// <summary>
	/// The timer is disposed with the button so ticks cannot reach a disposed control.
	/// </summary>
	protected override void Dispose(bool disposing) { if (disposing) animation.Dispose(); base.Dispose(disposing); }
}
