/*
 * Custom-paints an action button as a round symbol badge followed by a caption and a detail line.
 * The Primary flag switches between dark-fill and light-fill color sets.
 */
using System; using System.Drawing; using System.Windows.Forms;
internal class WorkspaceActionButton: MotionButton{
 public string Caption,Detail,Symbol;
 /// <summary>
 /// A 36-pixel circle is drawn at x=16 and centered vertically, holding the symbol. Text starts at
 /// x=65, with the caption just above the middle and the detail wrapping below it. The detail uses
 /// an 8-point font when the button is under 75 pixels tall.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;int d=36,s=16,y=(Height-d)/2;using(var b=new SolidBrush(Primary?Color.FromArgb(91,116,188):Color.FromArgb(237,241,250)))g.FillEllipse(b,s,y,d,d);using(var f=new Font("Segoe UI Symbol",15F))TextRenderer.DrawText(g,Symbol,f,new Rectangle(s,y,d,d),Primary?Color.White:Color.FromArgb(64,92,172),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);int x=s+d+13;using(var f=new Font("Segoe UI Semibold",11F))TextRenderer.DrawText(g,Caption,f,new Rectangle(x,Height/2-23,Math.Max(10,Width-x-12),25),Primary?Color.White:Color.FromArgb(30,40,61),TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);using(var f=new Font("Segoe UI",Height<75?8F:9F))TextRenderer.DrawText(g,Detail,f,new Rectangle(x,Height/2+2,Math.Max(10,Width-x-12),Math.Max(16,Height-Height/2-5)),Primary?Color.FromArgb(221,229,251):Color.FromArgb(112,127,151),TextFormatFlags.WordBreak);}
}
