/*
 * Builds the modal check dialog shown before a production record or cancellation is saved, and
 * gates the save behind a manager role and a freshness check. It also builds the product label
 * page, opens the user guide and styles grids and workspace tabs. A production save runs in a
 * fixed order: CommitProductionReview checks role and freshness, ReviewProduction shows what will
 * change, both checks run again, and only then does Commit apply the review to data. The label
 * page keeps its controls and preview image in closures shared by the fill, preview, print, export
 * and template handlers, and keeps saved templates in device preferences.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class App : Form{
/// <summary>
/// Returns true only when the user presses the confirm button; closing the window or pressing
/// Escape counts as Cancel because the back button is the CancelButton.
/// </summary>
bool ReviewProduction(ProductionReview review){
// Every number here is formatted in tr-TR, so decimals use a comma, and the grid cells get the
// same provider so they match the labels.
var culture=System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
using(var dialog=new Form{Text="Üretim işlemini kontrol edin",Size=new Size(1120,860),MinimumSize=new Size(900,650),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg}){
// Seven rows: identity, costs, movements caption, movements grid, stock caption, stock grid,
// footer. The two grids each take 50% of whatever height the fixed rows leave.
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(14)};
dialog.Controls.Add(layout);
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,75));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,95));
layout.Controls.Add(new Label{Name="reviewIdentity",Text=review.Kind+"\r\nİş emri: "+review.Job+" · "+review.Product+" · Miktar: "+review.Qty.ToString("0.##",culture)+" "+review.ProductUnit+"\r\nReçete: "+review.Recipe+" · Kontrol zamanı: "+review.Date.ToString("dd.MM.yyyy HH:mm"),Dock=DockStyle.Fill},0,0);
var costLabel=review.Cancellation?"Geçmişte kayıtlı maliyetler korunur":"Kaydedilecek maliyetler";
// The total is the sum of the three parts, not a separate field; for Material 100, Labor 20 and
// Overhead 5 it shows "125,00 ₺".
layout.Controls.Add(new Label{Name="reviewCosts",Text=costLabel+" · Malzeme: "+review.Material.ToString("N2",culture)+" ₺ · İşçilik: "+review.Labor.ToString("N2",culture)+" ₺ · Genel gider: "+review.Overhead.ToString("N2",culture)+" ₺\r\nToplam: "+(review.Material+review.Labor+review.Overhead).ToString("N2",culture)+" ₺ · Birim: "+review.UnitCost.ToString("N4",culture)+" ₺ · Gerçekleşen süre: "+review.Minutes.ToString("0.##",culture)+" dk\r\nKasa/banka ödemesi ve müşteri borcu oluşturulmaz. Bu maliyetler reçete ve girilen değerlerdendir; otomatik stok değerlemesi değildir.",Dock=DockStyle.Fill},0,1);
layout.Controls.Add(new Label{Text="Malzeme / mamul hareketleri ve seçilen seri-lot",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,2);
var moves=Table(new[]{"İşlem","Ürün kodu","Ürün","Miktar","Birim","Çıkış deposu","Giriş deposu","Seri / lot"},230);
moves.Name="reviewMovements";moves.DefaultCellStyle.FormatProvider=culture;
moves.Columns[3].DefaultCellStyle.Format="0.##";moves.Columns[3].DefaultCellStyle.FormatProvider=culture;moves.Dock=DockStyle.Fill;
foreach(var move in review.Movements)moves.Rows.Add(move.Kind,move.Item,move.Name,move.Qty,move.Unit,move.From,move.To,move.Trace);
layout.Controls.Add(moves,0,3);
// An empty Stocks list is treated as a cancellation without stock movements, and the caption
// switches to say so; the grid below is still added, just empty.
layout.Controls.Add(new Label{Text=review.Stocks.Count==0?"Bu iptalde stok hareketi yok; yalnız açık iş emri iptal edilir.":"Depo stoklarının kayıt öncesi / sonrası karşılaştırması",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,4);
var levels=Table(new[]{"Ürün kodu","Ürün","Depo","Birim","Şimdi","Kayıttan sonra","Değişim"},210);
levels.Name="reviewStocks";levels.DefaultCellStyle.FormatProvider=culture;
foreach(var column in new[]{4,5}){levels.Columns[column].DefaultCellStyle.Format="0.##";levels.Columns[column].DefaultCellStyle.FormatProvider=culture;}
// The three-part format puts a plus sign on gains: 2.5 shows as "+2,5", -3 as "-3" and zero as
// "0".
levels.Columns[6].DefaultCellStyle.FormatProvider=culture;levels.Columns[6].DefaultCellStyle.Format="+0.##;-0.##;0";
levels.Dock=DockStyle.Fill;
foreach(var level in review.Stocks)levels.Rows.Add(level.Item,level.Name,level.Depot,level.Unit,level.Before,level.After,level.Delta);
layout.Controls.Add(levels,0,5);
var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
footer.Controls.Add(new Label{Text=review.Cancellation?"İptal geçmişi silmez. Tamamlanmış üretimde bağlı sarf/fire/giriş geri alınır. Tüketilmiş mamul veya kilitli dönem nedeniyle sunucu reddedebilir.":"Henüz kayıt yapılmadı. Ürün, miktar, depo, seri/lot ve maliyeti kontrol edin. Sunucu kaydetme anında stok, yetki ve dönem kontrollerini yeniden yapar.",AutoSize=true,MaximumSize=new Size(1050,0)});
var actions=new FlowLayoutPanel{Width=1050,Height=40};footer.Controls.Add(actions);
var back=new Button{Text="Düzenlemeye dön",AutoSize=true,DialogResult=DialogResult.Cancel};actions.Controls.Add(back);
var commit=new Button{Text="Onayla ve kaydet",AutoSize=true,DialogResult=DialogResult.OK};actions.Controls.Add(commit);
// Lays the action buttons out left to right by hand, one after another by their widths, whenever
// the footer resizes; widths are clamped at 0 so a very narrow dialog can't give negative sizes.
footer.SizeChanged+=delegate{int width=Math.Max(0,layout.ClientSize.Width-32);footer.Width=width;actions.Width=Math.Max(0,width-8);int y=0;foreach(Control child in actions.Controls){child.Left=y;y+=child.Width;}};
layout.Controls.Add(footer,0,6);
dialog.CancelButton=back;
// Focus starts on the back button rather than the commit button. The owner form is also made at
// least 75 pixels taller than the dialog.
dialog.Shown+=delegate{back.Focus();this.Height=Math.Max(this.Height,dialog.Height+75);};
return dialog.ShowDialog(this)==DialogResult.OK;
}}
/// <summary>
/// Both checks run before and again after the modal review, so saving depends on the role and data
/// at the moment of confirmation, not at the moment the preview opened.
/// </summary>
bool CommitProductionReview(ProductionReview review){
// With no remote session (local mode) the role check is skipped.
if(remote!=null&&remote.Role!="Yönetici"){ShowOperationProblem("Üretim kaydı işletme yöneticisi yetkisi gerektirir.","Üretim yetkisi",false);return false;}
// Matches compares the prepared review against the current data; a null review is refused here
// with the same message.
if(review==null||!review.Matches(data)){ShowOperationProblem("Önizleme sonrasında kayıtlar veya hazırlanan işlem değişti. Güncel verilerle özeti yeniden hazırlayın.","Üretim özeti değişti",false);return false;}
if(!ReviewProduction(review))return false;
if(remote!=null&&remote.Role!="Yönetici"){ShowOperationProblem("Üretim kaydı işletme yöneticisi yetkisi gerektirir.","Üretim yetkisi",false);return false;}
if(!review.Matches(data)){ShowOperationProblem("Önizleme sonrasında kayıtlar veya hazırlanan işlem değişti. Güncel verilerle özeti yeniden hazırlayın.","Üretim özeti değişti",false);return false;}
// The review changes data only inside Commit, so a failing Apply or validation goes through
// Commit's own error handling.
return Commit(delegate{review.Apply(data);});
}
/// <summary>
/// Any failure is shown in one problem box: the role check, ProductionReview.Cancel throwing, or an
/// error from the save. The production page is reloaded only after a successful save.
/// </summary>
void CancelProductionReviewed(string id){
try{
if(remote!=null&&remote.Role!="Yönetici")throw new UnauthorizedAccessException("Üretim iptali işletme yöneticisi yetkisi gerektirir.");
var review=ProductionReview.Cancel(data,id);if(CommitProductionReview(review))ProductionPage();
}catch(Exception ex){ShowOperationProblem(ex.Message,"Üretim iptali",false);}
}
void ProductLabelsPage(){ProductLabelsPage(null);}
/// <summary>
/// selectedItem is only the starting choice for the product list. The first fill keeps the first
/// label that begins with it followed by " · ".
/// </summary>
void ProductLabelsPage(string selectedItem){
if(IsTechnician){MessageBox.Show("Bu işlem ürün listesi yetkisi gerektirir.");return;}
var page=Page("Etiket ve barkod yazdırma");page.Controls.Add(L("",11));
Label status=null;PictureBox picture=null;
// Saved templates are read from preferences; null entries are dropped and at most 50 are kept.
var templates=Preferences.Get<List<ProductLabelTemplate>>("product-label-templates:v1")??new List<ProductLabelTemplate>();
templates=templates.Where(delegate(ProductLabelTemplate t){return t!=null;}).Take(50).ToList();
// With nothing saved, five built-in sizes are offered, named like "40 x 30 mm".
if(templates.Count==0)foreach(var size in new[]{new[]{40m,30m},new[]{50m,30m},new[]{60m,40m},new[]{80m,50m},new[]{100m,50m}})templates.Add(new ProductLabelTemplate{Name=size[0]+" x "+size[1]+" mm",Width=size[0],Height=size[1]});
var templateBox=Select(page,"Hazır / kayıtlı şablon",templates.Select(delegate(ProductLabelTemplate t){return t.Name;}).ToArray());
var templateName=Field(page,"Şablon adı",templates[0].Name);
var search=Field(page,"Ürün adı veya barkod ara","");
var product=Select(page,"Etiketi basılacak ürün",new string[0]);product.Width=600;
Action fillItems=delegate{
// Keeps the current selection across refilts by prefix-matching the new labels. On the first run
// the combo box is empty, so selectedItem is used instead.
string previous=product.SelectedItem is string ? (string)product.SelectedItem : selectedItem;product.BeginUpdate();product.Items.Clear();
var q=search.Text.Trim().ToUpperInvariant();
// Search is case-insensitive over name, barcode and category. Each label has the form name ·
// barcode · price / unit, which the item function below parses back.
foreach(var candidate in data.Products)if(q.Length==0||candidate.Name.ToUpperInvariant().Contains(q)||candidate.Barcode.ToUpperInvariant().Contains(q)||(candidate.Category??"").ToUpperInvariant().Contains(q)){var label=candidate.Name+" · "+candidate.Barcode+" · "+Money(candidate.Price)+" / "+candidate.Unit;product.Items.Add(label);if(previous!=null&&label.StartsWith(previous+" · "))product.SelectedItem=label;}
// A placeholder line is shown when nothing matches, so the list is never empty; that line has no "
// · " separators and resolves to no product.
if(product.Items.Count==0)product.Items.Add("Aramaya uygun ürün yok");else if(product.SelectedIndex<0)product.SelectedIndex=0;product.EndUpdate();
};
search.TextChanged+=delegate{fillItems();};fillItems();
var printers=Select(page,"Windows'a kurulu etiket / termal yazıcı",new string[0]);printers.Width=600;
status=L("",10);
// The first entry is always the default-printer choice, so a count of one or less means no
// installed printers were listed.
Action refreshPrinters=delegate{printers.Items.Clear();printers.Items.Add("Varsayılan yazıcı");foreach(string printer in ProductLabel.Printers(this))printers.Items.Add(printer);printers.SelectedIndex=0;status.Text=printers.Items.Count<=1?"Kurulu yazıcı bulunamadı. Önce yazıcı sürücüsünü kurun. Varsayılan yazıcı seçili kalabilir.":"Yazıcı listesi güncellendi.";};
var width=Number(page,"Etiket eni (mm)",50,20,200);var height=Number(page,"Etiket boyu (mm)",30,15,200);var margin=Number(page,"Kenar boşluğu (mm)",2,0,10);
var font=Number(page,"Yazı boyutu (punto)",9,6,24);var copies=Number(page,"Basılacak etiket adedi",1,1,1000);copies.DecimalPlaces=0;
var kind=Select(page,"Barkod biçimi",new[]{"Otomatik","EAN-13","EAN-8","Code 128"});
var options=new FlowLayoutPanel{Width=980,Height=40};
var businessName=new CheckBox{Text="İşletme adı",AutoSize=true};
var showName=new CheckBox{Text="Ürün adı",AutoSize=true,Checked=true};
var showPrice=new CheckBox{Text="Fiyat / birim",AutoSize=true,Checked=true};
var showBarcode=new CheckBox{Text="Barkod çizgileri",AutoSize=true,Checked=true};
var showCode=new CheckBox{Text="Barkod numarası",AutoSize=true,Checked=true};
options.Controls.AddRange(new Control[]{businessName,showName,showPrice,showBarcode,showCode});page.Controls.Add(options);
picture=new PictureBox{Width=700,Height=300,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle,SizeMode=PictureBoxSizeMode.Zoom,Name="product-label-preview"};
page.Controls.Add(picture);page.Controls.Add(status);
// Captures every control into a template object; the printing, preview, save and batch handlers
// all call it at click time, so they use the values on screen at that moment.
Func<ProductLabelTemplate> read=delegate{return new ProductLabelTemplate{Name=templateName.Text,Width=width.Value,Height=height.Value,Margin=margin.Value,Font=font.Value,Copies=(int)copies.Value,Barcode=kind.SelectedItem.ToString(),ShowBusinessName=businessName.Checked,ShowName=showName.Checked,ShowPrice=showPrice.Checked,ShowBarcode=showBarcode.Checked,ShowCode=showCode.Checked,Printer=printers.SelectedItem.ToString()};};
// The barcode is taken as the second-to-last " · " part, so names that contain the separator still
// parse. For "Çay · 8690001 · 12,50 / adet" the code is "8690001". Fewer than three parts gives an
// empty code.
Func<ProductLabelContent> item=delegate{var name=product.SelectedItem as string;if(name==null)return null;var parts=name.Split(new[]{" · "},StringSplitOptions.None);var code=parts.Length<3?"":parts[parts.Length-2].Trim();var selected=data.Products.FirstOrDefault(p=>p.Barcode==code);return selected==null?null:new ProductLabelContent{Name=selected.Name,Price=selected.Price,Unit=selected.Unit,Barcode=selected.Barcode,BusinessName=data.Business};};
// Disposes the old preview bitmap before it is replaced, because the picture box does not release
// it on its own.
Action clear=delegate{if(picture.Image!=null)picture.Image.Dispose();picture.Image=null;};
Action preview=delegate{try{var selected=item();if(selected==null)throw new InvalidOperationException("Etiketi basılacak ürünü seçin.");clear();picture.Image=ProductLabel.Image(read(),selected);status.Text="Önizleme güncellendi. Basmadan önce adet, barkod biçimi ve yazıcıyı kontrol edin.";}catch(Exception ex){status.Text=Describe(ex,"Etiket önizleme");}};
var actions=new FlowLayoutPanel{Width=1000,Height=140};
actions.Controls.Add(Btn("Yazıcıları yenile",refreshPrinters,false));actions.Controls.Add(Btn("Önizlemeyi güncelle",preview,true));
var batchButton=Btn("Toplu etiket listesi",delegate{try{ShowBatchLabels(read());}catch(Exception ex){status.Text=Describe(ex,"Toplu etiket");}},false);batchButton.Name="open-batch-labels";actions.Controls.Add(batchButton);
// Template names are trimmed and must be 1 to 80 characters. A name equal to an existing one
// ignoring case replaces that entry, otherwise it is appended. The page is then rebuilt so the
// template list is read again from preferences.
actions.Controls.Add(Btn("Şablonu kaydet",delegate{try{var t=read();var name=(t.Name??"").Trim();if(name.Length==0)throw new InvalidOperationException("Şablon adı yazın.");if(name.Length>80)throw new InvalidOperationException("Şablon adı en fazla 80 karakter olabilir.");var saved=Preferences.Get<List<ProductLabelTemplate>>("product-label-templates:v1")??new List<ProductLabelTemplate>();t.Name=name;int old=saved.FindIndex(delegate(ProductLabelTemplate x){return x.Name.ToUpperInvariant()==name.ToUpperInvariant();});if(old>=0)saved[old]=t;else saved.Add(t);Preferences.Set("product-label-templates:v1",saved);status.Text="Şablon cihaza kaydedildi.";page.Controls.Remove(page);ProductLabelsPage(selectedItem);}catch(Exception ex){status.Text=Describe(ex,"Şablon kaydı");}},false));
// The preview is redrawn from the same settings before printing, so the image shown matches the
// job that was sent.
actions.Controls.Add(Btn("Etiketi yazdır",()=>{try{var selected=item();if(selected==null)throw new InvalidOperationException("Etiketi basılacak ürünü seçin.");clear();picture.Image=ProductLabel.Image(read(),selected);status.Text="Etiket yazıcı kuyruğuna gönderiliyor.";ProductLabel.Print(this,read(),selected);status.Text="Etiket yazdırma işi gönderildi. Yazıcı ekranında fiş boyutunu ve kopya sayısını kontrol edin.";}catch(Exception ex){status.Text=Describe(ex,"Etiket yazdırma");}},false));
actions.Controls.Add(Btn("PNG görsel kaydet",()=>{try{var selected=item();if(selected==null)throw new InvalidOperationException("Etiketi basılacak ürünü seçin.");clear();var image=ProductLabel.Image(read(),selected);picture.Image=image;using var d=new SaveFileDialog{Title="Etiket görselini kaydet",Filter="PNG görsel|*.png",FileName="urun-etiketi.png"};if(d.ShowDialog(this)==DialogResult.OK){image.Save(d.FileName);status.Text="Etiket görseli kaydedildi.";}}catch(Exception ex){status.Text=Describe(ex,"Etiket görseli");}},false));
// Exports every product, not just the ones the search shows. The UTF-8 encoder is created with a
// byte order mark.
actions.Controls.Add(Btn("Etiket verisini CSV aktar",delegate{try{var products=data.Products;if(products.Count==0)throw new InvalidOperationException("Aktarılacak ürün yok.");using var d=new SaveFileDialog{Title="Etiket verisini kaydet",Filter="CSV dosyası|*.csv",FileName=ProductLabelCsv.Day(DateTime.UtcNow.ToLocalTime())+"-urun-etiketleri.csv"};if(d.ShowDialog(this)!=DialogResult.OK)return;File.WriteAllText(d.FileName,ProductLabelCsv.Text(products),new System.Text.UTF8Encoding(true));status.Text="Etiket verisi kaydedildi. Yazıcı programına CSV içeri aktarımıyla yükleyebilirsiniz.";}catch(Exception ex){status.Text=Describe(ex,"Etiket verisi");}},false));
page.Controls.Add(actions);page.Controls.Add(L("",10));
// Finds the template by exact name. Barcode kind and printer are only set when stored and, for the
// printer, present in the current list; otherwise the current choice stays.
Action load=delegate{var selected=templates.FirstOrDefault(delegate(ProductLabelTemplate t){return t.Name==templateBox.SelectedItem as string;});if(selected==null)return;templateName.Text=selected.Name;width.Value=selected.Width;height.Value=selected.Height;margin.Value=selected.Margin;font.Value=selected.Font;copies.Value=selected.Copies;if(selected.Barcode!=null)kind.SelectedItem=selected.Barcode;businessName.Checked=selected.ShowBusinessName;showName.Checked=selected.ShowName;showPrice.Checked=selected.ShowPrice;showBarcode.Checked=selected.ShowBarcode;showCode.Checked=selected.ShowCode;if(selected.Printer!=null&&printers.Items.Contains(selected.Printer))printers.SelectedItem=selected.Printer;status.Text="Şablon ölçüleri yüklendi.";};
templateBox.SelectedIndexChanged+=delegate{load();};
// Select already chose index 0 before the change handler was attached, so that first template
// would not load by itself. Choosing index 1 fires the handler; with a single template load is
// called directly.
picture.Disposed+=delegate{clear();};refreshPrinters();if(templateBox.Items.Count>1)templateBox.SelectedIndex=1;else load();
}
/// <summary>
/// Opens the HTML guide next to the executable through the shell as a file URI with the section in
/// the "bolum" query. If the file is missing, the built-in screen help is shown instead.
/// </summary>
void OpenCustomerGuide(string section){
var guide=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"KULLANIM-KILAVUZU.html");
if(!File.Exists(guide)){ScreenHelp(section);return;}
// The section is escaped for the query, so spaces and Turkish letters do not break the URI.
try{Process.Start(new ProcessStartInfo(new Uri(guide).AbsoluteUri+"?bolum="+Uri.EscapeDataString(section)){UseShellExecute=true});}catch(Exception ex){MessageBox.Show("Kılavuz açılamadı. Kurulum klasöründeki KULLANIM-KILAVUZU.html dosyasını açın.\n"+ex.Message);}
}
void StyleGrid(DataGridView g){
// Header visual styles must be off for the custom header colours and font below to take effect.
g.EnableHeadersVisualStyles=false;
g.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(246,247,250),ForeColor=Color.FromArgb(108,123,149),Font=new Font("Segoe UI Semibold",9F),Padding=new Padding(5)};
g.ColumnHeadersHeight=40;g.RowTemplate.Height=39;
g.DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",10F),ForeColor=ink,SelectionBackColor=Color.FromArgb(220,228,248),SelectionForeColor=ink,Padding=new Padding(5)};
g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,249,252);
g.GridColor=Color.FromArgb(234,238,245);g.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;g.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;
g.RowTemplate.DefaultCellStyle.SelectionBackColor=Color.FromArgb(233,239,253);
}
/// <summary>
/// Without a tab control every page goes to the single content area.
/// </summary>
Control OpenTab(string name){
if(tabs==null)return content;
// Tabs are reused by exact title match, so opening the same name twice only selects the existing
// tab.
foreach(TabPage tab in tabs.TabPages)if(tab.Text==name){tabs.SelectedTab=tab;return tab;}
var page=new WorkspacePage(name){BackColor=bg};
tabs.TabPages.Add(page);tabs.SelectedTab=page;
return page;
}
}
