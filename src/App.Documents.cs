/*
 * Builds the Windows Forms screens for the cash/bank ledger, purchase and sales document entry,
 * and document history. The ledger and history screens fill a grid from `data`, or from `remote`
 * when it is set, and refill it whenever a filter control changes. The document editor keeps its
 * lines as grid rows, and the barcode strip and the buttons all add to or change those rows. After
 * each change the `totals` closure reads the rows back through `ReadDocumentLines`. History pages
 * go through `HistoryAccess` first, and `ShowDocumentHistory` loads a result that
 * `RenderDocumentHistory` then draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form
{
    /// <summary>
    /// Shows every movement of one finance account and derives the current balance by replaying the
    /// movements from the account's opening amount.
    /// </summary>
    void FinanceLedger()
    {
        // Cancelled movements are skipped, and the rest are replayed in date order with Id
        // breaking ties. Only the two entry types count as inflow, and every other type is booked
        // as an outflow of its full amount. For example, opening 100, a "Para girişi" of 50 and a
        // payment of 30 give 120. The CSV holds only the grid rows, with no header line, joined by
        // semicolons.
        var p = Page("Kasa / banka hesap hareketleri"); var account = Select(p, "Hesap", data.FinanceCards.Select(x=>x.Id+" | "+x.Name).ToArray()); var g = Table(new[]{"Tarih","İşlem","Borç / giriş","Alacak / çıkış","Açıklama"},340); var balance=L("",18); Action fill=()=>{g.Rows.Clear();var f=data.FinanceCards[account.SelectedIndex];decimal r=f.Regular;foreach(var m in data.FinanceMovements.Where(x=>!x.Cancelled&&x.Account==f.Id).OrderBy(x=>x.Date).ThenBy(x=>x.Id)){decimal din=m.Type=="Para girişi"||m.Type=="Transfer girişi"?m.Amount:0,dout=din>0?0:m.Amount; r+=din-dout; g.Rows.Add(m.Date.ToString("dd.MM.yyyy"),m.Type,din,dout,m.Note);}balance.Text=f.Name+" açılış: "+f.Regular.ToString("₺#,0.00")+" / bugünkü bakiye: "+r.ToString("₺#,0.00");};account.SelectedIndexChanged+=(x,z)=>fill();fill();p.Controls.Add(g);p.Controls.Add(balance);p.Controls.Add(Btn("CSV dışa aktar",()=>{var sd=new SaveFileDialog{FileName="kasa-banka-"+DateTime.Today.ToString("yyyyMMdd")+".csv",Filter="CSV|*.csv"};if(sd.ShowDialog()!=DialogResult.OK)return;File.WriteAllLines(sd.FileName,g.Rows.Cast<DataGridViewRow>().Select(x=>x.Cells.Cast<DataGridViewCell>().Select(c=>data.EscapeCsvCell(c.Value)).ToArray()).Select(x=>string.Join(";",x)),Encoding.UTF8);}));
    }

    /// <summary>
    /// A scanned barcode is decoded into an item and a quantity. `Single` throws when the item id
    /// is missing or duplicated. Only untracked items ("Yok") are merged into an existing row, so a
    /// tracked item gets a new row on every scan. For a merge, an existing 3 plus a scanned 2
    /// becomes 5, and the result is checked against the 1,000,000 cap and `ValidItemQuantity`. A
    /// new row gets zero discount and zero computed columns, which `totals` fills in later.
    /// </summary>
    void AddScannedDocumentRow(DataGridView grid,string type,string barcode){ if(!grid.EndEdit())throw new ArgumentException("Önce hatalı satırı düzeltin."); var decoded=data.DecodeBarcode(barcode); var item=data.Items.Single(x=>x.Id==decoded.Item); if(type=="Alış"&&item.ServiceOnly)throw new ArgumentException("Hizmet kartına mal kabulü yapılamaz."); decimal price=type=="Satış"?item.Price:item.PurchasePrice; DataGridViewRow merge=null; if(data.TrackingMode(item.Id)=="Yok")merge=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Convert.ToString(r.Cells[0].Value)==item.Id); if(merge!=null){var q=ReadDecimal(merge.Cells[3].Value,"Miktar")+decoded.Qty; if(q>1000000||!data.ValidItemQuantity(item.Id,q))throw new ArgumentException("Miktar sınırı aşıldı.");merge.Cells[3].Value=q;grid.CurrentCell=merge.Cells[3];} else {int n=grid.Rows.Add(item.Id,item.Name,item.Unit??"Adet",decoded.Qty,price,0m,item.VatRate,item.TaxIncluded,0m,0m,0m);grid.CurrentCell=grid.Rows[n].Cells[3];}}
    /// <summary>
    /// Puts the barcode panel into row 2 of the editor layout. The scanner's `ScanCompleted` event
    /// and the button both run the same `scan` action. On success it clears the input and
    /// recalculates the totals. On failure it keeps the text selected so the user can correct it
    /// and scan again. Focus moves to the code input once the dialog is shown.
    /// </summary>
    void InstallDocumentBarcode(Form dialog,TableLayoutPanel frame,DataGridView grid,string type,Action totals){var p=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Padding=new Padding(0,5,0,0)};var label=new Label{Text="Barkod okuyucu (Enter / Tab)",Width=185,Height=34,TextAlign=ContentAlignment.MiddleLeft};var input=new BarcodeInput{Name="documentBarcode",AccessibleName=type+" belgesi barkod okuyucu",Width=280,Font=new Font("Consolas",15F)};var message=new Label{Name="documentBarcodeStatus",AutoSize=false,Width=290,Height=38,AutoEllipsis=true,Text="Okutma satır ekler; kaydetmeden stok değişmez."};Action scan=()=>{try{AddScannedDocumentRow(grid,type,ReadTurkishBarcode(input.Text));input.Clear();totals();message.ForeColor=Color.Teal;message.Text="Barkod okutuldu; satır eklendi.";input.Focus();}catch(Exception x){message.ForeColor=Color.Firebrick;message.Text=x.Message;input.SelectAll();input.Focus();}}; input.ScanCompleted+=(s,e)=>scan();p.Controls.Add(label);p.Controls.Add(input);p.Controls.Add(Btn("Okut ve satıra ekle",scan));p.Controls.Add(message);frame.Controls.Add(p,0,2);dialog.Shown+=(s,e)=>input.FocusCodeInput();}

    /// <summary>
    /// Parses a grid cell into a decimal, and puts the given field label into the error message
    /// when the value is invalid.
    /// </summary>
    decimal ReadDecimal(object value,string label)
    {
        decimal result;
        // The value is formatted and parsed with the same current culture, so a decimal already
        // stored in a cell parses back as itself. Under tr-TR, "1.234,5" reads as 1234.5. A null
        // cell becomes an empty string, which fails to parse and throws.
        if(!decimal.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture),NumberStyles.Number,CultureInfo.CurrentCulture,out result))throw new ArgumentException(label+" alanı sayı olmalı.");return result;
    }

    /// <summary>
    /// Turns every grid row into a `DocumentLine` and writes each line's net, VAT and total back
    /// into columns 8–10. One invalid row throws, and no list is returned.
    /// </summary>
    List<DocumentLine> ReadDocumentLines(DataGridView grid)
    {
        // Cell indexes follow the editor layout: 0 is the hidden item id, 3–6 are the numeric
        // inputs and 7 is the "tax included" checkbox. The row's `Tag` holds the serial/lot
        // selection and passes through `WireJson.Clone`. Quantity must be greater than 0 and at
        // most 1,000,000, and price must be between 0 and 100,000,000.
        List < DocumentLine > list = new List<DocumentLine>(); foreach(DataGridViewRow r in grid.Rows){DocumentLine line=new DocumentLine{Tracking=WireJson.Clone<TraceSelection>(r.Tag as TraceSelection),Item=Convert.ToString(r.Cells[0].Value),Qty=ReadDecimal(r.Cells[3].Value,"Miktar"),Price=ReadDecimal(r.Cells[4].Value,"Birim fiyat"),Discount=ReadDecimal(r.Cells[5].Value,"İndirim"),VatRate=ReadDecimal(r.Cells[6].Value,"KDV oranı"),TaxIncluded=Convert.ToBoolean(r.Cells[7].Value)};if(line.Qty<=0||line.Qty>1000000||line.Price<0||line.Price>100000000)throw new ArgumentException("Miktar pozitif ve fiyat geçerli olmalı.");r.Cells[8].Value=line.Tax.Net;r.Cells[9].Value=line.Tax.Vat;r.Cells[10].Value=line.Total;list.Add(line);} return list;
    }

    /// <summary>
    /// Opens a modal editor for one purchase or sales document and saves it locally or through
    /// `remote`.
    /// </summary>
    void DocumentEditor(string menu)
    {
        // Only the "Satış belgeleri" menu gives a sales document, and any other menu value opens a
        // purchase. The form is disposed in the `finally` block even if building the editor
        // throws.
        string type = menu == "Satış belgeleri" ? "Satış" : "Alış"; Action deleted=null; var d=new Form{Text=type+" belgesi / Yerel kayıt",Size=new Size(1200,860),MinimumSize=new Size(1050,740),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg};try{
        // The six layout rows are: title, header fields, barcode strip (filled by
        // `InstallDocumentBarcode`), line buttons, the grid taking the remaining height, and the
        // summary.
        var main=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(18)};main.RowStyles.Add(new RowStyle(SizeType.Absolute,48));main.RowStyles.Add(new RowStyle(SizeType.Absolute,180));main.RowStyles.Add(new RowStyle(SizeType.Absolute,56));main.RowStyles.Add(new RowStyle(SizeType.Absolute,66));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,155));main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));d.Controls.Add(main);EditorKeys(d);
        main.Controls.Add(new Label{Text=type+" belgesi  /  Üst bilgiler · Ürün satırları · Toplamlar",Dock=DockStyle.Fill,Font=new Font("Segoe UI Semibold",19),ForeColor=ink},0,0);
        var headers=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,BackColor=Color.White};for(int i=0;i<3;i++)headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33F));for(int i=0;i<2;i++)headers.RowStyles.Add(new RowStyle(SizeType.Percent,50));main.Controls.Add(headers,0,1);
        // The default number is a type prefix plus a timestamp down to milliseconds, and the user
        // can edit it.
        var number=new TextBox{Text=(type=="Satış"?"SAT-":"ALI-")+DateTime.Now.ToString("yyyyMMddHHmmssfff"),MaxLength=50};
        // Setting `MaxDate` to today stops documents from being dated in the future.
        var date=new TurkishDateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Value=DateTime.Today,MaxDate=DateTime.Today};
        // When there are no parties, nothing is selected, and saving fails on the null
        // `SelectedItem`; the save handler catches the error and shows it.
        var party=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};party.Items.AddRange(data.Parties.Select(x=>x.Id+" | "+x.Name).ToArray());if(party.Items.Count>0)party.SelectedIndex=0;
        // Index 0 stands for no depot and is saved as null.
        var depot=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};depot.Items.AddRange(DepotOptions());depot.SelectedIndex=0;
        var note=new TextBox{MaxLength=1000};
        var mode=new TextBox{Text="Açık hesap / tahsilat-ödeme ayrı"};mode.ReadOnly=true;
        // `controls` and `labels` are parallel arrays, so their positions must stay aligned.
        Control[] controls={number,date,party,depot,note,mode};string[] labels={"Belge numarası *","Belge tarihi","Cari hesap *",type=="Satış"?"Çıkış deposu":"Giriş deposu","Belge açıklaması","Çalışma şekli"};
        // Places six cells into the 3×2 header grid, using `i%3` as the column and `i/3` as the
        // row.
        for(int i=0;i<controls.Length;i++)
        {
            var cell=new Panel{Dock=DockStyle.Fill,Padding=new Padding(10)};controls[i].Dock=DockStyle.Top;cell.Controls.Add(controls[i]);
            // The label is added after its control, so with both docked to the top the label sits
            // above the field.
            cell.Controls.Add(new Label{Text=labels[i],Dock=DockStyle.Top,Height=24,ForeColor=ink});headers.Controls.Add(cell,i%3,i/3);
        }
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,12,0,0)};main.Controls.Add(buttons,0,3);
        var choose=new ComboBox{Width=390,DropDownStyle=ComboBoxStyle.DropDownList};choose.Items.AddRange(data.Items.Select(x=>x.Id+" | "+x.Name).ToArray());if(choose.Items.Count>0)choose.SelectedIndex=0;buttons.Controls.Add(choose);
        var g=Table(new[]{"ID","Stok / ürün","Birim","Miktar","Birim fiyat (₺)","İndirim %","KDV %","Dahil?","Matrah","KDV","Genel toplam"},250);
        // Column 7 is replaced with a checkbox column. The remaining columns from 3 to 10 are
        // typed as decimal and shown with tr-TR two-decimal formatting, except quantity, which
        // shows up to three decimals.
        g.Dock=DockStyle.Fill;g.ReadOnly=false;g.Columns[0].Visible=false;g.Columns[1].ReadOnly=g.Columns[2].ReadOnly=g.Columns[8].ReadOnly=g.Columns[9].ReadOnly=g.Columns[10].ReadOnly=true;g.Columns.RemoveAt(7);g.Columns.Insert(7,new DataGridViewCheckBoxColumn{Name="Dahil?",HeaderText="Dahil?"});for(int i=3;i<=10;i++)if(i!=7){g.Columns[i].ValueType=typeof(decimal);g.Columns[i].DefaultCellStyle.Format="N2";g.Columns[i].DefaultCellStyle.FormatProvider=CultureInfo.GetCultureInfo("tr-TR");}g.Columns[3].DefaultCellStyle.Format="0.###";
        main.Controls.Add(g,0,4);
        // Invalid numeric input shows a message instead of raising the grid's default exception.
        g.DataError+=(s,e)=>{e.ThrowException=false;MessageBox.Show("Sayısal alanlara geçerli değer girin.");};
        var summaryPanel=new Panel{Dock=DockStyle.Fill};main.Controls.Add(summaryPanel,0,5);var summary=new Label{Dock=DockStyle.Top,Height=55,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI Semibold",13),ForeColor=teal};summaryPanel.Controls.Add(summary);summaryPanel.Controls.Add(new Label{Text="Matrah ve KDV hesaplanır. Resmî fatura/e-belge değildir. Kaydetmeden stok ve cari değişmez.",Location=new Point(8,60),AutoSize=true,ForeColor=ink,Font=new Font("Segoe UI",9)});
        var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};summaryPanel.Controls.Add(bottom);
        // Writing cells 8–10 fires `CellValueChanged`, which calls `totals` again. The
        // `updatingTotals` flag stops that recursion. Each row's own figures come from
        // `DocumentTotal` over just that row's line.
        bool updatingTotals=false;Action totals=()=>{if(updatingTotals)return;updatingTotals=true;try{DocTotal t=data.DocumentTotal(ReadDocumentLines(g));foreach(DataGridViewRow row in g.Rows){var pair=data.DocumentTotal(new[]{ReadDocumentLines(g)[row.Index]});row.Cells[8].Value=pair.Net;row.Cells[9].Value=pair.Vat;row.Cells[10].Value=pair.Net+pair.Vat;}
            // If any row is invalid, the error text replaces the summary and nothing propagates.
            // The flag is always reset in `finally`.
            summary.Text="Matrah: "+t.Net.ToString("N2")+" TL   KDV: "+t.Vat.ToString("N2")+" TL   GENEL: "+(t.Net+t.Vat).ToString("N2")+" TL";}catch(Exception x){summary.Text=x.Message;}finally{updatingTotals=false;}};
        g.CellValueChanged+=(s,e)=>totals();g.CellEndEdit+=(s,e)=>totals();
        // The price is taken from the item card, using the sale price for sales and the purchase
        // price for purchases.
        buttons.Controls.Add(Btn("＋ Ürün satırı",()=>{var item=data.Items.SelectedByCode(choose.SelectedItem as string);decimal price=type=="Satış"?item.Price:item.PurchasePrice;var first=g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Convert.ToString(r.Cells[0].Value)==item.Id);
                    // If selecting tracking fails, the error is shown and no row is added.
                    TraceSelection picked=null;try{picked=data.SelectTracking(item.Id,type=="Alış"?"Satın alma":"Satış");}catch(Exception x){MessageBox.Show(x.Message);return;}
                    // A row is merged only when its tracking type equals the new selection's; two
                    // null selections also count as equal. Without a selection the quantity grows
                    // by 1, so 2 becomes 3. New serial/lot lines are copied into the existing
                    // selection. Otherwise a new row is added, with the selection stored in its
                    // `Tag`.
                    if(first!=null&&(first.Tag as TraceSelection)?.TrackingType==picked?.TrackingType){decimal old=ReadDecimal(first.Cells[3].Value,"Miktar"),plus=picked!=null?picked.Lines.Sum(x=>x.Qty):1,q=old+plus;if(q<=1000000&&data.ValidItemQuantity(item.Id,q)){first.Cells[3].Value=q;var oldTraces=first.Tag as TraceSelection;if(picked!=null&&oldTraces!=null&&oldTraces.TrackingType==picked.TrackingType)oldTraces.Lines.AddRange(picked.Lines.Select(x=>new TraceSelectionLine{SerialNo=x.SerialNo,LotNo=x.LotNo,Qty=x.Qty,Dimensions=x.Dimensions,Shelf=x.Shelf}));}else MessageBox.Show("Miktar ve aynı stokun toplamı en fazla 1.000.000 olmalıdır.");}else{int i=g.Rows.Add(item.Id,item.Name,item.Unit??"Adet",picked!=null?picked.Lines.Sum(x=>x.Qty):1,price,0,item.VatRate,item.TaxIncluded,0,0,0);g.Rows[i].Tag=picked;}totals();},true));
        // A new selection replaces the current row's `Tag` and sets its quantity to the sum of the
        // selected lines. It also resets the price to the card price, which overwrites any manual
        // price. Cancelling the selection leaves the row unchanged.
        var pickTrace=Btn("Seri / lot seç",()=>{if(g.CurrentRow==null)return;string id=Convert.ToString(g.CurrentRow.Cells[0].Value);var item=data.Items.Single(x=>x.Id==id);var selected=data.SelectTracking(id,type=="Alış"?"Satın alma":"Satış");if(selected!=null){g.CurrentRow.Tag=selected;g.CurrentRow.Cells[3].Value=selected.Lines.Sum(x=>x.Qty);decimal p=type=="Satış"?item.Price:item.PurchasePrice;g.CurrentRow.Cells[4].Value=p;totals();}});buttons.Controls.Add(pickTrace);Action removeRow=()=>{if(g.CurrentRow!=null){g.Rows.Remove(g.CurrentRow);totals();}};buttons.Controls.Add(Btn("Satırı kaldır",removeRow));
        // The save button is disabled while saving to block a second click, and its earlier state
        // is restored in `finally`. Party and depot ids are the text before "|". A null result
        // leaves the dialog open, and a successful save shows the net and gross totals and then
        // closes the dialog.
        bottom.Controls.Add(Btn("Vazgeç",deleted??=d.Close));Button save=null;save=Btn("Belgeyi kaydet",()=>{try{var originalCancel=save.Enabled;if(!originalCancel)return;save.Enabled=false;try{List<DocumentLine> lines=ReadDocumentLines(g);DocumentRecord saved=remote==null?Save(()=>data.SaveDocument(new DocumentRecord{Type=type,Number=number.Text,Date=date.Value,Party=party.SelectedItem.ToString().Split('|')[0].Trim(),Depot=depot.SelectedIndex==0?null:depot.SelectedItem.ToString().Split('|')[0].Trim(),Note=note.Text,Lines=lines})):remote.Require(new ApiRequest{Op="save-document",DocumentType=type,Record=new DocumentRecord{Type=type,Number=number.Text,Date=date.Value,Party=party.SelectedItem.ToString().Split('|')[0].Trim(),Depot=depot.SelectedIndex==0?null:depot.SelectedItem.ToString().Split('|')[0].Trim(),Note=note.Text,Lines=lines}}).Document;if(saved==null)return;MessageBox.Show(type+" belgesi kaydedildi.\n"+saved.Id+" / "+saved.Number+"\nNet KDV hariç ana belge: "+saved.Total.ToString("₺#,0.00")+"\nBelge toplamı KDV dahil: "+saved.GrossTotal.ToString("₺#,0.00"),"Belge kaydı");d.Close();}finally{save.Enabled=originalCancel;}}catch(Exception x){MessageBox.Show(x.Message);}},true);save.MinimumSize=new Size(175,42);bottom.Controls.Add(save);
        // Installed after `totals` is defined, because the scan callback calls it.
        InstallDocumentBarcode(d,main,g,type,totals);
        // Fills the computed columns for any starting rows before the modal dialog opens.
        totals();d.ShowDialog(this);
        }finally{if(d!=null)d.Dispose();}
    }

    /// <summary>
    /// Local mode can always read history; with `remote` set, only the listed roles can.
    /// </summary>
    bool CanReadHistory { get { return remote == null || new[]{"Yönetici","İşlem görevlisi","Salt okunur","Muhasebe"}.Contains(remote.Role); } }

    bool HistoryAccess()
    {
        // When access is denied, opens a page that explains this and returns false, so callers
        // stop.
        if(CanReadHistory)return true; var p=Page("Belge işlem geçmişi"); p.Controls.Add(L("Belge beyanı, tahsilat/ödeme ve iade alanlarını görme yetkiniz bulunmuyor.",14));return false;
    }

    /// <summary>
    /// Lists documents that match the search text, the date range and the cancelled flag, and opens
    /// or exports them.
    /// </summary>
    void DocumentHistoryList()
    {
        if(!HistoryAccess())return;var p=Page("Belge işlem geçmişi");p.Controls.Add(L("Mali belgeleri arayın, seçin ve etkin durum, ilk belge, iade ile geçmiş olayları kanıt zinciriyle aynı anda inceleyin.",12));var search=Field(p,"Belge no, kimlik veya cari ara","");search.Name="historySearch";var filters=new FlowLayoutPanel{Width=1000,Height=45};var from=new TurkishDateTimePicker{Width=200,Value=DateTime.Today.AddYears(-1)};var to=new TurkishDateTimePicker{Width=200,Value=DateTime.Today};var cancelled=new CheckBox{Text="İptal belgeler dahil",Checked=true,AutoSize=true};filters.Controls.Add(from);filters.Controls.Add(to);filters.Controls.Add(cancelled);p.Controls.Add(filters);var g=Table(new[]{"Belge kimliği","Tarih","Tür","Belge no","Cari","İlk tutar","Etkin tutar","Açık tutar","Durum"},350);g.Name="documentHistoryList";p.Controls.Add(g);var info=L("",10);p.Controls.Add(info);
        // Results come from the `document-list` request when `remote` is set; a null result from
        // it gives an empty list. Otherwise they come from the local search. Duplicate keys are
        // skipped only for remote results.
        Action fill=()=>{g.Rows.Clear();foreach(var r in remote?.Require(new ApiRequest{Op="document-list",Term=search.Text,FromDate=from.Value,ToDate=to.Value,IncludeCancelled=cancelled.Checked}).Documents??(remote==null?data.FindDocumentHistory(search.Text,from.Value,to.Value,cancelled.Checked):new List<DocumentListItem>()))if(remote==null||g.Rows.Cast<DataGridViewRow>().All(x=>(string)x.Cells[0].Value!=r.Key))g.Rows.Add(r.Key,r.Date.ToString("dd.MM.yyyy"),r.Type,r.Number,r.PartyName,r.OriginalGross,r.ActiveGross,r.Open,r.Cancelled?"İptal":"Kayıtlı");
            // The open total sums column 7 of the rows shown.
            var totalOpen=g.Rows.Cast<DataGridViewRow>().Sum(r=>Convert.ToDecimal(r.Cells[7].Value));info.Text="En fazla 750 belge gösterilir. Listelenen açık toplam: "+totalOpen.ToString("₺#,0.00");};
        // Every filter change reruns the query, and `fill` also runs once at startup.
        search.TextChanged+=(s,e)=>fill();from.ValueChanged+=(s,e)=>fill();to.ValueChanged+=(s,e)=>fill();cancelled.CheckedChanged+=(s,e)=>fill();fill();RememberText("document-history",search);
        p.Controls.Add(Btn("Seçili belgenin işlem geçmişi",()=>{if(g.CurrentRow!=null)ShowDocumentHistory(g.CurrentRow.Cells[0].Value.ToString());},true));
        // Writes a header row followed by all rows, separated by semicolons, as UTF-8.
        p.Controls.Add(Btn("CSV belge listesi",()=>{var sd=new SaveFileDialog{FileName="belge-listesi-"+DateTime.Today.ToString("yyyyMMdd")+".csv",Filter="CSV|*.csv"};if(sd.ShowDialog()==DialogResult.OK)File.WriteAllLines(sd.FileName,new[]{string.Join(";",g.Columns.Cast<DataGridViewColumn>().Select(c=>data.EscapeCsvCell(c.HeaderText)))}.Concat(g.Rows.Cast<DataGridViewRow>().Select(r=>string.Join(";",r.Cells.Cast<DataGridViewCell>().Select(c=>data.EscapeCsvCell(c.Value))))),Encoding.UTF8);}));
    }

    /// <summary>
    /// Resolves a movement reference to its linked purchase/sales documents and opens the history
    /// of one of them.
    /// </summary>
    void OpenDocumentHistory(string reference)
    {
        // No linked document throws and shows a message, and exactly one opens directly. With
        // several, a chooser lists each key with its number and party, and the selected index maps
        // back into `keys`.
        if(!HistoryAccess())return; try{var keys=data.HistoryDocumentKeys(reference);if(keys.Count==0)throw new ArgumentException("Bu harekete bağlı alış/satış belgesi yok.");if(keys.Count==1){ShowDocumentHistory(keys[0]);return;}using(var dialog=Editor("Ödemenin bağlı olduğu belgeyi seçin")){var p=Flow(dialog,true);p.Controls.Add(L("Bu kayıt birden çok alış/satış belgesine bağlıdır. Geçmişini açmak istediğiniz belgeyi seçin.",12));var list=Select(p,"Bağlı belge",keys.Select(k=>{var d=data.GetDocumentHistory(k);return k+" | "+d.Number+" / "+d.PartyName;}).ToArray());p.Controls.Add(Btn("Geçmişi aç",()=>ShowDocumentHistory(keys[list.SelectedIndex]),true));dialog.ShowDialog(this);}}catch(Exception x){MessageBox.Show(x.Message,"Belge geçmişi");}
    }

    /// <summary>
    /// Loads a document's history from the remote or local source and draws it, or shows an error
    /// page with a retry button.
    /// </summary>
    void ShowDocumentHistory(string key)
    {
        if(!HistoryAccess())return;
        try{
            // A null result is turned into an exception so it reaches the same error page.
            DocumentHistoryResult h=remote==null?data.GetDocumentHistory(key):remote.Require(new ApiRequest{Op="document-history",HistoryKey=key}).History;if(h==null)throw new InvalidOperationException("Belge geçmişi alınamadı.");RenderDocumentHistory(h);
        }catch(Exception x){
            // Stores the key in the selected tab's `Tag`, and "Yeniden dene" repeats the whole
            // load.
            var p=Page("Belge geçmişi alınamadı");if(tabs!=null&&tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new HistoryPageReference{Key=key};p.Controls.Add(L("Geçmiş yüklenemedi. Mali kayıt değiştirilmedi.\n"+x.Message,12));p.Controls.Add(Btn("Yeniden dene",()=>ShowDocumentHistory(key),true));p.Controls.Add(Btn("Belge listesine dön",DocumentHistoryList));
        }
    }

    /// <summary>
    /// Draws the history page: summary amounts, an event grid and export buttons.
    /// </summary>
    void RenderDocumentHistory(DocumentHistoryResult h)
    {
        // Stores the document key in the selected tab's `Tag`, the same way the error page does.
        if(!HistoryAccess())return;var p=Page("Geçmiş / "+h.Number);if(tabs!=null&&tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new HistoryPageReference{Key=h.Key};p.Controls.Add(L(h.Kind+" / "+h.PartyName+" / "+(h.Cancelled?"İptal":"Kayıtlı"),15));p.Controls.Add(L("İlk belge: "+h.OriginalGross.ToString("N2")+" TL · Etkin: "+h.ActiveGross.ToString("N2")+" · İade: "+h.Returned.ToString("N2")+"\nEtkin mahsup: "+h.Allocated.ToString("N2")+" · Geri ödeme: "+h.Refunded.ToString("N2")+" · Açık tutar: "+h.Open.ToString("N2")+" TL",13));
        // Column 0 keeps the event id hidden. The CSV skips that first cell so each row matches
        // its eight-column header. The report file goes to the temp folder, with '/' in the number
        // replaced so the file name is valid.
        var g=Table(new[]{"Olay kimliği","Zaman","İşlem","Kaynak kayıt","İşlem tutarı","Bu belgeye aktif mahsup","Durum","Kaydedilen kullanıcı","Açıklama"},420);g.Name="documentHistoryEvents";g.Columns[0].Visible=false;g.Columns[1].FillWeight=110;g.Columns[2].FillWeight=150;g.Columns[3].FillWeight=70;g.Columns[4].FillWeight=80;g.Columns[5].FillWeight=110;g.Columns[6].FillWeight=65;g.Columns[7].FillWeight=70;g.Columns[8].FillWeight=240;foreach(var e in h.Events)g.Rows.Add(e.Id,DocumentHistoryResult.Local(e.Date).ToString("dd.MM.yyyy HH:mm"),e.Kind,e.Source,e.Amount,e.AppliedToDocument,e.Cancelled?"İptal":"Kayıtlı",e.Actor??"—",e.Detail);p.Controls.Add(g);p.Controls.Add(L("",10));p.Controls.Add(Btn("Geçmişi önizle / yazdır",()=>NamedReport(LoadDocumentHistory(h),h.Number+" belge geçmişi raporu",Path.Combine(Path.GetTempPath(),"BelgeGecmisi-"+h.Number.Replace('/','-')+"-"+DateTime.Now.ToString("yyyyMMddHHmmss")+".htm"),"Belge geçmişi önizleme","documentHistoryReportPreview")));p.Controls.Add(Btn("CSV işlem geçmişi",()=>{var sd=new SaveFileDialog{FileName=h.Number.Replace('/','-')+"-gecmis.csv",Filter="CSV|*.csv"};if(sd.ShowDialog()==DialogResult.OK)File.WriteAllLines(sd.FileName,new[]{string.Join(";","Zaman","İşlem","Kaynak kayıt","İşlem tutarı","Bu belgeye aktif mahsup","Durum","Kaydedilen kullanıcı","Açıklama")}.Concat(g.Rows.Cast<DataGridViewRow>().Select(r=>string.Join(";",r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c=>data.EscapeCsvCell(c.Value))))),Encoding.UTF8);}));p.Controls.Add(Btn("Cari hesap ekstresi",()=>FinanceList("Cari hesap ekstresi",data.Parties.Where(x=>x.Name==h.PartyName).Select(x=>x.Id).FirstOrDefault())));p.Controls.Add(Btn("Belge listesine dön",DocumentHistoryList));
    }

}
