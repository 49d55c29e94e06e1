/*
 * Draws a metric card itself: a caption, the control's Text as the main value, and a detail line.
 * Every property setter and every text change calls Invalidate, so OnPaint always draws from the
 * current fields. Accent swaps the dark and light colours between background and text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
/// <summary>One card of the home page's daily figures: caption, the amount (Text) and a detail line; the accent card is drawn in the brand colour.</summary>
public class DashboardMetric : Control {
 string caption = "", detail = "";
 bool accent;
 public string Caption { get { return caption; } set { caption = value ?? ""; Invalidate(); } }
 public string Detail { get { return detail; } set { detail = value ?? ""; Invalidate(); } }
 public bool Accent { get { return accent; } set { accent = value; Invalidate(); } }
 public DashboardMetric() {
  // With UserPaint and double buffering, OnPaint draws everything. ResizeRedraw repaints on every
  // size change, which matters because the layout depends on Height.
  SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  Margin = new Padding(4); MinimumSize = new Size(120, 60); AccessibleRole = AccessibleRole.StaticText;
 }
 protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
 protected override void OnPaint(PaintEventArgs e) {
  Color back = accent ? Color.FromArgb(32, 55, 99) : Color.White, ink = accent ? Color.White : Color.FromArgb(32, 55, 99), soft = accent ? Color.FromArgb(183, 197, 226) : Color.FromArgb(112, 127, 151);
  using (var b = new SolidBrush(back)) e.Graphics.FillRectangle(b, ClientRectangle);
  // The border is drawn to Width - 1 and Height - 1 so the right and bottom edges fall inside the
  // client area.
  using (var p = new Pen(Color.FromArgb(221, 228, 240))) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
  // A height of 90 is the threshold. At 90 or more, the value uses 18pt in a 36px band and the
  // detail line is drawn 24px above the bottom. Below 90 (for example the 60px minimum), the value
  // uses 13pt in 24px and the detail is not drawn.
  int h = Height;
  var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.Left;
  // Every band is inset 12px on each side, and EndEllipsis truncates text that is too long.
  using (var f = new Font(Font.FontFamily, 9f)) TextRenderer.DrawText(e.Graphics, caption, f, new Rectangle(12, 6, Width - 24, 18), soft, flags);
  using (var f = new Font(Font.FontFamily, h >= 90 ? 18f : 13f, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, Text, f, new Rectangle(12, 24, Width - 24, h >= 90 ? 36 : 24), ink, flags | TextFormatFlags.VerticalCenter);
  if (h >= 90) using (var f = new Font(Font.FontFamily, 8f)) TextRenderer.DrawText(e.Graphics, detail, f, new Rectangle(12, h - 24, Width - 24, 18), soft, flags);
 }
}
