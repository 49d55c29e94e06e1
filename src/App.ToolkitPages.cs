/*
 * Builds the WinForms pages and modal dialogs for importing cards, business settings, warehouses
 * and branches, finance accounts, purchase and sale documents, and document history. Every screen
 * reads from and writes to the shared `data` object. Edits go through `Commit` or `CommitTrade`
 * lambdas, and a dialog closes or the page refreshes only when that call returns true. List pages
 * keep a local `fill` action that clears and reloads their grid, and control events call it again.
 * Document entry combines a barcode scanner row, a line grid and a totals summary that is
 * recalculated whenever a line changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form {
 /// <summary>
 /// `build` creates one mapping row per target field: eight fields for products (index 0) and six
 /// for parties. In each selector, index 0 means "not imported" and file header i sits at index
 /// i+1. A header whose trimmed text equals the field title, ignoring case, is preselected, and a
 /// later equal header wins. For example, with headers ["Barkod","Ad"], the "Ad" selector gets
 /// index 2. With no file loaded it only clears the panel. Changing the import kind rebuilds the
 /// rows.
 /// </summary>
 public Control LegacyImportPage() { var b=Brush(); var p=Page(b,"Excel / CSV aktarımı"); p.Controls.Add(Panel(b,"Kodlama, ayraç eşleme, önizleme ve onaylı toplu aktarım")); var kind=new ComboBox(); kind.Items.AddRange(new[]{"Ürün","Cari"}); kind.SelectedIndex=0; var sep=new ComboBox(); sep.Items.AddRange(new[]{"Noktalı virgül (;)","Virgül (,)","Tab"}); sep.SelectedIndex=0; var culture=new ComboBox(){Width=150,DropDownStyle=ComboBoxStyle.DropDownList}; culture.Items.AddRange(new[]{"Türkçe 1.234,56","İngilizce 1,234.56"}); culture.SelectedIndex=0; var mappingPanel=new FlowLayoutPanel{Width=900,Height=250,AutoScroll=true,BorderStyle=BorderStyle.FixedSingle}; var preview=Grid(b,true); preview.Height=250; var info=B(b).Label("Dosya seçildiğinde ilk satırlar önizlenir."); ImportTable loaded=null; var selectors=new Dictionary<string,ComboBox>(); Action build=null; build=()=>{ mappingPanel.Controls.Clear(); selectors.Clear(); if(loaded==null) return; foreach(var title in kind.SelectedIndex==0?new[]{"Ad","Barkod","Fiyat","Açılış stok","KDV","KDV dahil","Birim","Kategori"}:new[]{"Ad","Tür","Telefon","E-posta","Vergi no","Adres"}){var row=new FlowLayoutPanel{Width=900,Height=37};row.Controls.Add(new Label{Text=title,Width=150,AutoSize=false,Height=30});var c=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};c.Items.Add("(Aktarılmayacak)");c.Items.AddRange(loaded.Headers);c.SelectedIndex=0;for(int i=0;i<loaded.Headers.Length;i++)if(loaded.Headers[i].Trim().Equals(title,StringComparison.OrdinalIgnoreCase))c.SelectedIndex=i+1;row.Controls.Add(c);mappingPanel.Controls.Add(row);selectors[title]=c;}}; kind.SelectedIndexChanged+=(s,e)=>build();
 // The separator comes from the combo order `;`, `,`, tab. Row 0 is treated as the header, so the
 // preview shows rows 1 to 100 with the file line number i+1 and the first three cells; short rows
 // show null. Choosing an .xlsx file switches the number format to the English style. The count
 // shown leaves out the header row. On a read failure all loaded and mapping state is cleared, so
 // the earlier table cannot be imported by mistake.
 var browse=B(b).Button("Excel / CSV seç...",()=>{using(var dialog=new OpenFileDialog{Filter="Excel / CSV|*.xlsx;*.csv;*.txt"}){if(dialog.ShowDialog(this)==DialogResult.OK){try{loaded=ImportTable.Read(dialog.FileName,sep.SelectedIndex==0?';': sep.SelectedIndex==1?',':'\t');preview.Rows.Clear();for(int i=1;i<loaded.Rows.Count&&i<=100;i++)preview.Rows.Add(i+1,loaded.Rows[i].ElementAtOrDefault(0),loaded.Rows[i].ElementAtOrDefault(1),loaded.Rows[i].ElementAtOrDefault(2));if(Path.GetExtension(dialog.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))culture.SelectedIndex=1;info.Text=(loaded.Rows.Count-1)+" kart satırı bulundu; ilk 100 satır gösteriliyor.";build();}catch(Exception ex){loaded=null;selectors.Clear();mappingPanel.Controls.Clear();preview.Rows.Clear();MessageBox.Show(ex.Message);}}}});
 // The template button passes true when the product kind is selected and false for parties.
 p.Controls.Add(B(b).Row(B(b).Label("Aktarım türü"),kind,B(b).Label("CSV ayraç"),sep,B(b).Label("Sayı biçimi"),culture,browse,B(b).Button("Doldur",()=>SaveImportTemplate(kind.SelectedIndex==0))));
 // Each field title maps to a column index of SelectedIndex-1, so "not imported" becomes -1. A
 // null review means the user backed out of the confirmation. The candidate is cloned into `data`
 // inside `Commit`, and the page state is reset only when that call succeeds.
 var go=B(b).Button("Önizle / bağlantıyı değiştir",()=>{if(loaded==null){MessageBox.Show("Önce dosya seçin.");return;}try{var order=new Dictionary<string,int>();foreach(var pair in selectors)order[pair.Key]=pair.Value.SelectedIndex-1;var review=ConfirmImport(loaded,order,kind.SelectedIndex==0,CultureInfo.GetCultureInfo(culture.SelectedIndex==0?"tr-TR":"en-US"));if(review==null)return;if(Commit(()=>data=WireJson.Clone(review.Candidate))){loaded=null;selectors.Clear();mappingPanel.Controls.Clear();preview.Rows.Clear();info.Text="Aktarım kaydedildi. Kaynak dosya değiştirilmedi.";}}catch(Exception ex){MessageBox.Show(ex.Message);}});
 p.Controls.Add(B(b).Row(B(b).Label("İlk satır başlık kabul edilir."),go));
 p.Controls.Add(mappingPanel);p.Controls.Add(preview);p.Controls.Add(info);
 return p;}

/// <summary>
/// Finance cards go into the cash, bank or POS combo by their Kind, and cards of any other kind are
/// not listed. Each default is preselected by matching its Id; when no card matches, FirstOrDefault
/// gives null and the combo stays empty.
/// </summary>
public Control SettingsPage(){var b=Brush();var p=Page(b,"İşletme ayarları");var name=B(b).Box();name.Text=data.Business;var address=B(b).Box();address.Text=data.Address;var office=B(b).Box();office.Text=data.TaxOffice;var tax=B(b).Box();tax.Text=data.TaxNumber;var cash=Combo();var bank=Combo();var pos=Combo();foreach(var x in data.FinanceCards){if(x.Kind=="Kasa")cash.Items.Add(x);else if(x.Kind=="Banka")bank.Items.Add(x);else if(x.Kind=="POS")pos.Items.Add(x);}cash.SelectedItem=data.FinanceCards.FirstOrDefault(c=>c.Id==data.DefaultCash);bank.SelectedItem=data.FinanceCards.FirstOrDefault(c=>c.Id==data.DefaultBank);pos.SelectedItem=data.FinanceCards.FirstOrDefault(c=>c.Id==data.DefaultPos);
 // An empty business name is rejected before `Commit`. The cached `business` field is updated only
 // after `Commit` reports success, so it never drifts from `data` on failure.
 var save=B(b).Button("Kaydet",()=>{if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("İşletme adı gerekli.");return;}if(Commit(()=>{data.Business=name.Text.Trim();data.Address=address.Text.Trim();data.TaxOffice=office.Text.Trim();data.TaxNumber=tax.Text.Trim();data.DefaultCash=Key(cash);data.DefaultBank=Key(bank);data.DefaultPos=Key(pos);})){business=data.Business;MessageBox.Show("Ayarlar kaydedildi. Önceki hareketlerin hesapları değişmedi.");}});
 p.Controls.Add(B(b).Row(B(b).Label("İşletme adı"),name,B(b).Label("Adres"),address));p.Controls.Add(B(b).Row(B(b).Label("Vergi dairesi"),office,B(b).Label("Vergi no"),tax));p.Controls.Add(B(b).Row(B(b).Label("Kasa"),cash,B(b).Label("Banka"),bank,B(b).Label("POS"),pos,save));return p;}

/// <summary>
/// Setting SelectedIndex to 0 expects at least one warehouse. That assignment runs before the
/// change handler is attached, so the first load comes from the explicit `fill()` at the end. Each
/// item's stock is computed for the selected warehouse, and a missing unit shows as "Adet".
/// </summary>
public Control WarehousePage(){var b=Brush();var p=Page(b,"Depo / konum");p.Controls.Add(Panel(b,"Depo stokunu canlı gösterir; depo arası fiş aynı kayıt akışını kullanır"));var g=Grid(b,false);var depot=Combo();foreach(var w in data.Warehouses)depot.Items.Add(w);depot.SelectedIndex=0;Action fill=()=>{g.Rows.Clear();foreach(var i in data.Items)g.Rows.Add(i.Id,i.Name,i.Unit??"Adet",data.Stock(i.Id,Key(depot)));};depot.SelectedIndexChanged+=(s,e)=>fill();p.Controls.Add(B(b).Row(depot,B(b).Button("Yenile",fill),B(b).Button("Excel/CSV",()=>ExportGrid(g,"Depo-stok"))));p.Controls.Add(g);fill();return p;}
/// <summary>
/// The branch column is null when a warehouse's Branch matches no branch. "Yeni" passes an empty
/// id, which the editor treats as a new record, while "Düzenle" passes the key in the first cell.
/// </summary>
public Control DepotsPage(){var b=Brush();var p=Page(b,"Depo kartları");p.Controls.Add(Panel(b,"Yeni depo ana depo, depo-1, depo-2 ve devam eden şubeye bağlanır."));var d=Grid(b,false);d.Columns.Add("Sub","Şube");foreach(var x in data.Warehouses)d.Rows.Add(x.Id,x.Name,data.Branches.FirstOrDefault(y=>y.Id==x.Branch)?.Name);Action<string> edit=EditWarehouse;p.Controls.Add(B(b).Row(B(b).Button("Yeni",()=>EditWarehouse("")),B(b).Button("Düzenle",()=>{if(d.CurrentRow!=null)edit(Convert.ToString(d.CurrentRow.Cells[0].Value));})));p.Controls.Add(d);return p;}

/// <summary>
/// An empty id opens a new warehouse whose code comes from `NextWarehouseId` and cannot be typed.
/// When editing, `First` requires the id to exist. Only the name is changed on an edit, and an
/// empty name throws inside the `Commit` lambda so nothing is saved. The branch combo selects its
/// first entry, so at least one branch is expected.
/// </summary>
public void EditWarehouse(string id){using(Form f=new Form{Text=id==""?"Depo taslağı":"Depo düzenle",Width=580,Height=220,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){var original=id==""?null:data.Warehouses.First(x=>x.Id==id);var b=Brush();var code=B(b).Box();code.Text=id==""?data.NextWarehouseId():id;code.ReadOnly=true;var name=B(b).Box();if(original!=null)name.Text=original.Name;var branch=Combo();foreach(var x in data.Branches)branch.Items.Add(x);branch.SelectedIndex=0;var save=B(b).Button("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddWarehouse(code.Text,name.Text.Trim(),Key(branch));else{if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Depo adı gerekli.");data.Warehouses.First(x=>x.Id==id).Name=name.Text.Trim();}})){f.Close();DefinitionsPage();}});f.Controls.AddRange(new Control[]{B(b).Row(B(b).Label("Kod"),code,B(b).Label("Ad"),name),B(b).Row(B(b).Label("Şube"),branch,save)});f.ShowDialog(this);}}

/// <summary>
/// Unlike the warehouse editor, the code box stays editable for a new branch and starts empty
/// because `id` is "". It becomes read-only only when an existing branch is edited.
/// </summary>
public void EditBranch(string id){using(Form f=new Form{Text=id==""?"Şube taslağı":"Şube düzenle",Width=580,Height=180,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){var original=id==""?null:data.Branches.First(x=>x.Id==id);var b=Brush();var code=B(b).Box();code.Text=id;code.ReadOnly=original!=null;var name=B(b).Box();if(original!=null)name.Text=original.Name;var save=B(b).Button("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddBranch(code.Text,name.Text.Trim());else{if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Şube adı gerekli.");data.Branches.First(x=>x.Id==id).Name=name.Text.Trim();}})){f.Close();DefinitionsPage();}});f.Controls.Add(B(b).Row(B(b).Label("Kod"),code,B(b).Label("Ad"),name,save));f.ShowDialog(this);}}

/// <summary>
/// The "Nakit/banka" view combines Kasa and Banka cards; any other `kind` must equal a card's Kind
/// exactly.
/// </summary>
public Control FinanceKindPage(string kind){var b=Brush();var p=Page(b,kind=="Nakit/banka"?"Nakit ve banka":kind=="POS"?"POS ve online sanaldan pos":"Diğer hesaplar");var g=Grid(b,false);var account=Combo();foreach(var card in data.FinanceCards.Where(x=>kind=="Nakit/banka"?x.Kind=="Kasa"||x.Kind=="Banka":x.Kind==kind))account.Items.Add(card);
 // `fill` shows the book rows of the selected account in date order and reads the balance from
 // `CardBalance`. The handler is attached before SelectedIndex is set, so that assignment triggers
 // the first fill. With no accounts the grid stays empty and the label keeps "Bakiye: -".
 var balanceLabel=B(b).Label("Bakiye: -");Action fill=()=>{g.Rows.Clear();var id=Key(account);foreach(var row in data.BookRows().Where(x=>x.Account==id).OrderBy(x=>x.Date))g.Rows.Add(BusinessData.BusinessDay(row.Date).ToString("dd.MM.yyyy"),row.Number,row.Debit.ToString("N2"),row.Credit.ToString("N2"),row.Note);balanceLabel.Text="Bakiye: "+data.CardBalance(id).ToString("N2")+" ₺";};account.SelectedIndexChanged+=(s,e)=>fill();p.Controls.Add(B(b).Row(B(b).Label("Hesap ara"),account,balanceLabel,B(b).Button("Yenile",fill),B(b).Button("Excel/CSV",()=>ExportGrid(g,"Hesap-hareket"))));p.Controls.Add(g);if(account.Items.Count>0)account.SelectedIndex=0;return p;}

public void FinanceCard(string id,string type){using(Form f=new Form{Text=id==""?"Hesap taslağı":"Hesap düzenle",Width=760,Height=300,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){FinanceCard original=id=="" ? null : data.FinanceCards.First(x=>x.Id==id);
// The code is generated from the `type` argument, even if the user then picks another kind. A new
// card is created with the kind combo's text, while editing changes only the name and detail and
// ignores the kind. An empty name on edit throws inside `Commit`.
var b=Brush();var code=B(b).Box();code.Text=id==""?data.NextFinanceCode(type):id;code.ReadOnly=true;var name=B(b).Box();var kind=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList};var detail=B(b).Box().Multi();foreach(var x in data.FinanceKinds)kind.Items.Add(x);if(original!=null){name.Text=original.Name;detail.Text=original.Detail;}kind.SelectedItem=type;var save=B(b).Button("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddFinance(code.Text,name.Text.Trim(),kind.Text,detail.Text.Trim());else{if(String.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Hesap adı gerekli.");var card=data.FinanceCards.First(x=>x.Id==id);card.Name=name.Text.Trim();card.Detail=detail.Text.Trim();}})){f.Close();DefinitionsPage();}});f.Controls.AddRange(new Control[]{B(b).Row(B(b).Label("Kod"),code,B(b).Label("Ad"),name),B(b).Row(B(b).Label("İşlem türü"),kind,save),B(b).Row(B(b).Label("Detay"),detail)});
 f.ShowDialog(this);}}

/// <summary>
/// Adds one scanned barcode to the document grid by merging it into an identical line or appending
/// a new one. The columns used are 0 item code, 3 quantity, 4 unit price, 5 discount, 6 VAT rate
/// and 7 tax-included, while 8 to 10 start at zero.
/// </summary>
public void LegacyAddScannedDocumentRow(DataGridView grid,string type,string code){
 // A null or empty code is rejected before any lookup, and the caller shows the message.
 if(code==null||code.Length==0) throw new ArgumentException("Kod bulunamadı.");
 // The barcode resolves to an item and a quantity. `First` throws if that item id is not in
 // `data.Items`. Sales use the sale price and every other type uses the purchase price.
 ScannedItem decoded;data.FindItemByBarcode(code,out decoded);ItemCard item=data.Items.First(x=>x.Id==decoded.Item);decimal price=type=="Satış"?item.Price:item.PurchasePrice;
 // A row is reused only when the item, unit price, VAT rate and tax-included flag all match, the
 // discount is zero and the row has no Tag. A line with an edited price or discount therefore gets
 // a separate new row.
 var match=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>(string)r.Cells[0].Value==item.Id&&r.Tag==null&&ReadDecimal(r.Cells[4].Value,"Birim fiyat")==price&&ReadDecimal(r.Cells[5].Value,"İndirim")==0&&ReadDecimal(r.Cells[6].Value,"KDV")==item.VatRate&&Convert.ToBoolean(r.Cells[7].Value)==item.TaxIncluded);
 // For example, scanning a barcode that decodes to quantity 1 onto an existing matching row of 2
 // leaves that row at 3.
 if(match!=null){var quantity=ReadDecimal(match.Cells[3].Value,"Mik");match.Cells[3].Value=quantity+decoded.Quantity;}
 else grid.Rows.Add(item.Id,item.Name,item.Unit??"Adet",decoded.Quantity,price,0,item.VatRate,item.TaxIncluded,0,0,0);
}

/// <summary>
/// On success the totals are refreshed and the input is cleared. On any exception the message label
/// shows its text and the input is selected so it can be retyped. Focus returns to the input either
/// way, and also whenever the row becomes visible.
/// </summary>
Control BarcodeScanRow(DataGridView grid,string type,Action totals){var b=Brush();var input=new BarcodeInput();Label message=new Label{AutoSize=true,Text="Barkodu okutun veya yazın.",ForeColor=Color.FromArgb(72,72,72)};Action scan=()=>{try{AddScannedDocumentRow(grid,type,input.Text);totals();message.Text="Ürün/miktar eklendi. Kaydetmeden stok değişmez.";input.Clear();}catch(Exception ex){message.Text=ex.Message;input.SelectAll();}input.Focus();};input.Submitted+=(s,e)=>scan();var row=B(b).Row(B(b).Label("Ürün barkodu okutun:"),input,B(b).Button("Ürün ekle",()=>input.Submit()),message);row.VisibleChanged+=(s,e)=>input.Focus();return row;}

public void DocumentForm(string type,string series,string menu){using(Form d=new Form{Text=menu,Width=1200,Height=760,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){Brush b=Brush();var page=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};d.Controls.Add(page);
 // The document number is proposed by `NextNumber` for the type and series. `updatingTotals` is
 // the re-entrancy flag used by `totals` below.
 var number=B(b).Box();number.Text=data.NextNumber(type,series);var date=B(b).Picker();var party=Combo();FillParty(party);var note=B(b).Box();var depot=Combo();FillWarehouse(depot);var updatingTotals=false;var choose=Combo();foreach(var i in data.Items)choose.Items.Add(i);var g=Grid(b,true);
 // Column order is significant: the change handler watches indexes 3 to 7, and the scan merge
 // reads cells 0 and 3 to 7 by position.
 g.Columns.Add("Kod","Ürün");g.Columns.Add("Ad","Ürünü");g.Columns.Add("Bi","Birim");g.Columns.Add("Mik","Mik");g.Columns.Add("Fiyat","Birim fiyat");g.Columns.Add("Ind","İndirim");g.Columns.Add("KDV","KDV");g.Columns.Add("Dahil","KDV dahil");g.Columns.Add("Matrah","Matrah");g.Columns.Add("Vergi","Vergi");g.Columns.Add("Toplam","Genel toplam");var summary=B(b).Label("Toplamlar, tutar/KDV dahil seçimine göre otomatik hesaplanır.");
 // `totals` returns immediately while a run is already in progress, and the flag is reset in
 // `finally` even when reading fails. An ArgumentException from an invalid line replaces the
 // summary with its message. Value changes trigger a recalculation only for the quantity through
 // tax-included columns.
 Action totals=()=>{if(updatingTotals)return;updatingTotals=true;try{var lines=ReadDocumentLines(g);summary.Text="Matrah: "+lines.Sum(x=>x.Tax.Net).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺   KDV: "+lines.Sum(x=>x.Tax.Vat).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺   Genel: "+lines.Sum(x=>x.Total).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺";}catch(ArgumentException ex){summary.Text=ex.Message;}finally{updatingTotals=false;}};g.CellValueChanged+=(s,e)=>{if(e.ColumnIndex>=3&&e.ColumnIndex<=7)totals();};g.CellEndEdit+=(s,e)=>totals();
 // A line added from the item list starts with quantity 1, zero discount and zero computed
 // columns. The price is chosen by the document type, just as the barcode path does.
 var add=B(b).Button("Kaynaktan ekle",()=>{if(choose.SelectedItem==null)return;var item=data.Items.First(x=>x.Id==Key(choose));g.Rows.Add(item.Id,item.Name,item.Unit??"Adet",1m,type=="Satış"?item.Price:item.PurchasePrice,0m,item.VatRate,item.TaxIncluded,0m,0m,0m);totals();});var trackSelected=B(b).Button("Takip alanı/seri",()=>EditGridTracking(g));var del=B(b).Button("Seçili sil",()=>{if(g.CurrentRow!=null)g.Rows.RemoveAt(g.CurrentRow.Index);totals();});
 // A failed `EndEdit` or an unreadable line stops the save before anything is posted. The date is
 // cut to `.Date` so the time part is dropped. The window closes and `Register(menu)` runs only
 // when `CommitTrade` succeeds.
 var save=B(b).Button("İşlemi kaydet",()=>{if(!g.EndEdit()){MessageBox.Show("Hatalı satırı düzeltin.");return;}List<DocumentLine> lines;try{lines=ReadDocumentLines(g);}catch(Exception ex){MessageBox.Show(ex.Message);return;}if(CommitTrade("Alış / satış belgesi",next=>next.PostDocument(type,number.Text.Trim(),Key(party),date.Value.Date,Key(depot),note.Text,lines))){d.Close();Register(menu);}});
 page.Controls.Add(B(b).Row(B(b).Label("Tarih"),date,B(b).Label("Cari"),party,B(b).Label("Seri/no"),number,B(b).Label("Açıklama"),note,B(b).Label("Depo"),depot));
 page.Controls.Add(BarcodeScanRow(g,type,totals));
 page.Controls.Add(B(b).Row(B(b).Label("Satır kaynağı"),choose,add,trackSelected,del));
 page.Controls.Add(g);page.Controls.Add(summary);page.Controls.Add(B(b).Row(save,B(b).Button("Vazgeç",()=>d.Close())));
 // `fit` runs once before the dialog is shown so the grid starts at the page width, and then again
 // on each resize.
 var fit=ResponsiveGridPage(g,page);fit();d.ShowDialog(this);}}

/// <summary>
/// The width is max(250, client width − horizontal padding − 30). For example, a client width of
/// 1184 with no padding gives 1154, and anything under 280 stays at 250. Labels are capped to that
/// width so they wrap. Each layout pass clears AutoScrollMinSize.
/// </summary>
Action ResponsiveGridPage(DataGridView grid,FlowLayoutPanel page){Action fit=null;fit=()=>{int width=Math.Max(250,page.ClientSize.Width-page.Padding.Horizontal-30);grid.Width=width;foreach(var label in page.Controls.OfType<Label>())label.MaximumSize=new Size(width,0);page.PerformLayout();};page.SizeChanged+=(s,e)=>fit();page.Layout+=(s,e)=>{page.AutoScrollMinSize=Size.Empty;};return fit;}

/// <summary>
/// The default range runs from one month ago to today.
/// </summary>
public Control DocumentHistoryPage(){var b=Brush();var p=Page(b,"Belge geçmişi");var search=B(b).Box();var from=B(b).Picker();from.Value=DateTime.Today.AddMonths(-1);var to=B(b).Picker();var cancelled=new CheckBox{Text="İptalleri göster",AutoSize=true};var g=Grid(b,false);g.Columns.Add("Anahtar","Anahtar");g.Columns.Add("Tarih","Tarih");g.Columns.Add("Tür","Tür");g.Columns.Add("No","No");g.Columns.Add("Cari","Cari");g.Columns.Add("Ilk","İlk tutar");g.Columns.Add("Aktif","Aktif tutar");g.Columns.Add("Acik","Açık");g.Columns.Add("Durum","Durum");var info=B(b).Label("");
 // A reversed date range clears the grid and shows a message instead of searching.
 Action fill=()=>{g.Rows.Clear();if(from.Value.Date>to.Value.Date){info.Text="Başlangıç tarihi bitişten sonra olamaz.";return;}
  // Only sale and purchase entries are grouped by document key, and each group's first entry
  // supplies the date, party and number. Fully cancelled groups are hidden unless the checkbox is
  // set. Dates compare by business day, inclusive at both ends. The search is a case-insensitive
  // substring match over the key, number, party name and party id, and an empty search matches
  // every document. Newest documents come first by their earliest entry date.
  var list=data.Entries.Where(x=>x.Type=="Satış"||x.Type=="Alış").GroupBy(data.DocumentKey).Where(group=>{var first=group.First();var owner=data.PartyName(first.Party);return (cancelled.Checked||group.Any(x=>!x.Cancelled))&&BusinessData.BusinessDay(first.Date)>=from.Value.Date&&BusinessData.BusinessDay(first.Date)<=to.Value.Date&&(group.Key+" "+first.DocumentNo+" "+owner+" "+first.Party).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0;}).OrderByDescending(x=>x.Min(y=>y.Date)).ToList();
  // At most 200 documents are loaded, but the info line reports the full count.
  foreach(var doc in list.Take(200)){var h=data.GetDocumentHistory(doc.Key);g.Rows.Add(h.Key,BusinessData.BusinessDay(h.Date).ToString("dd.MM.yyyy"),h.Kind,h.Number,h.PartyName,h.OriginalGross,h.ActiveGross,h.Open,h.Cancelled?"İptal":"Kayıtlı");}
  info.Text=list.Count+" belge bulundu; ilk 200 gösteriliyor. Tarih/aramanızı daraltabilirsiniz.";};
 search.TextChanged+=(s,e)=>fill();from.ValueChanged+=(s,e)=>fill();to.ValueChanged+=(s,e)=>fill();cancelled.CheckedChanged+=(s,e)=>fill();
 p.Controls.Add(B(b).Row(B(b).Label("Ara"),search,B(b).Label("Başlangıç"),from,B(b).Label("Bitiş"),to,cancelled,B(b).Button("Geçmişi aç",()=>{if(g.CurrentRow!=null)OpenDocumentHistory((string)g.CurrentRow.Cells[0].Value);}),B(b).Button("Excel/CSV",()=>ExportGrid(g,"belge-gecmisi-listesi"))));p.Controls.Add(info);p.Controls.Add(g);fill();return p;}

/// <summary>
/// Lists the distinct keys of all entries, not only sales and purchases.
/// </summary>
public void ChooseDocumentHistory(){using(Form dialog=new Form{Text="Belge geçmişi",Width=560,Height=160,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){var b=Brush();var selected=Combo();foreach(var key in data.Entries.Select(data.DocumentKey).Distinct())selected.Items.Add(key);dialog.Controls.Add(B(b).Row(B(b).Label("Belge"),selected,B(b).Button("Aç",()=>{var key=Key(selected);dialog.Close();ShowDocumentHistory(key);})));dialog.ShowDialog(this);}}

/// <summary>
/// BeginInvoke queues the history window on the UI thread, so it opens after the current event
/// handler has returned.
/// </summary>
public void LegacyOpenDocumentHistory(string key){BeginInvoke(new Action(()=>ShowDocumentHistory(key)));}

/// <summary>
/// Shows the document's summary as a single grid row in the same column layout as the history list.
/// </summary>
public void LegacyShowDocumentHistory(string key){var h=data.GetDocumentHistory(key);using(Form d=new Form{Text=h.Kind+" "+h.Number,Width=900,Height=420,StartPosition=FormStartPosition.CenterParent,BackColor=Color.White,Font=uiFont}){var b=Brush();var g=Grid(b,false);g.Columns.Add("Anahtar","Anahtar");g.Columns.Add("Tarih","Tarih");g.Columns.Add("Tür","Tür");g.Columns.Add("No","No");g.Columns.Add("Cari","Cari");g.Columns.Add("Ilk","İlk tutar");g.Columns.Add("Aktif","Aktif tutar");g.Columns.Add("Acik","Açık");g.Columns.Add("Durum","Durum");g.Rows.Add(h.Key,BusinessData.BusinessDay(h.Date).ToString("dd.MM.yyyy"),h.Kind,h.Number,h.PartyName,h.OriginalGross,h.ActiveGross,h.Open,h.Cancelled?"İptal":"Kayıtlı");
 // The statement button first reloads remote data when `remote` is set, so a party removed since
 // then is reported as missing instead of being shown stale. Sales documents open as a sales
 // receipt and other kinds as a shipment or packing list.
 var bar=B(b).Row(B(b).Button("Belgeyi göster",()=>DocumentWindow(h.Text(),h.Kind=="Satış"?"Satış fişi":"Sevk / paket listesi")),B(b).Button("Excel/CSV",()=>ExportGrid(g,"belge-islem-gecmisi")),B(b).Button("Cari ekstresi",()=>{try{if(remote!=null)LoadRemote();var owner=data.Parties.FirstOrDefault(x=>x.Id==h.Party);if(owner==null)throw new InvalidOperationException("İlgili cari güncel kayıtlarda bulunamadı.");PartyStatement(owner);}catch(Exception ex){MessageBox.Show(ex.Message,"Cari ekstresi");}}));
 var page=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};page.Controls.Add(bar);page.Controls.Add(g);d.Controls.Add(page);d.ShowDialog(this);}}
}
