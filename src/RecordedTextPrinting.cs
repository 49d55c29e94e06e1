/*
 * Prints a fixed text across as many pages as it needs, cutting it wherever each page's margin
 * area fills up.
 */
using System; using System.Drawing; using System.Drawing.Printing;
/// <summary>
/// BeginPrint resets the remainder so that printing the same document again starts from the top. If
/// not even one character fits, the handler throws instead of requesting endless empty pages.
/// </summary>
public static class RecordedTextPrinting{public static void Attach(PrintDocument doc,string text){if(doc==null||string.IsNullOrWhiteSpace(text))throw new ArgumentException("Yazdırılacak belge metni gerekli.");var remaining=text;doc.BeginPrint+=delegate{remaining=text;};doc.PrintPage+=delegate(object s,PrintPageEventArgs e){using(var f=new Font("Segoe UI",10)){if(e.Graphics==null||e.MarginBounds.Width<=0||e.MarginBounds.Height<=0)throw new ArgumentException("Yazdırılabilir sayfa alanı yok; kağıt ve kenar boşluklarını kontrol edin.");int fit,lines;RectangleF r=e.MarginBounds;e.Graphics.MeasureString(remaining,f,r.Size,StringFormat.GenericTypographic,out fit,out lines);if(fit<=0)throw new ArgumentException("Belge bu kağıt alanına sığmıyor; kağıt ve kenar boşluklarını kontrol edin.");e.Graphics.DrawString(remaining.Substring(0,fit),f,Brushes.Black,r,StringFormat.GenericTypographic);remaining=remaining.Substring(fit);e.HasMorePages=remaining.Length>0;}};}}
