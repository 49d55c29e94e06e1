/*
 * Drives a group of WinForms pages and modal editors on the main form. They cover syncing the
 * offline sales queue to the remote service, outsourced production orders (material shipments and
 * finished-goods receipts), the party ledger statement, and matching payments and advances to
 * invoices. Most pages build a grid with R, add buttons that read the selected row's first cell as
 * a record id, and send changes through Commit or CommitTrade. A page or details view is reopened
 * only when that call reports success, so a failed change leaves the screen as it was.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows.Forms;
partial class App:Form{
/// <summary>
/// Returns at once while another network action runs, and also when the pending-file exists. A
/// normal transaction that is still unresolved must be settled before queued sales are sent.
/// </summary>
async Task QueueSyncAsync(bool batch,DataGridView g,List<OfflineQueueRecord> rows,OfflineQueueStore queue,Button one,Button all){ if(networkBusy)return; if(File.Exists(pendingFile)){ MessageBox.Show("Önce İşlemi doğrula ile önceki normal kaydı çözün."); return; }
  // The client is captured before any await so the result can later be matched against the current
  // remote. Batch mode skips records whose state is "Eşitlendi" or "Vazgeçildi" and sends the rest
  // oldest-captured first. Single mode takes only the id in the selected row's first cell.
  var client=remote; string[] ids=batch?rows.Where(x=>x.State!="Eşitlendi"&&x.State!="Vazgeçildi").OrderBy(x=>x.Sale.CapturedUtc).Select(x=>x.Sale.Id).ToArray():(g.CurrentRow==null?new string[0]:new[]{(string)g.CurrentRow.Cells[0].Value});
  if(ids.Length==0)return;
  // The busy flag and the disabled buttons stop a second sync from starting before the finally
  // block runs.
  networkBusy=true; one.Enabled=all.Enabled=false;
  // Runs on a worker thread and stops at the first record that does not come back as "Eşitlendi".
  // For example, with three ids where the second fails, the message reports 1 synced plus that
  // record's state and error, and the third is never sent.
  try{ string result=await Task.Run(()=>{ int done=0; foreach(string id in ids){ var r=queue.Send(id,q=>client.Call(q)); if(r.State!="Eşitlendi")return done+" kayıt eşitlendi. "+r.State+": "+r.Error; done++; } return done+" kayıt eşitlendi; tekrar gönderim ikinci satış oluşturmaz."; });
    // Reloads and redraws only if the remote connection was not replaced during the send. A reload
    // failure is ignored so the result message still shows.
    if(object.ReferenceEquals(remote,client)) { try{LoadRemote();}catch{} OfflineQueuePage(); }
    MessageBox.Show(result,"Kuyruk sonucu"); }
  catch(Exception ex){ MessageBox.Show(ex.Message,"Kuyruk korunuyor"); }
  finally{ networkBusy=false; if(!one.IsDisposed)one.Enabled=true; if(!all.IsDisposed)all.Enabled=true; }
}
 /// <summary>
 /// Each order's recipe, product and supplier must exist, because First throws otherwise. Net cost
 /// is material plus labour minus scrap, so 1000 + 200 − 50 gives 1150.
 /// </summary>
 void LegacyOutsidePage(){var g=R(new[]{"Belge","Tedarikçi","Reçete","Mamul","Tarih","Fire %","Garanti %","Sevk","Dönüş","Malzeme maliyeti","İşçilik","Hurda değeri","Net maliyet","Durum"});foreach(var o in data.OutsideOrders){var recipe=data.Recipes.First(x=>x.Id==o.Recipe);var product=data.Items.First(x=>x.Id==recipe.Product).Name;g.Rows.Add(o.Id,data.Parties.First(x=>x.Id==o.Supplier).Name,recipe.Name,AmountText(o.Quantity)+" "+product,o.Date.ToString("dd.MM.yyyy"),"%"+AmountText(o.WastePercent),"%"+AmountText(o.ToleranceLimitPercent),AmountText(o.Sent),AmountText(o.Returned),AmountText(o.MaterialCost),AmountText(o.ConversionCost),AmountText(o.ScrapValue),AmountText(o.MaterialCost+o.ConversionCost-o.ScrapValue),o.State);}
 // Cancelling asks for confirmation first, then reverses the order through CancelOutsideOrder
 // inside Commit. The list is rebuilt only when that succeeds.
 var b=new FlowLayoutPanel{Dock=DockStyle.Top,Height=40};Button detail=C("Sözleşmeyi Aç / Takip Et",()=>{if(g.CurrentRow!=null)OutsideDetails((string)g.CurrentRow.Cells[0].Value);}),cancel=C("Fason İptali",()=>{if(g.CurrentRow==null)return;if(MessageBox.Show("Mamul dönüşleri ve bedelleri, ardından sevk/dönüşler birlikte geri alınacak. Mamul tüketilmiş veya dönem kilitliyse işlem reddedilir.","Fason iptali",MessageBoxButtons.YesNo)==DialogResult.Yes&&Commit(()=>data.CancelOutsideOrder((string)g.CurrentRow.Cells[0].Value)))OutsidePage();}),excel=C("Excel",()=>ExportGrid(g,"fason-sozlesmeleri"));b.Controls.Add(detail);b.Controls.Add(cancel);b.Controls.Add(excel);var n=Panel("Fason");n.Controls.Add(b);n.Controls.Add(g);}
 /// <summary>
 /// An empty cost centre key is passed as null. The new order's id is assigned inside the Commit
 /// lambda and read only after Commit returns true, then its details view opens.
 /// </summary>
 void Outsource(){using(var d=Editor("Fason iş",640,560)){var number=TB(d,"İş fişi");var supplier=Party(d,"supplier","Tedarikçi","Yurt dışı/yurt içi 53F taşerona bırakılan iş");var recipe=Cmb(d,"Reçete",data.Recipes.Select(x=>x.Id+"|"+data.Name(data.Items,x.Product)+" (Temel "+AmountText(x.BaseQty)+")"));var qty=N(d,"Mamul miktarı",1,1000000,1);var from=Cmb(d,"Çıkan depo",data.ActiveDepots);var to=Cmb(d,"Mamul dönüş depo",data.ActiveDepots);var expense=Cmb(d,"Gider türü",new[]{"53F","53F - Yurt dışı","53F - Yurt içi","77F","77F - Yurt dışı fason giderleri","77F - Yurt içi fason giderleri"});LockComboText(expense);var center=Cmb(d,"Merkez (opsiyonel)",data.ActiveCostCenters);var agreed=N(d,"Karşı anlaşılan anahtar tutarı",0,100000000,0);var order=Cmb(d,"Fason emir (opsiyonel)",data.Orders);var note=TB(d,"Not");var b=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54};var save=B("Kaydet",()=>{string id=null;if(Commit(()=>id=data.CreateOutsideOrder(number.Text.Trim(),Key(supplier),Key(recipe),qty.Value,Key(from),Key(to),expense.Text,string.IsNullOrEmpty(Key(center))?null:Key(center),agreed.Value,Key(order),note.Text).Id)){d.Close();OutsideDetails(id);}});var cancel=B("Vazgeç",d.Close);b.Controls.Add(save);b.Controls.Add(cancel);d.Controls.Add(b);d.ShowDialog(this);}}
 /// <summary>
 /// Shows one outsourced order in two tabs: material movements, and the production jobs whose
 /// OutsideOrder matches this id.
 /// </summary>
 void LegacyOutsideDetails(string id){var o=data.OutsideOrders.First(x=>x.Id==id);var supplier=data.Parties.First(x=>x.Id==o.Supplier).Name;
var material=R(new[]{"Malzeme","Malzeme adı","Yön","Miktar","Tarih"});foreach(var m in o.Materials)material.Rows.Add(m.Item,data.Items.First(x=>x.Id==m.Item).Name,m.Direction,AmountText(m.Quantity),m.Date.ToString("dd.MM.yyyy"));
// Both material buttons open the same editor for the selected row's item, differing only in the
// returning flag.
var materialSend=C("Malzeme gönder",()=>{if(material.CurrentRow!=null)OutsideMaterialEditor(id,(string)material.CurrentRow.Cells[0].Value,false);});var materialReturn=C("Malzeme iadesi",()=>{if(material.CurrentRow!=null)OutsideMaterialEditor(id,(string)material.CurrentRow.Cells[0].Value,true);});var materialExcel=C("Excel",()=>ExportGrid(material,"fason-malzeme"));
var jobs=R(new[]{"Belge","Mamul","Miktar","Fire","Maliyet","Durum"});foreach(var j in data.ProductionJobs.Where(x=>x.OutsideOrder==id))jobs.Rows.Add(j.Id,data.Name(data.Items,j.Product),AmountText(j.Quantity),AmountText(j.WasteQuantity),AmountText(j.CostPool),j.State);
// Cancelling a receipt reverses the selected job through CancelOutsideReceipt, then reopens this
// view so both grids are rebuilt.
var returnNow=C("Mamulü dön",()=>OutsideReceiptEditor(id));var cancelReturn=C("Dönüşü geri al",()=>{if(jobs.CurrentRow==null)return;if(MessageBox.Show("Bu partinin mamul/sarf/fire ve gider/tedarikçi fişi birlikte geri alınacak.","Mamul dönüş iptali",MessageBoxButtons.YesNo)==DialogResult.Yes&&Commit(()=>data.CancelOutsideReceipt((string)jobs.CurrentRow.Cells[0].Value)))OutsideDetails(id);});
 var materialPanel=new Panel{Dock=DockStyle.Fill};var materialActions=L(new[]{materialSend,materialReturn,materialExcel});material.Dock=DockStyle.Fill;materialPanel.Controls.Add(material);materialPanel.Controls.Add(materialActions);
 var jobsPanel=new Panel{Dock=DockStyle.Fill};var jobsActions=L(new[]{returnNow,cancelReturn});jobs.Dock=DockStyle.Fill;jobsPanel.Controls.Add(jobs);jobsPanel.Controls.Add(jobsActions);
 var tabs=new TabControl{Dock=DockStyle.Fill};var t1=new TabPage("Malzeme sevk ve iade");t1.Controls.Add(materialPanel);var t2=new TabPage("Mamul dönüşü");t2.Controls.Add(jobsPanel);tabs.TabPages.AddRange(new[]{t1,t2});
 var n=Panel("Fason sözleşmesi - "+o.Id+" / "+supplier);n.Controls.Add(tabs);}
 /// <summary>
 /// The shown total sums Quantity over every movement of this item on the order, whatever its
 /// Direction.
 /// </summary>
 void LegacyOutsideMaterialEditor(string id,string item,bool returning){var o=data.OutsideOrders.First(x=>x.Id==id);var card=data.Items.First(x=>x.Id==item);var sent=o.Materials.Where(x=>x.Item==item).Sum(x=>x.Quantity);
 // The lot/serial fields come from TraceFields, which returns a function. That function is called
 // only when saving, so it reads whatever the user has chosen by then.
 using(var d=Editor((returning?"Fason malzeme iadesi - ":"Fason malzeme sevki - ")+card.Name,520,260)){d.Controls.Add(L("Sevk edilen: "+AmountText(sent),12));var qty=N(d,"Miktar",0.001m,1000000000,1);var date=D(d,"Tarih",DateTime.Now);var tracePanel=new FlowLayoutPanel{WrapContents=false,AutoScroll=true,Width=480,AutoSize=true};F(d,"Lot / seri",tracePanel);var trace=TraceFields(tracePanel,item,null);
 var save=B(returning?"İade al":"Gönder",()=>{if(Commit(()=>data.SendOutsideMaterial(id,item,qty.Value,date.Value,trace(),returning))){d.Close();OutsideDetails(id);}});BottomActions(d,new[]{save,B("Vazgeç",d.Close)});d.ShowDialog(this);}}
 void LegacyOutsideReceiptEditor(string id){var order=data.OutsideOrders.First(x=>x.Id==id);
 // Quantity has a minimum of 0.001 because the recipe lines scale by it.
 using(var d=Editor("Mamul dönüşü - detaylı hesap",760,620)){var qty=N(d,"Fiili üretim miktarı",0.001m,1000000000,1);var date=D(d,"Dönüş tarihi",DateTime.Now);var fee=N(d,"İşçilik/ek fire (TL)",0,100000000,0);var reference=TB(d,"Fiş/açıklama");var tracePanel=new FlowLayoutPanel{Width=700,AutoSize=true,WrapContents=false,AutoScroll=true};F(d,"Ürün izi seçenekleri (Ölçülen konsome ve sarf detayları)",tracePanel);
// Rebuilding disposes the old trace controls and clears the selections, so no stale key survives a
// quantity change. Each line's consumption is its recipe quantity scaled by quantity over BaseQty,
// rounded to 2 places away from zero. For example, Qty 5, quantity 3 and BaseQty 2 give 7.5, and a
// waste of 4% gives 0.3. Lines with a zero amount, or items whose tracking mode is "Yok", get no
// fields. Two lines for the same item share the key kind|item, so the later one wins.
var selections=new Dictionary<string,Func<TraceSelection>>(StringComparer.Ordinal);Action rebuild=()=>{foreach(Control control in tracePanel.Controls.Cast<Control>().ToArray())control.Dispose();tracePanel.Controls.Clear();selections.Clear();var r=data.Recipes.First(x=>x.Id==order.Recipe);foreach(var l in r.Lines){decimal raw=Math.Round(l.Qty*qty.Value/r.BaseQty,2,MidpointRounding.AwayFromZero),waste=Math.Round(raw*l.WastePercent/100m,2,MidpointRounding.AwayFromZero);foreach(var kind in new[]{"Üretim sarfı","Üretim firesi"}){var lineQty=kind=="Üretim sarfı"?raw:waste;if(lineQty<=0||data.TrackingMode(l.Item)=="Yok")continue;tracePanel.Controls.Add(L(kind+" / miktar "+lineQty,12));selections[kind+"|"+l.Item]=TraceFields(tracePanel,l.Item,null);}}if(data.TrackingMode(r.Product)!="Yok")selections["Üretim girişi|"+r.Product]=TraceFields(tracePanel,r.Product,null);};qty.ValueChanged+=(s,e)=>rebuild();rebuild();
// The selection functions are called here, turning the user's current picks into the dictionary
// that ReceiveOutside receives.
var save=B("Kaydet",()=>{if(Commit(()=>data.ReceiveOutside(id,qty.Value,date.Value,fee.Value,reference.Text,selections.ToDictionary(x=>x.Key,x=>x.Value())))){d.Close();OutsideDetails(id);}});
BottomActions(d,new[]{save,B("Vazgeç",d.Close)});d.ShowDialog(this);
}}
 /// <summary>
 /// The default range runs from the first of January of this year to today. The load action refuses
 /// a start date after the end date. It then rewrites the grid with an opening-balance row, each
 /// movement showing its document number or else its id, and the totals line.
 /// </summary>
 void PartyLedger(PartyCard p){var from=D("Başlangıç",new DateTime(DateTime.Today.Year,1,1));var to=D("Bitiş",DateTime.Today);var g=R(new[]{"Tarih","Belge","Tür","Borç","Alacak","Bakiye","Açıklama"});var summary=L("");Action load=()=>{if(from.Value.Date>to.Value.Date){MessageBox.Show("Başlangıç tarihi bitişten sonra olamaz.");return;}var result=data.PartyLedger(p.Id,from.Value,to.Value);g.Rows.Clear();g.Rows.Add(from.Value.ToString("dd.MM.yyyy"),"","Devir","","",result.Opening.ToString("N2"),"Seçilen dönem öncesi net bakiye");foreach(var r in result.Rows)g.Rows.Add(r.Entry.Date.ToString("dd.MM.yyyy HH:mm"),string.IsNullOrEmpty(r.Entry.DocumentNo)?r.Entry.Id:r.Entry.DocumentNo,r.Entry.Type,r.Debit.ToString("N2"),r.Credit.ToString("N2"),r.Balance.ToString("N2"),r.Entry.Note);summary.Text="Devir: "+result.Opening.ToString("N2")+" ₺   /   Borç: "+result.Debit.ToString("N2")+" ₺   /   Alacak: "+result.Credit.ToString("N2")+" ₺   /   Dönem sonu: "+result.Closing.ToString("N2")+" ₺";};
// Calls load once at the end so the statement is filled as soon as the page opens.
var n=Panel("Cari ekstresi - "+p.Code+" "+p.Name);n.Controls.Add(F(n,"Başlangıç",from));n.Controls.Add(F(n,"Bitiş",to));n.Controls.Add(B("Ekstre getir",load));n.Controls.Add(B("Excel'e aktar",()=>ExportGrid(g,"Cari-ekstre-"+p.Id)));n.Controls.Add(summary);n.Controls.Add(g);load();}
/// <summary>
/// Removing a payment passes the selected history id to CancelSettlement through CommitTrade, and
/// the page is rebuilt only on success.
/// </summary>
public void LegacySettlementPage(){var docs=R(new[]{"Belge","Cari","Tür","Eski tutar","Önceki ödeme","Açık"});var history=R(new[]{"Ödeme","Belge","Tutar","Tarih"});Rows(docs,data.OpenDocuments());Rows(history,data.PartialPayments());var n=Panel("Ödeme, avans ve belge eşleştirme");n.Controls.Add(B("Aç",()=>{if(docs.CurrentRow!=null)OpenDocumentHistory((string)docs.CurrentRow.Cells[0].Value);}));n.Controls.Add(B("Seçili ödemeyi / avansı düş",()=>{if(history.CurrentRow==null)return;var id=(string)history.CurrentRow.Cells[0].Value;if(CommitTrade("Avans / belge ödeme işlemi",next=>next.CancelSettlement(id)))SettlementPage();}));n.Controls.Add(B("Excel'e aktar",()=>ExportGrid(docs,"belge-acik-tutarlar")));n.Controls.Add(History("Açık belge ve kısmi ödeme geçmişi",docs,history));}
/// <summary>
/// Only collections, payments and the two advance types can be chosen as payments, and only sales
/// and purchase invoices as documents. Each item shows its current open amount.
/// </summary>
public void NewAllocation(){using(var d=Editor("Ödeme ile belge eşleştir",760,300)){var payment=Cmb(d,"Ödeme",data.Entries.Where(e=>e.Type=="Tahsilat"||e.Type=="Tediye"||e.Type=="Müşteri avansı"||e.Type=="Tedarikçi avansı").Select(e=>e.Id+"|"+e.Id+" | "+data.Name(data.Parties,e.Party)+" | "+AmountText(data.Status(e.Id,false))));var document=Cmb(d,"Belge",data.Entries.Where(e=>e.Type=="Satış faturası"||e.Type=="Alış faturası").Select(e=>e.Id+"|"+e.Id+" | "+data.Party(e.Party).Name+" | "+AmountText(data.Status(e.Id))));var amount=N(d,"Tutar",0,1000000000,0);var info=L("");d.Controls.Add(info);
// The amount is capped at the smaller of the payment's unallocated part and the document's
// balance, and never below zero. For example, 500 unallocated against a 300 balance gives 300. If
// either lookup throws, the amount falls back to 0 with the wide default maximum.
Action update=()=>{try{var max=Math.Max(0m,Math.Min(data.Unallocated(Key(payment)),data.DocumentBalance(Key(document))));amount.Maximum=max;amount.Value=max;info.Text="Ödemenin boşta kalanı: "+data.Unallocated(Key(payment)).ToString("N2")+" ₺ / Belge açığı: "+data.DocumentBalance(Key(document)).ToString("N2")+" ₺";}catch{amount.Value=0;amount.Maximum=1000000000;}};
payment.SelectedIndexChanged+=(s,e)=>update();document.SelectedIndexChanged+=(s,e)=>update();
// The allocation is dated today. On success the dialog closes and the settlement page is rebuilt.
BottomActions(d,new[]{B("Eşleştir",()=>{if(CommitTrade("Avans / belge ödeme işlemi",next=>next.Allocate(Key(payment),Key(document),amount.Value,DateTime.Today))){d.Close();SettlementPage();}}),B("Vazgeç",d.Close)});d.ShowDialog(this);}}
/// <summary>
/// A refund-received entry with a blank party is labelled as a cash advance. Every other entry
/// needs a matching party, because First throws otherwise. The two undo buttons both call Cancel,
/// one for the selected advance and one for the selected history row.
/// </summary>
public void LegacyAdvancePage(){var g=R(new[]{"Kayıt","Cari","Türü","Tutar","Açık","Tarih","Not"});foreach(var e in BusinessData.OrderDate(data.AdvanceEntries)){var label=e.Type=="Avans iadesi alındı"&&string.IsNullOrWhiteSpace(e.Party)?"Kasa avansı":data.Parties.First(x=>x.Id==e.Party).Name;g.Rows.Add(e.Id,label,e.Type,AmountText(e.Amount),AmountText(data.Status(e.Id,false)),e.Date.ToString("dd.MM.yyyy"),e.Note);}var history=R(ReversalHistoryColumns);foreach(var r in data.ReversalHistory())history.Rows.Add(ReversalHistoryRow(r));var n=Panel("Avans ve geçmiş");n.Controls.Add(B("Avansı mahsuplaştır / düş",()=>{if(g.CurrentRow!=null)ApplyAdvanceEditor((string)g.CurrentRow.Cells[0].Value);}));n.Controls.Add(B("İade al",()=>{if(g.CurrentRow!=null)RefundAdvanceEditor((string)g.CurrentRow.Cells[0].Value);}));n.Controls.Add(B("Seçili ayarı geri al",()=>{if(g.CurrentRow==null)return;if(CommitTrade("Avans / belge ödeme işlemi",next=>next.Cancel((string)g.CurrentRow.Cells[0].Value)))AdvancePage();}));n.Controls.Add(B("Seçili geçmişi geri al",()=>{if(history.CurrentRow==null)return;if(CommitTrade("Avans / belge ödeme işlemi",next=>next.Cancel((string)history.CurrentRow.Cells[0].Value)))AdvancePage();}));n.Controls.Add(History("Son avans ve geçmiş tutarlar",g,history));}
 /// <summary>
 /// Each new advance gets fresh GUIDs for both its Id and Group. Its type depends on whether it is
 /// received from a customer or paid to a supplier.
 /// </summary>
 public void NewAdvance(bool customer){using(var d=Editor(customer?"Avans al":"Avans öde",560,300)){var party=Party(d,"party",customer?"Müşteri":"Tedarikçi","");var finance=Finance(d,"financeAccount","Finans hesabı","",customer?"Avans alındı":"Avans ödendi","");var amount=N(d,"Avans tutarı ₺",0,1000000000,0);var note=TB(d,"Not");BottomActions(d,new[]{B("Kaydet",()=>{if(CommitTrade("Avans / belge ödeme işlemi",next=>next.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Group=Guid.NewGuid().ToString("N"),Type=customer?"Müşteri avansı":"Tedarikçi avansı",Date=DateTime.Now,Party=Key(party),FinanceAccount=Key(finance),Amount=amount.Value,Note=note.Text}))){d.Close();AdvancePage();}}),B("Vazgeç",d.Close)});d.ShowDialog(this);}}
 /// <summary>
 /// The default amount is the smaller of the advance's unallocated part and the balance of the
 /// document selected when the dialog opens. It is not recalculated if another document is picked.
 /// </summary>
 public void LegacyApplyAdvanceEditor(string id){var e=data.Entries.First(x=>x.Id==id);var title="Genel avans "+id+" / açık "+data.Party(e.Party).Name;using(var d=Editor(title,560,260)){var document=OpenDocument(d,"Belge",e.Party);var amount=N(d,"Tutar ₺",0,100000000,Math.Min(data.Unallocated(id),data.DocumentBalance(Key(document))));BottomActions(d,new[]{B("Ata",()=>{if(CommitTrade("Avans / belge ödeme işlemi",next=>next.ApplyAdvance(id,Key(document),amount.Value,DateTime.Now))){d.Close();AdvancePage();}}),B("Vazgeç",d.Close)});d.ShowDialog(this);}}
 /// <summary>
 /// The refund defaults to the advance's full open amount and starts on its original finance
 /// account. It is posted through Commit with RefundAdvance, not through CommitTrade.
 /// </summary>
 public void LegacyRefundAdvanceEditor(string id){var e=data.Entries.First(x=>x.Id==id);var title="Avans iade "+id+" / açık "+data.Status(id,false)+" ₺";using(var d=Editor(title,560,300)){var finance=Finance(d,"financeAccount","Finans hesabı",e.FinanceAccount,"Avans iade alındı",data.Party(e.Party).Name);var refund=N(d,"Açık iade tutarı ₺",0,1000000000,data.Status(id,false));BottomActions(d,new[]{B("İade gerçekleştirildi",()=>{if(Commit(()=>data.RefundAdvance(id,Key(finance),refund.Value,DateTime.Now))){d.Close();AdvancePage();}}),B("Vazgeç",d.Close)});d.ShowDialog(this);}}
}
