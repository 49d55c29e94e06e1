/*
 * Builds the modal dialogs and full-page grid views for stock counts, lot/serial tracking, sales
 * request/quote/order documents, a VAT calculator and service steps. Each screen builds its
 * controls through shared helpers and captures them in closures, which read the current values
 * only when a button fires. Writes go through Commit with a delegate that mutates data. When
 * Commit returns true, the dialog closes and a page is rebuilt with Clear plus new controls on f.
 * Trace returns such a reader closure, and the stock count, grid-row and order-fulfilment screens
 * all use it to collect lot and serial input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

partial class App : Form
{
/// <summary>
/// Opens a dialog that sets an item's stock in one warehouse to a counted total. The item lookup
/// uses First, so an unknown id throws before any UI is built.
/// </summary>
void StockCount(string id) {
 ItemCard item=data.Items.First(x=>x.Id==id);
 using(Form d=Editor("Sayım ve düzeltme",520,430)){
 var lay=Flow(d);
 lay.Controls.Add(L("Stok, hareketleri bozulmadan seçili depoda sayılan miktara getirilir; önceki miktar izden okunur.",16));
 lay.Controls.Add(L(item.Name,13)); lay.Controls.Add(L("Depo",9));
 var depot=Combo();foreach(var w in data.Warehouses)depot.Items.Add(w.Id+" | "+w.Name);if(data.Warehouses.Count>0)depot.SelectedIndex=0;lay.Controls.Add(depot);
 // With no warehouses nothing is selected, so the recorded quantity starts at 0 instead of
 // querying Stock.
 decimal expected=depot.SelectedIndex<0?0:data.Stock(id,Key(depot));Label current=L("Kayıtlı stok: 0",9);lay.Controls.Add(current);
 NumericUpDown target=D(0,999999,expected); Label difference=L("Yeni toplam: 0",10);
 // Shows the signed difference between the counted and recorded quantity. For example, recorded 12
 // and counted 15 shows "+3", and counted 10 shows "-2". Only positive values get an explicit plus
 // sign.
 Action render=delegate{current.Text="Kayıtlı stok: "+expected.ToString("0.###")+" "+(item.Unit??"Adet");decimal fark=target.Value-expected;difference.Text="Yeni toplam: "+target.Value.ToString("0.###")+" · İşlenecek fark: "+(fark>0?"+":"")+fark.ToString("0.###");};
 lay.Controls.Add(L("Sayılan yeni toplam",9)); lay.Controls.Add(target); lay.Controls.Add(difference);
 lay.Controls.Add(L("Gerekçe (örnek: Fiziki sayım)",9)); var note=T("");note.Text="Sayım düzeltmesi";lay.Controls.Add(note);
 var trace=Trace(lay);
 // Changing the warehouse reloads the recorded quantity and moves the counter to it, capped at the
 // control's maximum. Setting Value raises ValueChanged, so render runs there and then once more
 // here.
 depot.SelectedIndexChanged+=delegate{expected=data.Stock(id,Key(depot));target.Value=Math.Min(target.Maximum,expected);render();};target.ValueChanged+=delegate{render();};
 lay.Controls.Add(Btn("Sayımı işle",delegate{
  // Returns silently unless the current role equals the required role string. The previous
  // quantity is taken from expected at click time, so the trail records the value that was on
  // screen.
  if(CurrentTradeRole!="Yönetici")return; string warehouse=Key(depot);string reason=note.Text;decimal counted=target.Value,before=expected;var selection=trace();
  // Without a remote connection the actor is recorded with a fixed local label. After a successful
  // commit the stock page is rebuilt.
  if(Commit(delegate{data.SetStockCount(id,warehouse,before,counted,reason,remote==null?"Yerel yönetici":remote.Name,selection);})){d.Close();ProStock();}
 },true));render();d.ShowDialog(this);
 }
}

/// <summary>
/// Adds lot and serial inputs to the panel and returns a closure that reads them later. Call the
/// closure while the dialog's controls still exist.
/// </summary>
Func<TraceSelection> Trace(FlowLayoutPanel lay) {
 lay.Controls.Add(L("Girilirse hareket bu kimliğe bağlanır",9));
 var lot=T("");lay.Controls.Add(L("Lot (boşsa hareket lotsuz işlenir)",9));lay.Controls.Add(lot);
 var serials=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Height=76,BackColor=Theme.Input,ForeColor=Theme.Text,Font=new Font("Segoe UI",9)};lay.Controls.Add(L("Seri numaraları (her satıra bir kayıt)",9));lay.Controls.Add(serials);
 // Serials are split on CR and LF, trimmed, and blank lines dropped. For example, "A1\r\n\r\n  B2
 // " yields ["A1","B2"]. A blank lot together with no serials gives null, meaning no tracking. A
 // blank lot with serials gives a selection whose Lot is null.
 return delegate{string[] ser=serials.Text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);var list=ser.Select(x=>x.Trim()).Where(x=>x.Length>0).ToList();if(string.IsNullOrWhiteSpace(lot.Text)&&list.Count==0)return null;return new TraceSelection{Lot=string.IsNullOrWhiteSpace(lot.Text)?null:lot.Text.Trim(),Serials=list};};
}

/// <summary>
/// Stores a lot/serial choice on a grid row's Tag. Closing the dialog without the button leaves the
/// earlier Tag unchanged.
/// </summary>
void RowTrace(DataGridViewRow row) {
 using(Form d=Editor("Lot / seri seçimi")){
  var lay=Flow(d,true);
  Func<TraceSelection> selected=Trace(lay);
  lay.Controls.Add(Btn("Seçimi kaydet",delegate{
   row.Tag=selected();
   TraceSelection s=row.Tag as TraceSelection;
   // The tooltip prefers the lot when one is set and otherwise shows the serial count. A null
   // selection gets the "not selected" text.
   row.Cells[0].ToolTipText=s==null?"Takip seçilmedi":!string.IsNullOrEmpty(s.Lot)?"Lot: "+s.Lot:"Seri adedi: "+s.Serials.Count;
   d.Close();
  },true));
  d.ShowDialog(this);
 }
}

/// <summary>
/// Lists every traced stock balance with its quality state. The toolbar acts on the current row,
/// reading cell 0 as the item id and cell 3 as the lot/serial key.
/// </summary>
void LegacyTrackingPage() {
 Clear();
 f.Controls.Add(Title("Seri / lot stok görünümü",21,19));
 DataGridView g=Table("ID|Ürün|Takip|Seri/Lot|Kalite|Miktar",980);
 // Each TraceStock row must refer to an existing item, because the lookup uses First.
 foreach(TraceStockRow row in data.TraceStock()){ItemCard item=data.Items.First(x=>x.Id==row.Item);g.Rows.Add(new object[]{row.Item,item.Name,Tracking(item),row.Key,data.QualityBlocked(row.Item,row.Key)?"Bloke":"Serbest",Num(row.Qty)});}
 f.Controls.Add(g);
 var bar=Flow(f);
 bar.Controls.Add(Btn("Seri/Lot geçmişi",delegate{if(g.CurrentRow!=null)TraceHistory((string)g.CurrentRow.Cells[0].Value,(string)g.CurrentRow.Cells[3].Value);},true));
 bar.Controls.Add(Btn("Kalite ve bloke",delegate{
  if(g.CurrentRow==null)return;
  // The blocked state is read fresh from data, not from the grid text. The dialog title and button
  // text therefore match the actual state.
  string item=(string)g.CurrentRow.Cells[0].Value;string key=(string)g.CurrentRow.Cells[3].Value;bool blocked=data.QualityBlocked(item,key);
  using(Form d=Editor(blocked?"Kalite serbest bırakma":"Kalite blokesine al")){
   var lay=Flow(d,true);
   lay.Controls.Add(L(data.Items.First(x=>x.Id==item).Name+" / "+key,15));
   var reason=Field(lay,"Gerekçe (en az beş karakter)","");
   // Passing !blocked toggles the state: a blocked key is released and a free key is blocked. On
   // success the tracking page is rebuilt.
   lay.Controls.Add(Btn(blocked?"Serbest bırak":"Blokeyi kaydet",delegate{if(Commit(delegate{data.SetQuality(item,key,!blocked,reason.Text);})){d.Close();TrackingPage();}},true));
   d.ShowDialog(this);
  }
 },false));
 bar.Controls.Add(Btn("Görünen izleri dışa aktar",delegate{ExportGrid(g,"seri-lot-stok");},false));
 bar.Controls.Add(Btn("Seri / lot ara",TraceSearch,false));
 bar.Controls.Add(Btn("Takip yöntemi",TrackingModeEditor,false));
}

void TrackingModeEditor() {
 using(Form d=Editor("Takip yöntemi")){
  var lay=Flow(d,true);
  ComboBox item=Items(d);lay.Controls.Add(L("Ürün",9));lay.Controls.Add(item);
  // The chosen mode text is passed to SetTracking as-is, and the first option is preselected.
  ComboBox mode=Combo();mode.Items.AddRange(new[]{"Yok","Lot","Seri"});mode.SelectedIndex=0;lay.Controls.Add(L("Takip yöntemi",9));lay.Controls.Add(mode);
  lay.Controls.Add(Btn("Kaydet",delegate{if(Commit(delegate{data.SetTracking(Key(item),mode.Text);})){d.Close();TrackingPage();}},true));
  d.ShowDialog(this);
 }
}

/// <summary>
/// Looks up a lot/serial key for one item and opens its history only if at least one entry carries
/// it.
/// </summary>
void TraceSearch() {
 using(Form d=Editor("Seri/Lot geçmişi")){
  var lay=Flow(d,true);
  ComboBox item=Items(d);lay.Controls.Add(L("Ürün",9));lay.Controls.Add(item);
  TextBox key=Field(lay,"Aranacak seri/lot anahtarı","");
  lay.Controls.Add(Btn("Ara",delegate{
   string code=Key(item);string identity=key.Text.Trim();
   // && binds tighter than ||, so an entry matches when the item is its product with the key in
   // Tracking, or the item is its material with the key in MaterialTracking. The history page uses
   // the same test.
   if(!data.Entries.Any(x=>x.Item==code&&HasTrace(x.Tracking,identity)||x.Material==code&&HasTrace(x.MaterialTracking,identity))){MessageBox.Show("Bu kimliğe ait hareket bulunamadı.");}
   else{d.Close();TraceHistory(code,identity);}
  },true));
  d.ShowDialog(this);
 }
}

/// <summary>
/// Builds a history page for one item and key. Rows are appended group by group (direct movements,
/// production siblings, quality events, service cards) and are not merged by date.
/// </summary>
void LegacyTraceHistory(string item,string key) {
 Clear();
 f.Controls.Add(Title(data.Items.First(x=>x.Id==item).Name+" · "+key,21,19));
 DataGridView g=Table("Tarih|İşlem|Cari|Miktar|Seri/Lot",980);
 // The traced column shows Tracking when the item is the entry's product and MaterialTracking when
 // it was consumed as material.
 foreach(Entry e in data.Entries.Where(x=>x.Item==item&&HasTrace(x.Tracking,key)||x.Material==item&&HasTrace(x.MaterialTracking,key))) g.Rows.Add(new object[]{e.Date.ToString("dd.MM.yyyy"),e.Type,e.Person,Num(e.Qty),e.Item==item?e.Tracking:e.MaterialTracking});
 // Collects the distinct, non-empty production jobs that touched this key, so the page can follow
 // the key through conversion.
 List<string> jobs=data.Entries.Where(x=>x.Item==item&&HasTrace(x.Tracking,key)||x.Material==item&&HasTrace(x.MaterialTracking,key)).Select(x=>x.ProductionJob).Where(x=>!string.IsNullOrEmpty(x)).Distinct().ToList();
 // Other entries of those jobs are added as conversion rows. Entries carrying the key in either
 // tracking field are skipped so they are not shown twice.
 foreach(Entry e in data.Entries.Where(x=>jobs.Contains(x.ProductionJob))){if(HasTrace(e.Tracking,key)||HasTrace(e.MaterialTracking,key))continue;g.Rows.Add(new object[]{e.Date.ToString("dd.MM.yyyy"),e.Type+" · Üretim dönüşümü",e.Person,Num(e.Qty),e.Tracking});}
 foreach(StockQualityEvent q in data.StockQualityEvents.Where(x=>x.Item==item&&x.Key==key)) g.Rows.Add(new object[]{q.Date.ToString("dd.MM.yyyy"),"Kalite blokesi","Yönetici · "+q.Reason,"",q.Key});
 // Service cards are matched on serial alone, without checking the item.
 foreach(ServiceCard s in Services().Where(x=>x.Serial==key)) g.Rows.Add(new object[]{s.Date.ToString("dd.MM.yyyy"),"Servis / Garanti",s.Cari+" · "+s.Person,"",s.Serial});
 f.Controls.Add(g);
 f.Controls.Add(Btn("← Seri / lot",TrackingPage,false));
 f.Controls.Add(Btn("Dışa aktar",delegate{ExportGrid(g,"kimlik-gecmisi");},false));
}

/// <summary>
/// Recalculates on every input change and once before showing, so the result label is never empty.
/// Mode index 1 tells TaxMath the amount already includes VAT.
/// </summary>
void LegacyTaxCalculator() {
 using(Form d=Editor("KDV hesaplama",420,380)){
  var lay=Flow(d);
  NumericUpDown amount=Money(),rate=D(0,100,20),discount=D(0,100,0);
  ComboBox mode=Combo();mode.Items.AddRange(new[]{"KDV hariç","KDV dahil"});mode.SelectedIndex=0;
  Label result=L("",11);
  lay.Controls.Add(L("Tutar",9));lay.Controls.Add(amount);lay.Controls.Add(L("KDV",9));lay.Controls.Add(rate);lay.Controls.Add(L("İsk.",9));lay.Controls.Add(discount);lay.Controls.Add(mode);lay.Controls.Add(result);
  Action calculate=delegate{TaxResult t=TaxMath.Calculate(amount.Value,discount.Value,rate.Value,mode.SelectedIndex==1);result.Text="Matrah: "+t.Net.ToString("N2")+" ₺\nKDV: "+t.Vat.ToString("N2")+" ₺\nGenel toplam: "+t.Gross.ToString("N2")+" ₺";};
  amount.ValueChanged+=delegate{calculate();};rate.ValueChanged+=delegate{calculate();};discount.ValueChanged+=delegate{calculate();};mode.SelectedIndexChanged+=delegate{calculate();};
  calculate();d.ShowDialog(this);
 }
}

/// <summary>
/// When noteOnly is set, only a note event is added and state is ignored. Otherwise the state
/// change carries the note. The return value is Commit's result.
/// </summary>
bool SaveServiceStep(string id,string state,string note,bool noteOnly) {
 return Commit(delegate{if(noteOnly)data.AddServiceEvent(id,"İşlem notu",note);else data.SetServiceState(id,state,note);});
}

/// <summary>
/// Lists all plans newest first, with a live text filter. The action buttons work on the selected
/// row, found by the id in cell 0.
/// </summary>
void PlanList() {
 Clear();
 Label title=Title("Talep, teklif ve siparişler",21,19);title.Width=Math.Max(360,f.ClientSize.Width-360);f.Controls.Add(title);
 var buttons=Flow(f);buttons.Anchor=AnchorStyles.Top|AnchorStyles.Right;buttons.Width=300;buttons.Height=68;
 buttons.Controls.Add(Btn("Yeni belge",delegate{PlanEditor(null);},true));
 var search=T();search.Width=180;buttons.Controls.Add(search);
 f.Controls.Add(buttons);
 var g=Table("ID|No|Belge|Aşama|Tarih|Cari|Durum|Toplam",980,null,AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right);f.Controls.Add(g);
 // Filters on number, note and party name, case-insensitively under the current culture. An empty
 // search matches every plan, because IndexOf of an empty string returns 0. A plan whose party is
 // missing throws in the First lookup.
 Action fill=delegate{g.Rows.Clear();foreach(TradePlan p in data.Plans.Where(x=>(x.Number+" "+x.Note+" "+data.Parties.First(c=>c.Id==x.Party).Name).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0).OrderByDescending(x=>x.CreatedUtc))g.Rows.Add(new object[]{p.Id,p.Number,p.Kind,p.Stage,BusinessData.BusinessDay(p.Date).ToString("dd.MM.yyyy"),data.Parties.First(x=>x.Id==p.Party).Name,data.PlanStatus(p),p.Lines.Sum(x=>x.Document(x.Qty).Total).ToString("N2")});};
 Func<TradePlan> selected=delegate{return g.CurrentRow==null?null:data.Plans.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value);};
 search.TextChanged+=delegate{fill();};
 var bar=Flow(f);
 bar.Controls.Add(L("Belge zinciri: talep → teklif → sipariş; istem/plan → maliyet/üretim → sipariş",10));
 bar.Controls.Add(Btn("Seçili belgeyi aç",delegate{if(selected()!=null)PlanDetails(selected().Id);},true));
 bar.Controls.Add(Btn("Değiştir",delegate{TradePlan p=selected();if(p!=null)PlanEditor(p);},false));
 // && short-circuits, so Commit runs only after the user confirms. The list reloads only when the
 // commit succeeds.
 bar.Controls.Add(Btn("Onayla",delegate{TradePlan p=selected();if(p==null)return;if(MessageBox.Show(p.Number+" onaylanınca satırları sabitlenecek. Onaylansın mı?","Belge onayı",MessageBoxButtons.YesNo)==DialogResult.Yes&&Commit(delegate{data.ApprovePlan(p.Id);}))PlanList();},false));
 bar.Controls.Add(Btn("Dönüştür",delegate{if(selected()!=null)ConvertPlanEditor(selected().Id);},false));
 bar.Controls.Add(Btn("Siparişi gerçekleştir",delegate{if(selected()!=null)FulfillOrderEditor(selected().Id);},false));
 bar.Controls.Add(Btn("Belgeyi iptal et",delegate{TradePlan p=selected();if(p==null)return;if(MessageBox.Show("Plan iptal iziyle saklanacak. Bağlı etkin kayıt varsa işlem durur. Devam?","Plan iptali",MessageBoxButtons.YesNo)==DialogResult.Yes&&Commit(delegate{data.CancelPlan(p.Id);}))PlanList();},false));
 bar.Controls.Add(Btn("Dışa aktar",delegate{ExportGrid(g,"talep-teklif-siparis");},false));
 fill();
}

/// <summary>
/// Shows a plan's lines, its source document if one exists, and the sales entries posted against
/// it.
/// </summary>
void PlanDetails(string id) {
 TradePlan p=data.Plans.First(x=>x.Id==id);Clear();f.Controls.Add(Title(p.Number+" · "+p.Kind,21,19));
 f.Controls.Add(L(p.Stage+" · "+data.Parties.First(x=>x.Id==p.Party).Name+" · "+data.PlanStatus(p),9));
 f.Controls.Add(L(p.Note));
 f.Controls.Add(Btn("← Belgeler",PlanList,false));
 var g=Table("Ürün|Miktar|Birim|Fiyat|İsk.|KDV|Toplam",f.Width-120,null,AnchorStyles.Top);
  g.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;g.Height=Math.Max(300,f.Height-205);
  // Planned lines show their own discount and document total.
  foreach(TradePlanLine l in p.Lines){ItemCard item=data.Items.First(x=>x.Id==l.Item);g.Rows.Add(new object[]{item.Name,l.Qty,item.Unit??"Adet",l.Price.ToString("N2"),l.Discount,l.VatRate,l.Document().Total.ToString("N2")});}
 f.Controls.Add(g);
 TradePlan source=p.Parent==null?null:data.Plans.FirstOrDefault(x=>x.Id==p.Parent);
 if(source!=null){f.Controls.Add(L("Kaynak: "+source.Number+" · "+source.Kind+" · Aşama: "+source.Stage,10));f.Controls.Add(Btn("Kaynak belgeyi aç",delegate{PlanDetails(source.Id);},false));}
 // Posted entries whose OrderId is this plan go into the same grid after the planned lines, with
 // discount shown as 0.
 foreach(Entry e in data.Entries.Where(x=>x.OrderId==p.Id)) g.Rows.Add(new object[]{data.Items.First(x=>x.Id==e.Item).Name,e.Qty,data.Items.First(x=>x.Id==e.Item).Unit??"Adet",e.Unit.ToString("N2"),0,e.Vat,e.Amount.ToString("N2")});
 f.Controls.Add(Btn("Dışa aktar",delegate{ExportGrid(g,"plan-"+p.Number);},false));
 // The last control added is the export button just created, and it is anchored to the top right.
 Control export=f.Controls[f.Controls.Count-1]; export.Anchor=AnchorStyles.Top|AnchorStyles.Right;
}

/// <summary>
/// Creates or edits a plan. For a document derived from another (Parent set), the number and type
/// are locked and new products cannot be added.
/// </summary>
void LegacyPlanEditor(TradePlan existing) {
 using(Form d=Editor(existing==null?"Yeni talep/teklif/sipariş":"Belgeyi düzenle",860,610)){var lay=Flow(d);
 TextBox number=Field(lay,"Belge numarası",existing==null?data.NextDocumentNumber("SIP"):existing.Number);
 if(existing!=null&&existing.Parent!=null)number.ReadOnly=true;
 TradePlan source=existing==null||existing.Parent==null?null:data.Plans.FirstOrDefault(x=>x.Id==existing.Parent);
 if(source!=null)lay.Controls.Add(L("Kaynak: "+source.Number+" · "+source.Kind,9));
 ComboBox kind=Combo();kind.Items.AddRange(new[]{"Satış talebi / istemi","Müşteri teklifi","Müşteri siparişi"});kind.SelectedItem=existing==null?"Müşteri siparişi":existing.Kind;kind.Enabled=!(existing!=null&&existing.Parent!=null);
 lay.Controls.Add(L("Belge tipi",9));lay.Controls.Add(kind);
 ComboBox stage=Combo();stage.Items.AddRange(new[]{"İstem/plan","Maliyet hazırlıyor","Üretimde","Teklif gönderildi","Müşteri siparişi alındı"});stage.SelectedItem=existing==null?"İstem/plan":existing.Stage;lay.Controls.Add(L("Aşama",9));lay.Controls.Add(stage);
 ComboBox party=Party(d,"Müşteri");if(existing!=null)party.SelectedItem=data.PartyRow(existing.Party);lay.Controls.Add(party);
 var choose=Items(d);lay.Controls.Add(choose);
 DataGridView g=Table("ID|Ürün|Birim|Adet|Fiyat|İsk.|KDV|Vergi hariç|KDV tutarı|Tevkifat|Net",800,420);
 // Recalculation errors are swallowed while editing. On save the same parse runs again and any
 // error is shown to the user.
 Action totals=delegate{try{ReadDocumentLines(g);}catch{}};
 // The refreshing flag stops re-entry if totals edits cells that raise CellEndEdit again. Only
 // edits in columns 3 through 7 (quantity, price, discount, VAT rate and the tax-included value
 // written by add) trigger recalculation.
 bool refreshing=false;g.CellEndEdit+=delegate(object s,DataGridViewCellEventArgs e){if(refreshing||e.ColumnIndex<3||e.ColumnIndex>7)return;refreshing=true;try{totals();}finally{refreshing=false;}};
  // The original TradePlanLine is kept in the row Tag so its Id and SourceLine survive editing.
  Action<TradePlanLine> add=delegate(TradePlanLine line){int idx=g.Rows.Add(new object[]{line.Item,data.Items.First(x=>x.Id==line.Item).Name,data.Items.First(x=>x.Id==line.Item).Unit??"Adet",line.Qty,line.Price,line.Discount,line.VatRate,line.TaxIncluded,0m,0m,0m});g.Rows[idx].Tag=line;totals();};
 lay.Controls.Add(L("Belge satırları — seçili ürün gelir/gider belgesiyle aynı TraceSet/TDV kurallarıyla işlenir.",9));lay.Controls.Add(g);
 lay.Controls.Add(Btn("Seçili ürünü ekle",delegate{if(existing!=null&&existing.Parent!=null){MessageBox.Show("Kaynak belge satırları korunur; yeni ürün için ayrı teklif oluşturun.");return;}ItemCard item=data.Items.First(x=>x.Id==Key(choose));add(new TradePlanLine{Id=Guid.NewGuid().ToString("N"),Item=item.Id,Qty=1,Price=kind.SelectedItem.ToString()!="Alış"?item.Price:item.PurchasePrice,VatRate=item.VatRate,TaxIncluded=item.TaxIncluded});},true));
 lay.Controls.Add(Btn("Satırı sil",delegate{if(g.CurrentRow!=null)g.Rows.Remove(g.CurrentRow);},false));
 TextBox note=T();lay.Controls.Add(L("Açıklama ve müşteriye gidecek koşullar",9));lay.Controls.Add(note);
 if(existing!=null){number.Text=existing.Number;note.Text=existing.Note;foreach(TradePlanLine l in existing.Lines)add(l);}
 lay.Controls.Add(Btn("Belgeyi kaydet",delegate{
  // Each parsed line is paired with the grid row at the same index, so ReadDocumentLines must
  // return one line per row in order. Rows without a Tag get a new 32-digit GUID id.
  try{g.EndEdit();var parsed=ReadDocumentLines(g);var lines=new List<TradePlanLine>();for(int i=0;i<parsed.Count;i++){var old=g.Rows[i].Tag as TradePlanLine;DocumentLine l=parsed[i];lines.Add(new TradePlanLine{Id=old==null?Guid.NewGuid().ToString("N"):old.Id,SourceLine=old==null?null:old.SourceLine,Item=l.Item,Qty=l.Qty,Price=l.Price,Discount=l.Discount,VatRate=l.VatRate,TaxIncluded=l.TaxIncluded});}
    // When editing, the stored plan is looked up by id and its number, kind, party, note and lines
    // are replaced inside Commit. A parse error shows a message and leaves the dialog open.
    if(Commit(delegate{if(existing==null)data.CreatePlan(number.Text.Trim(),kind.Text,stage.Text,Key(party),DateTime.Today,note.Text,lines);else{TradePlan p=data.Plans.First(x=>x.Id==existing.Id);p.Number=number.Text.Trim();p.Kind=kind.Text;p.Party=Key(party);p.Note=note.Text;p.Lines=lines;}})){d.Close();PlanList();}
  }catch(Exception ex){MessageBox.Show(ex.Message);}
 },true));totals();d.ShowDialog(this);
 }
}

/// <summary>
/// Converts a plan into a new document number, then opens the new plan in the editor.
/// </summary>
void LegacyConvertPlanEditor(string id) {
 TradePlan p=data.Plans.First(x=>x.Id==id);
 using(Form d=Editor("Satış belgesine dönüştür",440,300)){var lay=Flow(d);lay.Controls.Add(L("Satır bağları, stok rezervasyonu veya iade miktarı kontrol edilerek tek seferlik dönüştürülür.",9));
 lay.Controls.Add(L("Kaynak: "+p.Number+" · "+p.Kind,10));
 var number=Field(lay,"Yeni belge numarası",data.NextDocumentNumber());
 // next is assigned inside the Commit delegate. It is read only after Commit reports success.
 lay.Controls.Add(Btn("Dönüştür",delegate{string next=null;if(Commit(delegate{next=data.ConvertPlan(id,number.Text.Trim()).Id;})){d.Close();PlanList();PlanEditor(data.Plans.First(x=>x.Id==next));}},true));
 d.ShowDialog(this);
 }
}

/// <summary>
/// Records a delivery against an order, one quantity per line with units still due, plus tracking
/// input for tracked items.
/// </summary>
void LegacyFulfillOrderEditor(string id) {
 TradePlan p=data.Plans.First(x=>x.Id==id);
 using(Form d=Editor("Sipariş gerçekleştir",700,500)){FlowLayoutPanel lay=Flow(d);
 TextBox number=Field(lay,"İrsaliye numarası",data.NextDocumentNumber("SAT"));ComboBox depot=Combo();foreach(var w in data.Warehouses)depot.Items.Add(w.Name);if(depot.Items.Count>0)depot.SelectedIndex=0;lay.Controls.Add(L("Çıkış deposu",9));lay.Controls.Add(depot);
 var quantities=new Dictionary<string,NumericUpDown>();var traces=new Dictionary<string,Func<TraceSelection>>();
 // The per-line limit is OrderRemaining plus Delivered. For example, 3 remaining and 2 delivered
 // gives 5, used as both the maximum and the default. Lines with 0 or less are not shown.
 foreach(TradePlanLine line in p.Lines){decimal left=data.OrderRemaining(p,line)+line.Delivered;if(left<=0)continue;ItemCard item=data.Items.First(x=>x.Id==line.Item);lay.Controls.Add(L(item.Name+" · "+Tracking(item),10));var q=D(0,left,left);quantities[line.Id]=q;lay.Controls.Add(L("Bu irsaliyede teslim adedi",9));lay.Controls.Add(q);if(item.UsesTracking)traces[line.Id]=Trace(lay);}
 // Quantities and trace selections are keyed by line id, and the trace closures are run only at
 // save time, where they may return null. PlanList and then PlanDetails run after success, so the
 // details page is what the user sees.
 lay.Controls.Add(Btn("Çıkışı kaydet",delegate{if(Commit(delegate{data.FulfillOrder(id,number.Text.Trim(),DateTime.Today,Key(depot),quantities.ToDictionary(x=>x.Key,x=>x.Value.Value),traces.ToDictionary(x=>x.Key,x=>x.Value()));})){d.Close();PlanList();PlanDetails(id);}},true));d.ShowDialog(this);
 }
}
}
