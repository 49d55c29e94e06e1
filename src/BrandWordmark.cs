/*
 * Draws a wordmark image inside a padded control, scaled to fit and centred, and adds a few
 * double-buffered layout containers. Both image variants load once into static fields shared by
 * all instances, from a file beside the executable or else an embedded resource. Each is then
 * hashed, redrawn to 32-bit ARGB and cropped to its visible pixels. At paint time the parent's
 * brightness picks the light or dark variant, and the dark one is drawn with near-black pixels
 * keyed out.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
public sealed class BrandWordmark : Control {
 /// <summary>
 /// Source is the cropped part of Image that painting uses; Hash is uppercase hex SHA-256 of the
 /// raw file bytes, not the redrawn bitmap.
 /// </summary>
 sealed class Asset { public Bitmap Image; public Rectangle Source; public string Hash; }
 static Asset light, dark;
 public static string SourceHash { get { Ensure(); return light == null ? null : light.Hash; } }
 public static bool Available { get { Ensure(); return light != null; } }
 /// <summary>
 /// GetBrightness runs from 0 to 1, so a parent darker than 0.35 selects the dark image; with no
 /// parent the light one is used.
 /// </summary>
 public bool UsesDarkVariant { get { return Parent != null && Parent.BackColor.GetBrightness() < .35f; } }
 public BrandWordmark() {
  SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  BackColor = Color.White; AccessibleName = "SysaNix — bütünleşik logo"; AccessibleRole = AccessibleRole.Graphic;
  Padding = new Padding(7); Ensure();
 }
 /// <summary>
 /// A null field is retried on every call, so a missing asset is looked up again later rather than
 /// remembered as absent.
 /// </summary>
 static void Ensure() {
  if (light == null) light = Load("brand-wordmark.png", "ValvitorWordmark", false);
  if (dark == null) dark = Load("brand-wordmark-dark.png", "ValvitorWordmarkDark", true);
 }
 static Asset Load(string name, string resource, bool darkMode) {
  string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
  byte[] data;
  // A file beside the executable wins over the embedded resource; if neither exists the variant
  // stays null and OnPaint draws nothing.
  if (File.Exists(path)) data = File.ReadAllBytes(path);
  else using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
   if (stream == null) return null;
   using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
  }
  Asset asset = new Asset();
  using (SHA256 sha = SHA256.Create()) asset.Hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
  using (MemoryStream memory = new MemoryStream(data)) using (Image source = Image.FromStream(memory))
  {
   // Redrawing detaches the image from its stream and fixes the 4-byte B, G, R, A layout that the
   // scan below indexes.
   asset.Image = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
   using (Graphics graphics = Graphics.FromImage(asset.Image)) graphics.DrawImageUnscaled(source, 0, 0);
  }
  Bitmap b = asset.Image;
  BitmapData bits = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
  try {
   byte[] pixels = new byte[Math.Abs(bits.Stride) * b.Height];
   Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
   int left = b.Width, right = 0, top = b.Height, bottom = 0;
   for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) {
    int i = y * bits.Stride + x * 4;
    // A pixel counts when alpha exceeds 64; in dark mode it must also fall outside the colour key
    // used in OnPaint, so R 50, G 60, B 100 is skipped.
    bool ink = pixels[i + 3] > 64 && (!darkMode || pixels[i + 2] > 70 || pixels[i + 1] > 80 || pixels[i] > 110);
    if (ink) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
   }
   // Right and bottom are inclusive, hence the +1; if nothing counted, left stays above right and
   // the whole bitmap is used.
   asset.Source = left <= right && top <= bottom ? Rectangle.FromLTRB(left, top, right + 1, bottom + 1): new Rectangle(Point.Empty, b.Size);
  } finally { b.UnlockBits(bits); }
  return asset;
 }
 protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor); }
 protected override void OnPaint(PaintEventArgs e) {
  base.OnPaint(e);
  bool darkMode = UsesDarkVariant;
  Asset asset = darkMode ? dark : light;
  if (asset == null) return;
  int availableWidth = Math.Max(1, Width - Padding.Horizontal), availableHeight = Math.Max(1, Height - Padding.Vertical);
  Rectangle source = asset.Source;
  // Example: a 200x50 control with padding 7 leaves 186x36; a 400x80 source gives ratios 0.465 and
  // 0.45, so it draws 180x36 at (10, 7).
  float ratio = Math.Min(availableWidth / (float)source.Width, availableHeight / (float)source.Height);
  Rectangle area = new Rectangle(Padding.Left + (int)((availableWidth - source.Width * ratio) / 2),
      Padding.Top + (int)((availableHeight - source.Height * ratio) / 2), Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)));
  e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
  e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
  using (ImageAttributes attributes = new ImageAttributes()) {
   // Pixels with R up to 70, G up to 80 and B up to 110 become transparent, the same bounds as the
   // dark-mode test in Load.
   if (darkMode) attributes.SetColorKey(Color.FromArgb(0, 0, 0), Color.FromArgb(70, 80, 110));
   e.Graphics.DrawImage(asset.Image, area, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
  }
 }
}
/// <summary>
/// Containers that enable double buffering to reduce flicker; this one also ORs an extra extended
/// window style into its creation parameters.
/// </summary>
internal class BufferedWorkspaceFrame : TableLayoutPanel {
 protected override CreateParams CreateParams { get { var p=base.CreateParams; p.ExStyle |= 0x02000000; return p; } }
 public BufferedWorkspaceFrame(){DoubleBuffered=true;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);} }
internal class BufferedWorkspaceFlow : FlowLayoutPanel { public BufferedWorkspaceFlow(){DoubleBuffered=true;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);} }
internal class BufferedWorkspacePanel : Panel { public BufferedWorkspacePanel(){DoubleBuffered=true;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);} }
internal class BufferedWorkspaceGrid : DataGridView { public BufferedWorkspaceGrid(){DoubleBuffered=true;} }
