/*
 * Builds the serial/lot tracking screens and the older trade-plan list. All of it reads from and
 * writes to the shared data object. TraceFields and ProductionTraceFields put selection controls
 * on a panel and return deferred getters, so the chosen serials or lot are read only when a
 * confirm button runs. Every change goes through Commit, and on success the page is rebuilt
 * (RefreshTrackingPage, PlanList) so the grids show the stored state. TraceHistory gathers every
 * entry, production job, quality event and service record tied to one serial or lot. The plan list
 * moves a plan from Talep to Teklif to Sipariş through copied child plans, and then on to delivery
 * or goods receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Globalization;

internal partial class App:Form{
    /// <summary>
    /// Returns a getter instead of a value. For an item in the "Yok" mode no controls are added and
    /// the getter always yields null, so callers accept null only when the item is untracked.
    /// Otherwise RawTraceFields builds the inputs under a label made of the item name and its mode,
    /// prefilled from value.
    /// </summary>
    Func<TraceSelection> TraceFields(FlowLayoutPanel f,string item,TraceSelection value){
        if(data.TrackingMode(item)=="Yok")return ()=>null;
        return RawTraceFields(f,data.Items.First(x=>x.Id==item).Name+" / "+data.TrackingMode(item)+" seçimi",value);
    }
    /// <summary>
    /// Attaches a serial/lot choice to the current document grid row. The item id comes from cell 0
    /// and the earlier choice from the row's Tag. The result goes back into Tag, with a readable
    /// summary in cell 6.
    /// </summary>
    void EditGridTracking(DataGridView g){
        if(g.CurrentRow==null)return;
        var row=g.CurrentRow;var item=Convert.ToString(row.Cells[0].Value);
        using(var d=Editor("Belge satırı / seri ve lot")){
            var f=Flow(d,true);var selected=TraceFields(f,item,row.Tag as TraceSelection);
            f.Controls.Add(L("",10));
            f.Controls.Add(Btn("Seçimi uygula",()=>{
                var value=selected();
                // A tracked item must end with a selection. An untracked item passes with null and
                // is shown as Takipsiz.
                if(data.TrackingMode(item)!="Yok"&&value==null){ShowMessage("Seri veya lot seçin.");return;}
                // Serials take precedence over the lot in the summary, so a selection holding
                // serials A1 and A2 shows "A1, A2" even if a lot is also set.
                row.Tag=value;row.Cells[6].Value=value==null?"Takipsiz":value.Serials!=null?string.Join(", ",value.Serials):value.Lot;
                d.DialogResult=DialogResult.OK;d.Close();
            },true));
            // If the dialog is closed without applying, Tag and cell 6 keep their previous values.
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Builds one trace getter for each tracked material movement of a production job. Each getter
    /// is keyed "kind|item" so the key lines up with job.TraceChoices, which supplies earlier
    /// choices as prefill.
    /// </summary>
    Dictionary<string,Func<TraceSelection>> ProductionTraceFields(FlowLayoutPanel f,string id){
        var job=data.ProductionJobs.First(x=>x.Id==id);var recipe=data.Recipes.First(x=>x.Id==job.Recipe);var fields=new Dictionary<string,Func<TraceSelection>>();
        // Each material can yield two keys: one for normal consumption (m.Normal) and one for
        // waste (m.Waste). A material with Normal 5 and Waste 0 gets only the Üretim sarfı key.
        foreach(var m in data.MaterialPlan(id)){foreach(var kind in new[]{"Üretim sarfı","Üretim firesi"}){
            var qty=kind=="Üretim sarfı"?m.Normal:m.Waste;
            // Zero or negative quantities and untracked items get no field, so the returned
            // dictionary holds only keys that need a selection.
            if(qty<=0||data.TrackingMode(m.Item)=="Yok")continue;
            var key=kind+"|"+m.Item;TraceSelection previous=null;if(job.TraceChoices!=null)job.TraceChoices.TryGetValue(key,out previous);
            f.Controls.Add(L(kind+" / miktar "+qty.ToString("0.##"),12));fields[key]=TraceFields(f,m.Item,previous);
        }}
        // The finished product gets an Üretim girişi key showing the job quantity, but only when
        // the recipe product is tracked.
        if(data.TrackingMode(recipe.Product)!="Yok"){var key="Üretim girişi|"+recipe.Product;TraceSelection previous=null;if(job.TraceChoices!=null)job.TraceChoices.TryGetValue(key,out previous);f.Controls.Add(L("Mamul girişi / miktar "+job.Qty.ToString("0.##"),12));fields[key]=TraceFields(f,recipe.Product,previous);}
        return fields;
    }
    /// <summary>
    /// Rebuilds the tracking page from TraceStocks, one row per item, key and depot position,
    /// sorted by item and then key. Its buttons act on the selected row or open their own dialogs.
    /// </summary>
    void TrackingPage(){var f=Page("Seri / lot ve kalite");f.Controls.Add(L("",11));
        var g=Table(new[]{"Stok kodu","Ürün","Yöntem","Seri / lot","Depo","Miktar","Kalite"},330);
        // The column order is relied on: the history, quality and export actions read the item
        // from cell 0 and the serial/lot key from cell 3.
        foreach(var row in data.TraceStocks().OrderBy(x=>x.Item).ThenBy(x=>x.Key))g.Rows.Add(row.Item,data.Items.First(x=>x.Id==row.Item).Name,row.Mode,row.Key,row.Depot,row.Qty,row.Blocked?"Bloke":"Serbest");
        f.Controls.Add(g);
        f.Controls.Add(Btn("Kartın takip yöntemini seç",()=>{using(var d=Editor("Stok takip yöntemi")){
            var p=Flow(d,true);
            // Only physical cards are offered, and only those with zero opening stock and no entry
            // that names them as item or material. A tracking mode can therefore be set only
            // before any stock exists for the card.
            var item=Select(p,"Açılışsız / hareketsiz kart",data.Items.Where(x=>!x.ServiceOnly&&x.Opening==0&&!data.Entries.Any(e=>e.Item==x.Id||e.Material==x.Id)).Select(x=>x.Id+" | "+x.Name).ToArray());
            var mode=Select(p,"Takip yöntemi",BusinessData.TrackingModes);
            // ExtractId runs before the index checks. An empty id, or no selection in either list,
            // stops the save with a message.
            p.Controls.Add(Btn("Takibi kaydet",()=>{var id=ExtractId(item.SelectedItem);if(id==""||item.SelectedIndex<0||mode.SelectedIndex<0){ShowMessage("Takipsiz açılışsız stok kartı ve takip yöntemi seçin.");return;}
                // The mode is stored by its index into BusinessData.TrackingModes, the same array
                // the combo was filled from. The page is rebuilt only if Commit reports success.
                if(Commit(()=>data.ItemTrackings[id]=BusinessData.TrackingModes[mode.SelectedIndex]))RefreshTrackingPage();},true));
            d.ShowDialog(this);}}, true));
        f.Controls.Add(Btn("Satılan / eski kimlik ara",()=>{using(var d=Editor("Seri veya lot geçmişi ara")){
            var p=Flow(d,true);
            var item=Select(p,"Takipli stok kartı",data.Items.Where(x=>data.TrackingMode(x.Id)!="Yok").Select(x=>x.Id+" | "+x.Name).ToArray());var key=Field(p,"Seri / lot numarası","");
            // The search dialog is closed first, and then TraceHistory builds the history page for
            // the trimmed key.
            p.Controls.Add(Btn("Geçmişi aç",()=>{var id=ExtractId(item.SelectedItem);if(id==""||key.Text=="")ShowMessage("Stok kartı ile seri veya lot numarasını doldurun.");else{d.DialogResult=DialogResult.OK;d.Close();TraceHistory(id,key.Text.Trim());}},true));
            d.ShowDialog(this);}}, false));
        f.Controls.Add(Btn("Seçili kimliğin geçmişi",()=>{
            if(g.CurrentRow!=null)TraceHistory(Convert.ToString(g.CurrentRow.Cells[0].Value),Convert.ToString(g.CurrentRow.Cells[3].Value));
        }, false));
        f.Controls.Add(Btn("Bloke et / serbest bırak",()=>{
            if(g.CurrentRow==null)return;
            var item=Convert.ToString(g.CurrentRow.Cells[0].Value);var key=Convert.ToString(g.CurrentRow.Cells[3].Value);
            // The prompt's caption depends on the current quarantine state: a blocked key asks for
            // a release reason, a free key asks for a block reason.
            var note=BusinessData.PromptText("Kalite kararı GRUBA kaydedilecek, stok hareketi oluşmayacak.",
                "Kalite kontrol sonucu / karantina gerekçesi",
                2000,this,data.StockQuarantine(item,key)?"Serbest bırakma gerekçesi":"Bloke gerekçesi");
            // A null note ends the action with nothing stored.
            if(note==null)return;
            // The decision is stored with the current operator and the note. The confirmation
            // message appears only after a successful Commit.
            if(!Commit(()=>data.SetStockQuality(item,key,CurrentOperator,note)))return;
            RefreshTrackingPage();ShowMessage("Kalite kararı kaydedildi.");
        }, false));
        f.Controls.Add(Btn("CSV dışa aktar",()=>{
            if(g.Rows.Count==0)return;
            // Writes a semicolon-separated header and the grid rows into the export folder, in
            // UTF-8 with a byte-order mark, and then opens a preview of the file.
            using(var d=new SaveFileDialog{InitialDirectory=ExportDir.FullName,FileName="Seri_Lot_"+Stamp()+".csv",Filter="CSV (*.csv)|*.csv",AddExtension=true})
                if(d.ShowDialog()==DialogResult.OK){var rows="Stok kodu;Ürün;Yöntem;Seri / lot;Depo;Miktar;Kalite"+Environment.NewLine;foreach(DataGridViewRow row in g.Rows)rows+=Join(row)+Environment.NewLine;File.WriteAllText(d.FileName,rows,new System.Text.UTF8Encoding(true));Preview("Dışa aktarım",d.FileName);}
        }, false));
        f.Controls.Add(L("",10));
    }
    /// <summary>
    /// A key matches when it equals the lot or appears among the serials. A null selection never
    /// matches.
    /// </summary>
    bool HasTrace(TraceSelection t,string key)=>t!=null&&(t.Lot==key||(t.Serials!=null&&t.Serials.Contains(key)));
    /// <summary>
    /// Builds the history page for one item and serial/lot key. The rows come from the entries that
    /// carry the key, the production jobs of those entries, the quality events, and, for serial
    /// tracking, the service records.
    /// </summary>
    void TraceHistory(string item,string key){
        var f=Page("Kimlik geçmişi / "+key);
        f.Controls.Add(L(data.Items.First(x=>x.Id==item).Name+" / "+key,17));
        var g=Table(new[]{"Tarih","Belge / kimlik","Tür","Kaynak depo","Hedef depo","Miktar","Servis","İş emri","Durum"},300);
        // && binds tighter than ||, so an entry qualifies either as the item with a matching
        // Tracking or as the material with a matching MaterialTracking. Rows are listed in date
        // order.
        foreach(var e in data.Entries.Where(x=>x.Item==item&&HasTrace(x.Tracking,key)||x.Material==item&&HasTrace(x.MaterialTracking,key)).OrderBy(x=>x.Date)){
            // matched decides which quantity is shown. Under serial tracking each identity counts
            // as 1. Otherwise an entry that consumed 3.5 of a lot as material shows its
            // MaterialQty of 3.5 rather than the produced Qty.
            bool matched=e.Material==item&&HasTrace(e.MaterialTracking,key);
            g.Rows.Add(BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"),e.DocumentNo??e.Id,e.Type,e.From,e.To,data.TrackingMode(item)=="Seri"?1:matched?e.MaterialQty:e.Qty,e.ServiceId,e.ProductionJob,e.Cancelled?"İptal":"Kayıtlı");
        }
        f.Controls.Add(g);
        // Jobs are taken only from entries where the key sits on the item side. Empty job ids are
        // dropped and duplicates are removed.
        var jobs=data.Entries.Where(x=>x.Item==item&&HasTrace(x.Tracking,key)).Select(x=>x.ProductionJob).Where(x=>!string.IsNullOrEmpty(x)).Distinct().ToList();
        if(jobs.Count>0){
            f.Controls.Add(L("",13));
            var jg=Table(new[]{"İş emri","Hareket","Stok","Seri / lot","Miktar","Durum"},200);
            // Every entry of those jobs is listed, traced or not, so all movements around the
            // identity are visible. In the display a non-empty lot wins over the serials.
            foreach(var e in data.Entries.Where(x=>jobs.Contains(x.ProductionJob)))
                jg.Rows.Add(e.ProductionJob,e.Type,e.Item,e.Tracking==null?"":!string.IsNullOrEmpty(e.Tracking.Lot)?e.Tracking.Lot:string.Join(", ",e.Tracking.Serials),e.Qty,e.Cancelled?"İptal":"Kayıtlı");
            f.Controls.Add(jg);
        }
        var qg=Table(new[]{"Zaman","Durum","Gerekçe","Kullanıcı"},170);
        // Quality events must match the item and key exactly. Their time is converted to local
        // time for display.
        foreach(var q in data.QualityEvents.Where(x=>x.Item==item&&x.Key==key))qg.Rows.Add(q.Date.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),q.Blocked?"Bloke":"Serbest",q.Reason,q.Actor);
        f.Controls.Add(qg);
        // Service records are matched by serial number, so this grid is added only for
        // serial-tracked items.
        if(data.TrackingMode(item)=="Seri"){
            var sg=Table(new[]{"Servis","Tarih","Cihaz","Arıza","Durum"},170);
            foreach(var s in data.Services.Where(x=>x.Item==item&&x.SerialNo==key))sg.Rows.Add(s.Id,BusinessData.BusinessDay(s.Date).ToString("dd.MM.yyyy"),s.Device,s.Fault,s.Status);
            f.Controls.Add(sg);
        }
        // Exports only the movement grid. Each row's cell values go through CSV.Line.
        f.Controls.Add(Btn("CSV hareket geçmişi",()=>{using(var d=new SaveFileDialog{InitialDirectory=ExportDir.FullName,FileName="Kimlik_Gecmisi_"+Stamp()+".csv",Filter="CSV (*.csv)|*.csv",AddExtension=true})
            if(d.ShowDialog()==DialogResult.OK){var lines="Tarih;Belge;Tür;Kaynak;Hedef;Miktar;Servis;İş emri;Durum"+Environment.NewLine;foreach(DataGridViewRow row in g.Rows)lines+=CSV.Line(row.Cells.Cast<DataGridViewCell>().Select(c=>c.Value))+Environment.NewLine;File.WriteAllText(d.FileName,lines,new System.Text.UTF8Encoding(true));Preview("Dışa aktarım",d.FileName);}},false));
    }
    /// <summary>
    /// A stand-alone VAT calculator. The four inputs feed DocumentMath, and every change recomputes
    /// the result text. Both rates pass through CanonicalDecimal.Rate2 before use.
    /// </summary>
    void TaxCalculator(){var f=Page("KDV hesaplama");f.Controls.Add(L("",16));
        var amount=Number(f,"Tutar (₺)",100,0,1000000000);var rate=Number(f,"KDV oranı (%) — ürüne uygun oranı siz girin",0,0,100);
        var discount=Number(f,"İndirim (%)",0,0,100);
        var mode=Select(f,"Tutar türü",new[]{"KDV hariç","KDV dahil"});var result=L("",20);f.Controls.Add(result);
        // Mode index 1 (KDV dahil) tells DocumentMath that the entered amount already contains
        // VAT.
        Action calculate=()=>{var m=new DocumentMath(amount.Value,CanonicalDecimal.Rate2(rate.Value),CanonicalDecimal.Rate2(discount.Value),mode.SelectedIndex==1);result.Text="Ara toplam: "+m.Subtotal.ToString("N2")+" ₺\nİndirim: "+m.Discount.ToString("N2")+" ₺\nKDV: "+m.Vat.ToString("N2")+" ₺\nGenel toplam: "+m.Total.ToString("N2")+" ₺";};
        // calculate runs once at the end so the result is filled in before any input changes.
        amount.ValueChanged+=(a,b)=>calculate();rate.ValueChanged+=(a,b)=>calculate();discount.ValueChanged+=(a,b)=>calculate();mode.SelectedIndexChanged+=(a,b)=>calculate();calculate();f.Controls.Add(L("",10));}
    /// <summary>
    /// True only for a remote session whose role is Teknisyen. A local session, where remote is
    /// null, is never a technician.
    /// </summary>
    bool IsTechnician=>remote!=null&&remote.Role=="Teknisyen";
    /// <summary>
    /// Replaces the navigation tree and the toolbar with the technician set. For any other role it
    /// does nothing.
    /// </summary>
    void TechnicianWorkspace(){if(!IsTechnician)return;tree.Nodes.Clear();Node("Servis çalışma alanı",new[]{"Teknik servis"});tree.ExpandAll();tools.Items.Clear();
        Tool("Servislerim",Service);Tool("Yenile",RefreshCurrent);Tool("Parolam",ChangePassword);Tool("Çıkış",LogoutRemote);}
    /// <summary>
    /// A non-technician session updates the service through Commit, passing note either as the
    /// state note or as the note-only text. A technician goes through the server, and a leftover
    /// pendingFile refuses any new request until it is verified.
    /// </summary>
    bool ServiceOperation(string id,string state,string note,bool noteOnly){
        if(!IsTechnician)return Commit(()=>data.UpdateService(id,state,noteOnly?null:note,noteOnly?note:null,CurrentOperator));
        if(File.Exists(pendingFile)){MessageBox.Show("Önce bekleyen işlemi doğrulayın.");return false;}
        // The request carries a fresh RequestId and the revision of the current snapshot. The
        // note-only flag chooses between the Not and Durum actions.
        try{var q=new ApiRequest{Op="service-update",ServiceId=id,ServiceAction=noteOnly?"Not":"Durum",ServiceState=state,ServiceNote=note,RequestId=Guid.NewGuid().ToString("N"),Revision=remote.Current.Revision};
            // The request is stored before the call and deleted after any answer. If Call itself
            // throws, the file remains for verification. On success the server snapshot replaces
            // both remote.Current and data.
            StorePending(q);var r=remote.Call(q);if(!r.Ok){File.Delete(pendingFile);throw new InvalidOperationException(r.Error);}File.Delete(pendingFile);remote.Current=r.Snapshot;data=r.Snapshot.Data;return true;}
        catch(Exception x){MessageBox.Show(x.Message);return false;}}
    /// <summary>
    /// Builds the prefix, the local time as yyyyMMdd-HHmmss, and four hex characters from a new
    /// Guid. Two numbers made in the same second differ only in the random part.
    /// </summary>
    string PlanNumber(string prefix)=>prefix+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,4);
    void LegacyPlanList(){var f=Page("Talep, teklif ve sipariş");f.Controls.Add(L("",15));f.Controls.Add(L("",10));
        var search=Input("");search.Width=600;f.Controls.Add(search);
        // Column 0 is hidden but holds the plan id that every button uses to find the selected
        // plan.
        var g=Table(new[]{"Kimlik","No","Yön","Aşama","Tarih","Cari","Durum","Toplam (₺)"},310);g.Columns[0].Visible=false;
        // A plan matches on its number, party id or party name, or on an exact dd.MM.yyyy business
        // date. It also matches on a decimal equal to the party balance, on a line's quantity,
        // price or discount text, or on its status, ignoring case. An empty query matches every
        // plan, because Contains("") is true.
        Action fill=()=>{g.Rows.Clear();string q=search.Text;foreach(var p in data.Plans.Where(x=>x.Number.Contains(q)||x.Party.Contains(q)||data.Parties.First(i=>i.Id==x.Party).Name.Contains(q)||DateTime.TryParseExact(q,"dd.MM.yyyy",CultureInfo.CurrentCulture,DateTimeStyles.None,out _)&&BusinessData.BusinessDay(x.Date).ToString("dd.MM.yyyy")==q||decimal.TryParse(q,out _)&&data.Balance(x.Party)==decimal.Parse(q)||x.Lines.Any(l=>l.Qty.ToString()==q||l.Price.ToString()==q||l.Discount.ToString()==q)||string.Equals(data.PlanStatus(x),q,StringComparison.CurrentCultureIgnoreCase)).OrderBy(x=>x.Number))
            g.Rows.Add(p.Id,p.Number,p.Kind,p.Stage,BusinessData.BusinessDay(p.Date).ToString("dd.MM.yyyy"),data.Parties.First(x=>x.Id==p.Party).Name,data.PlanStatus(p),p.Total.ToString("N2"));};
        fill();search.TextChanged+=(a,b)=>fill();f.Controls.Add(g);
        Func<TradePlan> selected=()=>g.CurrentRow==null?null:data.Plans.First(x=>x.Id==Convert.ToString(g.CurrentRow.Cells[0].Value));
        var buttons=new FlowLayoutPanel{Width=1020,Height=110,WrapContents=true};
        buttons.Controls.Add(Btn("Yeni taslak",()=>PlanEditor(null), true));
        buttons.Controls.Add(Btn("İncele",()=>{var p=selected();if(p!=null)PlanDetails(p.Id);}, false));
        buttons.Controls.Add(Btn("Taslağı düzenle",()=>{var p=selected();if(p==null)return;if(p.Status!="Taslak")ShowMessage("Yalnız taslak düzenlenebilir.");else PlanEditor(p);},false));
        // Approval works only from Taslak status, and both the status and LastUtc are changed
        // inside Commit. Any other outcome shows the same refusal message.
        buttons.Controls.Add(Btn("Onayla",()=>{var p=selected();if(p!=null&&data.PlanStatus(p)=="Taslak"&&Commit(()=>{p.Status="Onaylandı";p.LastUtc=BusinessData.UtcNow();}))PlanList();else ShowMessage("Bu belge onaylanamaz.");},false));
        buttons.Controls.Add(Btn("Devam belgesi oluştur",()=>{var p=selected();if(p==null||p.Status!="Onaylandı")return;
            // From the Teklif stage, any line priced zero or less blocks the follow-up document.
            if(p.Stage=="Teklif"&&p.Lines.Any(x=>x.Price<=0)){ShowMessage("Fiyatı olmayan satırlar pasif kaldı. Gerçek satışla devam etmek isterseniz önce fiyat girin (0 fiyatlı kayıt sistemde tutulmaz).");return;}
            // Stages move Talep → Teklif → Sipariş. A Sipariş has no next stage, so the button
            // does nothing.
            var next=p.Stage=="Talep"?"Teklif":p.Stage=="Teklif"?"Sipariş":null;if(next==null)return;
            var child=new TradePlan{Id="PLN-"+Guid.NewGuid().ToString("N"),Number=PlanNumber(next=="Teklif"?"TKLF":"SIP"),Kind=p.Kind,Party=p.Party,Stage=next,Date=p.Date,Parent=p.Id,Note=p.Note};
            // Only priced lines are copied, each with a new id, so a Talep's unpriced lines are
            // left out. If no line remains, no child is created.
            foreach(var l in p.Lines)if(l.Price>0)child.Lines.Add(new TradePlanLine{Id="LN-"+Guid.NewGuid().ToString("N"),Item=l.Item,Qty=l.Qty,Price=l.Price,Discount=l.Discount,VatRate=l.VatRate,PriceIncludesVat=l.PriceIncludesVat});
            if(child.Lines.Count==0){ShowMessage("Devam edilecek satır yok. Önce belgedeki fiyatları düzeltin.");return;}
            if(Commit(()=>data.Plans.Add(child)))PlanList();else ShowMessage("Devam belgesi oluşturulamadı.");
        },false));
        buttons.Controls.Add(Btn("Teslim / mal kabul",()=>{var p=selected();if(p==null||p.Status!="Onaylandı"||p.Stage=="Talep")return;bool sales=p.Kind=="Satış";
            if(p.Stage=="Teklif"){ShowMessage("Teklif doğrudan teslim veya mal kabul etmez. Önce bağlı siparişe veya yeni sipariş oluşturun.");return;}
            // Each line is sent with its order remainder from RemainingOrder. A line ordered 10
            // with 4 delivered goes with 6. Lines with 0 left are filtered out before FromPlan.
            var lines=p.Lines.Select(l=>new Line(l.Id,l.Item,data.RemainingOrder(p.Id,l.Id),l.Price,l.Discount,l.VatRate,l.PriceIncludesVat)).ToList();
            var selections=new Dictionary<string,TraceSelection>();
            using(var d=Editor(sales?"Sipariş teslimatı":"Sipariş mal kabulü")){var panel=Flow(d,true);
                var fields=lines.Select(l=>TraceFields(panel,l.Item,null)).ToArray();
                // Every tracked line must receive a selection before the dialog closes. Selections
                // are keyed by the plan line id.
                panel.Controls.Add(Btn("Devam",()=>{ for(int i=0;i<lines.Count;i++){var value=fields[i]();if(data.TrackingMode(lines[i].Item)!="Yok"&&value==null){ShowMessage("Seri veya lot takipli kalemler için kimlik seçin.");return;} if(value!=null)selections[lines[i].Id]=value;} d.DialogResult=DialogResult.OK;d.Close();},true));if(d.ShowDialog(this)!=DialogResult.OK)return;}
            // Any failed Commit is reported as an insufficient order remainder or insufficient
            // stock.
            if(!Commit(()=>data.FromPlan(p.Id,lines.Where(l=>l.Qty>0).ToList(),selections)))ShowMessage("Sipariş kalanı veya stok yetersiz.");else PlanList();
        },false));
        // Only approved plans are cancelled. A failed Commit returns without refreshing.
        buttons.Controls.Add(Btn("Planı iptal et",()=>{var p=selected();if(p!=null&&p.Status=="Onaylandı"&&!Commit(()=>data.CancelPlan(p.Id)))return;RefreshLan();},false));
        f.Controls.Add(buttons);f.Controls.Add(Btn("CSV aktar",()=>{if(g.Rows.Count==0)return;using(var d=new SaveFileDialog{InitialDirectory=ExportDir.FullName,FileName="Talep_Teklif_Siparis_"+Stamp()+".csv",Filter="CSV (*.csv)|*.csv",AddExtension=true})
            if(d.ShowDialog()==DialogResult.OK){var rows="Belge No;Yön;Aşama;Tarih;Cari;Durum;Toplam"+Environment.NewLine;foreach(DataGridViewRow r in g.Rows)rows+=Join(r)+Environment.NewLine;File.WriteAllText(d.FileName,rows,new System.Text.UTF8Encoding(true));Preview("Dışa aktarım",d.FileName);}},false));}
    /// <summary>
    /// Read-only plan page showing the header, the lines with computed totals, and the entries
    /// linked to the plan.
    /// </summary>
    void LegacyPlanDetails(string id){var p=data.Plans.First(x=>x.Id==id);var f=Page("Plan / "+p.Number);f.Controls.Add(L(p.Kind+" / "+p.Stage+" / "+data.PlanStatus(p),17));
        f.Controls.Add(L("Cari: "+data.Parties.First(x=>x.Id==p.Party).Name+"\nKaynak: "+(p.Parent==null?"Doğrudan oluşturuldu":data.Plans.First(x=>x.Id==p.Parent).Number)+"\nNot: "+p.Note,11));
        // Line totals come from l.Document(l.Qty). The remainder column is filled only for plans
        // in the Sipariş stage.
        var g=Table(new[]{"Ürün","Miktar","Fiyat","İndirim %","KDV %","Toplam","Kalan"},270);foreach(var l in p.Lines)g.Rows.Add(data.Items.First(x=>x.Id==l.Item).Name,l.Qty,l.Price,l.Discount,l.VatRate,l.Document(l.Qty).Total,p.Stage=="Sipariş"?data.RemainingOrder(p.Id,l.Id).ToString("N2"):"—");
        f.Controls.Add(g);f.Controls.Add(L("",15));
        var docs=Table(new[]{"Kimlik","Belge","Tarih","Ürün","Miktar","Tutar","Durum"},220);
        // Entries are matched on their Plan id, and the product name is looked up from the entry's
        // Material.
        foreach(var e in data.Entries.Where(x=>x.Plan==p.Id))docs.Rows.Add(e.Id,e.DocumentNo,BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"),data.Items.First(x=>x.Id==e.Material).Name,e.Qty,e.Amount,e.Cancelled?"İptal":"Kayıtlı");
        f.Controls.Add(docs);
        f.Controls.Add(L("",10));f.Controls.Add(Btn("CSV aktar",()=>{using(var d=new SaveFileDialog{InitialDirectory=ExportDir.FullName,FileName="Belge_Plani_"+Stamp()+".csv",Filter="CSV (*.csv)|*.csv",AddExtension=true})
            if(d.ShowDialog()==DialogResult.OK){var rows="Ürün;Miktar;Fiyat;İndirim;KDV;Toplam;Kalan"+Environment.NewLine;foreach(DataGridViewRow r in g.Rows)rows+=Join(r)+Environment.NewLine;File.WriteAllText(d.FileName,rows,new System.Text.UTF8Encoding(true));Preview("Dışa aktarım",d.FileName);}},false));}
}
