/*
 * Helper classes behind the App form's list screens and editor dialogs work against the shared
 * owner App and its data. List views rebuild or filter a DataGridView from owner.data, and their
 * row actions read the record id from cell 0 of the current row. Editor forms first validate their
 * controls. They then pass a mutation delegate to owner.Commit or owner.CommitTrade, and they
 * close their dialog and navigate only when that call returns true. Event handlers route through
 * Action fields such as fill, invalidate and filter, which are assigned outside these classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

internal partial class App:Form{
private sealed partial class QuickPartyScope{
public void Save(){
if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("Unvan gerekli.");return;}
// Apply runs as the delegate given to Commit, so the dialog stays open when Commit returns false;
// stay chooses between returning to LiveSale and to Customers.
if(context.owner.Commit(Apply)){host.d.Close();if(context.stay)context.owner.LiveSale();else context.owner.Customers();}
}
public void Apply(){
// New parties get "CR-" plus the first 8 hex digits of a GUID, e.g. "CR-3f2a9c1b"; an edit
// re-finds the stored party by Id, and First throws if it is gone.
if(context.p==null)context.owner.data.Parties.Add(new PartyCard{Id="CR-"+Guid.NewGuid().ToString("N").Substring(0,8),Name=name.Text.Trim(),Phone=phone.Text.Trim(),Type=type.Text});
else{var party=context.owner.data.Parties.First(x=>x.Id==context.p.Id);party.Name=name.Text.Trim();party.Phone=phone.Text.Trim();party.Type=type.Text;}
}
}
private sealed class ItemListView{
public TextBox search;public DataGridView grid;public Action fill;public App owner;
public void Fill(){
grid.Rows.Clear();
// Matching is a case-insensitive substring test on name, a space and barcode, so an empty search
// lists every item. The Id goes in column 0 for the row actions, the two stock columns come from
// Stock with the "Merkez" and "Şube" keys, and a null Condition shows as "Sıfır".
foreach(var item in owner.data.Items.Where(x=>(x.Name+" "+x.Barcode).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0))grid.Rows.Add(item.Id,item.Barcode,item.Name,item.Price.ToString("N2"),owner.data.Stock(item.Id,"Merkez"),owner.data.Stock(item.Id,"Şube"),item.Condition??"Sıfır",item.VatRate);
}
public void OnSearchChanged(object s,EventArgs e)=>fill();
public void Export()=>owner.ExportGrid(grid,"Tablo");
/// <summary>
/// Each row action does nothing when the grid has no current row.
/// </summary>
public void EditCampaign(){if(grid.CurrentRow!=null)owner.CampaignEditor((string)grid.CurrentRow.Cells[0].Value);}
public void EditItem(){if(grid.CurrentRow!=null)owner.ItemEditor(owner.data.Items.First(x=>x.Id==(string)grid.CurrentRow.Cells[0].Value),false);}
public void CountStock(){if(grid.CurrentRow!=null)owner.StockCountEditor((string)grid.CurrentRow.Cells[0].Value);}
public void ShowStockHistory(){if(grid.CurrentRow!=null)owner.StockCountHistory((string)grid.CurrentRow.Cells[0].Value);}
public void PrintLabels(){if(grid.CurrentRow!=null)owner.ProductLabelsPage((string)grid.CurrentRow.Cells[0].Value);}
}
private sealed class ItemEditorState{
public App owner;public ItemCard item;public bool stay;
}
private sealed class ItemDialog{
public Form dialog;
}
private sealed class ItemEditorForm{
public ItemDialog holder;public ItemEditorState state;public TextBox name;public TextBox code;public NumericUpDown price;public NumericUpDown opening;
public void Save(){
// The barcode check compares the trimmed input with stored barcodes but skips the item being
// edited. So saving ST-1 with its own barcode passes, while reusing another item's barcode is
// rejected.
if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(code.Text)||state.owner.data.Items.Any(x=>x.Barcode==code.Text.Trim()&&(state.item==null||x.Id!=state.item.Id))){MessageBox.Show("Ad ve benzersiz barkod gerekli.");return;}
if(state.owner.Commit(()=>{
// Opening is set only for a new item; editing changes name, barcode and price but never Opening.
if(state.item==null)state.owner.data.Items.Add(new ItemCard{Id="ST-"+Guid.NewGuid().ToString("N").Substring(0,8),Name=name.Text.Trim(),Barcode=code.Text.Trim(),Price=price.Value,Opening=opening.Value});
else{var item=state.owner.data.Items.First(x=>x.Id==state.item.Id);item.Name=name.Text.Trim();item.Barcode=code.Text.Trim();item.Price=price.Value;}
})){holder.dialog.Close();if(state.stay)state.owner.LiveSale();else state.owner.ProStock();}
}
}
private sealed class RegisterView{
public string[] types;public TextBox search;public DataGridView grid;public Action fill;public App owner;public string menu;
public void Fill(){
grid.Rows.Clear();
// Only entries whose Type is in types are shown, searched over note (null as ""), id and type,
// newest first.
foreach(var entry in owner.data.Entries.Where(x=>types.Contains(x.Type)&&((x.Note??"")+x.Id+x.Type).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0).OrderByDescending(x=>x.Date)){
var party=owner.data.Parties.FirstOrDefault(x=>x.Id==entry.Party);
var item=owner.data.Items.FirstOrDefault(x=>x.Id==entry.Item);
// The name column prefers the party's name, then the item's name, and falls back to a fixed label
// when neither id resolves.
grid.Rows.Add(entry.Id,entry.Date.ToString("dd.MM.yyyy"),entry.Type,party!=null?party.Name:item!=null?item.Name:"Hesap hareketi",entry.Qty,entry.Amount.ToString("N2"),entry.Cancelled?"İptal":"Kayıtlı");
}
}
public void OnSearchChanged(object s,EventArgs e)=>fill();
public void Export()=>owner.ExportGrid(grid,"Tablo");
public void NewEntry()=>owner.EntryEditor(menu);
public void ShowHistory(){if(grid.CurrentRow!=null)owner.OpenDocumentHistory((string)grid.CurrentRow.Cells[0].Value);}
public void ShowDetails(){
if(grid.CurrentRow==null)return;
var entry=owner.data.Entries.First(x=>x.Id==(string)grid.CurrentRow.Cells[0].Value);
MessageBox.Show(entry.Type+"\n"+entry.Date+"\n"+entry.Note+"\nKaynak: "+entry.From+" → "+entry.To+"\nBorç: "+entry.Debit+"\nAlacak: "+entry.Credit+"\nTutar: "+entry.Amount.ToString("N2"),"Kayıt ayrıntısı");
}
public void CancelSelected(){
if(grid.CurrentRow==null)return;
var id=(string)grid.CurrentRow.Cells[0].Value;
// Types that TradeReview supports are cancelled through CommitTrade with no prompt; other types
// first require a Yes confirmation. Either way Register(menu) reopens the list after success.
if(TradeReview.Supports(owner.data.Entries.First(x=>x.Id==id).Type)){
if(owner.CommitTrade("Kayıt / bağlı hareket iptali",next=>next.Cancel(id)))owner.Register(menu);
}else{
if(MessageBox.Show("Kayıt ve aynı satışa bağlı tahsilat etkileri geri alınacak, iptal izi korunacak. Devam?","İşlem iptali",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
if(owner.Commit(()=>owner.data.Cancel(id)))owner.Register(menu);
}
}
}
private sealed class EntryEditorState{
public App owner;public string menu;
}
private sealed class EntryDialog{
public Form dialog;
}
private sealed class EntryEditorForm{
public EntryDialog holder;public EntryEditorState state;
public ComboBox type;public TurkishDateTimePicker date;public ComboBox party;public ComboBox item;public ComboBox from;public ComboBox to;public ComboBox material;public ComboBox debit;public ComboBox credit;
public NumericUpDown qty;public NumericUpDown price;public NumericUpDown amount;public NumericUpDown matqty;
public ComboBox money;public ComboBox cashAccount;public ComboBox bankAccount;
public Func<TraceSelection> trace;public Func<TraceSelection> materialTrace;public TextBox note;
public void OnTypeChanged(object sender,EventArgs eventArgs){
money.Items.Clear();
// "Kart tahsilatı" switches the money list to the POS options and the default POS key; every other
// type uses the cash options and the default cash key.
money.Items.AddRange(state.owner.FinanceOptions(type.Text=="Kart tahsilatı"?"POS":"Kasa"));
state.owner.ChooseKey(money,type.Text=="Kart tahsilatı"?state.owner.data.DefaultPos:state.owner.data.DefaultCash);
}
public void Save(){
// Numeric controls that were not created (null) post 0, and missing debit/credit boxes post "".
// The Id is a full 32-digit GUID, and the date is truncated to midnight.
var entry=new Entry{Tracking=trace(),MaterialTracking=materialTrace(),Id=Guid.NewGuid().ToString("N"),Date=date.Value.Date,Type=type.Text,FinanceAccount=state.owner.Key(money),CashAccount=state.owner.Key(cashAccount),BankAccount=state.owner.Key(bankAccount),Party=state.owner.Key(party),Item=state.owner.Key(item),Material=state.owner.Key(material),From=state.owner.Key(from),To=state.owner.Key(to),Qty=qty==null?0m:qty.Value,Price=price==null?0m:price.Value,Amount=amount==null?0m:amount.Value,MaterialQty=matqty==null?0m:matqty.Value,Debit=debit==null?"":debit.Text,Credit=credit==null?"":credit.Text,Note=note.Text};
// A supported trade type posts a copy made by WireJson.Clone inside CommitTrade; other types post
// the entry itself through Commit.
if(TradeReview.Supports(entry.Type)?state.owner.CommitTrade("Tahsilat / ödeme / hesap işlemi",next=>next.Post(WireJson.Clone<Entry>(entry))):state.owner.Commit(()=>state.owner.data.Post(entry))){holder.dialog.Close();state.owner.Register(state.menu);}
}
}
private sealed class AccountFilter{
public string account;
/// <summary>
/// Matches and MatchesRow apply the same test: the row's Account equals account.
/// </summary>
public bool Matches(BookRow x)=>x.Account==account;
public bool MatchesRow(BookRow x)=>x.Account==account;
}
private sealed class ServiceListView{
public DataGridView grid;public App owner;
public void Export()=>owner.ExportGrid(grid,"Tablo");
public void EditSelected(){if(grid.CurrentRow!=null)owner.ServiceEditor(owner.data.Services.First(x=>x.Id==(string)grid.CurrentRow.Cells[0].Value));}
}
private sealed class ServicePartyMatch{
public ServiceListView list;public ServiceCard card;
/// <summary>
/// Predicate that picks the party whose Id is the card's Party key.
/// </summary>
public bool IsParty(PartyCard x)=>x.Id==card.Party;
}
private sealed class ServiceEditorState{
public App owner;public ServiceCard card;
}
private sealed class ServiceDialog{
public Form dialog;
}
private sealed class ServiceEditorForm{
public ServiceDialog holder;public ServiceEditorState state;public ComboBox party;public TextBox device;public TextBox serial;public TextBox fault;public ComboBox status;public TextBox note;
public void Save(){
// A Key of "" counts as no customer chosen.
if(state.owner.Key(party)==""||string.IsNullOrWhiteSpace(device.Text)||string.IsNullOrWhiteSpace(fault.Text)){MessageBox.Show("Müşteri, cihaz ve arıza gerekli.");return;}
if(state.owner.Commit(Apply)){holder.dialog.Close();state.owner.Service();}
}
public void Apply(){
// A new card gets an "SRV-" id and the current time; an edit works on the stored card found by Id.
var card=state.card==null?new ServiceCard{Id="SRV-"+Guid.NewGuid().ToString("N").Substring(0,8),Date=DateTime.Now}:state.owner.data.Services.First(x=>x.Id==state.card.Id);
card.Party=state.owner.Key(party);card.Device=device.Text.Trim();card.Serial=serial.Text.Trim();card.Fault=fault.Text.Trim();card.Note=note.Text;
// Once any ServiceCases entry references the card, its status cannot change here and an
// ArgumentException is thrown. This check runs after the other fields have been assigned.
if(state.owner.data.ServiceCases.Any(x=>x.Card==card.Id)&&card.Status!=status.Text)throw new ArgumentException("Durum değişikliği için servis işlem ekranını kullanın.");
card.Status=status.Text;
// A new card is added only after the status check, so a throw never adds it.
if(state.card==null)state.owner.data.Services.Add(card);
}
}
private sealed class ReportView{
public TurkishDateTimePicker start;public TurkishDateTimePicker end;public DataGridView grid;public Action fill;public App owner;
public void Fill(){
grid.Rows.Clear();
// The end bound is the day after end at midnight, exclusive. For example, start 1st and end 3rd
// include entries up to 23:59 on the 3rd. Cancelled entries are left out and rows run oldest
// first.
foreach(var entry in owner.data.Entries.Where(x=>!x.Cancelled&&x.Date>=start.Value.Date&&x.Date<end.Value.Date.AddDays(1)).OrderBy(x=>x.Date))grid.Rows.Add(entry.Date.ToString("dd.MM.yyyy"),entry.Type,entry.Qty,entry.Amount.ToString("N2"),entry.Note);
}
public void OnStartChanged(object s,EventArgs e)=>fill();
public void OnEndChanged(object s,EventArgs e)=>fill();
public void Export()=>owner.ExportGrid(grid,"Rapor");
}
private sealed class CheckoutState{
public decimal due;public App owner;
}
private sealed class CheckoutDialog{
public Form dialog;
}
private sealed class CheckoutForm{
public CheckoutDialog holder;public CheckoutState state;public ComboBox party;public NumericUpDown paid;
public void Pay(){
decimal change;
// Any exception from SaleMath.Change is reported as insufficient payment, and nothing is posted.
try{change=SaleMath.Change(state.due,paid.Value);}catch{MessageBox.Show("Ödeme yetersiz.");return;}
// One batch id goes into Group on every sale entry and on the collection entry, linking them.
var batch=Guid.NewGuid().ToString("N");
if(state.owner.Commit(()=>{
foreach(var row in state.owner.basket){
var item=state.owner.data.Items.First(x=>x.Id==row.Product.Id);
// Each basket row becomes a "Satış" entry drawn from "Merkez" with the basket-wide discount. The
// item lookup makes First throw inside Commit when a product is no longer in data.
state.owner.data.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Date=DateTime.Now,Group=batch,Type="Satış",Party=state.owner.Key(party),Item=item.Id,Qty=row.Qty,Price=row.Product.Price,Discount=state.owner.discount.Value,VatRate=row.Product.VatRate,TaxIncluded=row.Product.TaxIncluded,From="Merkez",Note="Barkodlu nakit satış"});
}
// The collection records state.due rather than the paid amount, and change is only displayed
// afterwards.
state.owner.data.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Date=DateTime.Now,Group=batch,Type="Tahsilat",Party=state.owner.Key(party),Amount=state.due,Note="Nakit satış tahsilatı"});
})){
// The basket and discount are reset only after a successful commit, so a failed save keeps the
// sale for a retry.
state.owner.basket.Clear();state.owner.discount.Value=0;state.owner.RefreshBasket();holder.dialog.Close();
MessageBox.Show("Kaydedildi. Para üstü: "+change.ToString("N2")+" ₺");
}
}
}
private sealed class BusinessNameForm{
public TextBox name;public App owner;
public void Save(){
if(string.IsNullOrWhiteSpace(name.Text))return;
// The owner's cached business name is refreshed only after the commit succeeds.
if(owner.Commit(()=>owner.data.Business=name.Text.Trim())){owner.business=owner.data.Business;MessageBox.Show("İşletme adı kaydedildi.");}
}
}
private sealed class BulkPriceForm{
public ComboBox category;public ComboBox brand;public NumericUpDown rate;public DataGridView grid;public BulkPricePlan plan;public Label status;public App owner;
public void Apply(){
try{
// Apply requires a plan from Preview; this exception and any other are caught below and shown
// without saving.
if(plan==null)throw new ArgumentException("Önce önizleyin.");
// The default button is No, so pressing Enter does not apply the change.
if(MessageBox.Show(owner,plan.Rows.Count+" ürünün fiyatı değiştirilecek. Eski satışlar korunacak. Devam?","Toplu fiyat onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
// The plan is dropped after success, so applying again needs a fresh preview.
if(owner.Commit(()=>plan.Apply(owner.data,owner.CurrentTradeRole))){plan=null;grid.Rows.Clear();status.Text="Fiyatlar kaydedildi. Fiyat geçmişi ve Güncel olmayan etiketler bölümünü kontrol edin.";}
}catch(Exception ex){MessageBox.Show(ex.Message,"Fiyatlar güncellenmedi");}
}
public void Preview(){
try{
// Index 0 in each combo means no filter, and a null Category or Brand compares as "".
plan=BulkPricePlan.Create(owner.data,owner.data.Items.Where(p=>(category.SelectedIndex==0||(p.Category??"")==category.Text)&&(brand.SelectedIndex==0||(p.Brand??"")==brand.Text)).Select(p=>p.Id),rate.Value);
grid.Rows.Clear();
foreach(var row in plan.Rows)grid.Rows.Add(row.Item,row.Name,row.Before.ToString("N2"),row.After.ToString("N2"));
status.Text=plan.Rows.Count+" ürün değişecek. Tutarlar ürünün mevcut KDV dahil/hariç türündedir.";
}catch(Exception ex){plan=null;grid.Rows.Clear();status.Text=ex.Message;}
}
/// <summary>
/// Any change to the selection discards the preview, so Apply cannot use a plan built from other
/// filters.
/// </summary>
public void OnSelectionChanged(object s,EventArgs e){plan=null;grid.Rows.Clear();status.Text="Seçim değişti. Yeniden önizleyin.";}
}
private sealed partial class BulkCampaignScope{
public NumericUpDown discount;public TurkishDateTimePicker from;public TurkishDateTimePicker through;public TextBox search;public DataGridView grid;public Label status;public BulkCampaignPlan plan;public bool changing;public Button apply;public Action invalidate;public Action filter;public App app;
public void Invalidate(){
// changing is set by SelectVisible and SelectNone so that their many checkbox writes don't each
// invalidate.
if(changing)return;
plan=null;
if(apply!=null)apply.Enabled=false;
// Cell 5 is cleared in every row along with the plan, and apply is disabled.
foreach(DataGridViewRow row in grid.Rows)row.Cells[5].Value="";
status.Text="Ayar veya seçim değişti. Yeniden önizleyin.";
}
public void Filter(){
var text=search.Text.Trim();
// Filter hides non-matching rows, matched on cells 1 and 2, instead of rebuilding the grid, so
// checkbox states survive.
foreach(DataGridViewRow row in grid.Rows)row.Visible=(Convert.ToString(row.Cells[1].Value)+" "+Convert.ToString(row.Cells[2].Value)).IndexOf(text,StringComparison.CurrentCultureIgnoreCase)>=0;
}
public void OnSearchChanged(object s,EventArgs e)=>filter();
/// <summary>
/// Committing a dirty checkbox at once makes CellValueChanged fire on the click rather than when
/// the cell loses focus.
/// </summary>
public void OnDirtyStateChanged(object s,EventArgs e){if(grid.IsCurrentCellDirty&&grid.CurrentCell is DataGridViewCheckBoxCell)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);}
/// <summary>
/// Only edits to column 0, the selection checkbox, invalidate the plan.
/// </summary>
public void OnCellValueChanged(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex==0)invalidate();}
public void OnDiscountChanged(object s,EventArgs e)=>invalidate();
public void OnFromChanged(object s,EventArgs e)=>invalidate();
public void OnThroughChanged(object s,EventArgs e)=>invalidate();
public void SelectVisible(){
changing=true;
// Only visible rows are ticked, so the search acts as the selection scope; one invalidate follows
// after changing is cleared.
foreach(DataGridViewRow row in grid.Rows)if(row.Visible)row.Cells[0].Value=true;
changing=false;
invalidate();
}
public void SelectNone(){
changing=true;
foreach(DataGridViewRow row in grid.Rows)row.Cells[0].Value=false;
changing=false;
invalidate();
}
}
}
