/*
 * Builds the production screens: recipe and job lists, editors that create recipe versions, plan
 * jobs and complete them, and a capacity scenario that turns selected open jobs and user-entered
 * minute estimates into a plan per day and per work center. Each editor checks its inputs and
 * passes them to a data call wrapped in Commit. On success it closes and rebuilds the production
 * page. The capacity flow starts in CapacityPage, which collects a CapacityRequest, and continues
 * in ShowCapacityPlan, which computes the plan locally or through the remote API and shows three
 * result tables. The request used there is reused for recalculation, CSV export and saving the
 * scenario.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.IO.Ports; using System.Linq; using System.Reflection; using System.Security; using System.Net.NetworkInformation; using System.ServiceProcess; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text.RegularExpressions; using System.Text; using System.Threading; using System.Windows.Forms; using System.Xml.Linq; using System.Xml.XPath;
using System.Web.Script.Serialization;
using Microsoft.Win32;
partial class App:Form{

        void CapacityPage(){
            // Nothing is built when capacity access is refused. ShowCapacityPlan repeats the check
            // because the recalculate button calls it directly.
            if(!CapacityAccess())return;
            try{
                // With a server connection, LoadRemote runs before the page and job list are
                // built, so the list is drawn from whatever state it leaves in data.
                if(remote!=null)LoadRemote();
                var p=Page("Üretim kapasitesi ve takvim");
                p.Controls.Add(Btn("Kayıtlı kapasite senaryosunu aç",OpenCapacityScenario,false));
                p.Controls.Add(L("",15));p.Controls.Add(L("",10));
                var period=new FlowLayoutPanel{Width=1000,Height=65};p.Controls.Add(period);
                period.Controls.Add(L("Senaryo dönemi: ",10));
                var start=new TurkishDateTimePicker{Width=180,Value=DateTime.Today};
                var end=new TurkishDateTimePicker{Width=180,Value=DateTime.Today.AddDays(30)};
                period.Controls.Add(start);period.Controls.Add(end);
                // Daily minutes per work center default to 480 and accept 0.01 up to 1440, the
                // number of minutes in a day.
                var minutes=Number(p,"Her iş merkezi için günlük kullanılabilir dakika (molalar hariç)",480,.01m,1440);
                minutes.Name="capacityDailyMinutes";
                var calendarPolicy=new FlowLayoutPanel{Width=1000,Height=35};p.Controls.Add(calendarPolicy);
                var saturday=new CheckBox{Text="Cumartesi çalışılır",AutoSize=true};
                var sunday=new CheckBox{Text="Pazar çalışılır",AutoSize=true};
                calendarPolicy.Controls.Add(saturday);calendarPolicy.Controls.Add(sunday);
                // The button closures below capture this variable. The exception button replaces
                // the whole list, and the calculate button reads whichever list is current when it
                // is clicked.
                var exceptions=new List<CapacityOverride>();
                p.Controls.Add(Btn("Tatil / bakım / günlük süre ayarla",()=>{
                    // The prompt is filled with the current exceptions turned back into text, so
                    // the user edits the existing set instead of starting over. An empty list
                    // gives an empty prompt.
                    var r=Prompt("Takvim istisnası","Tarih aralığı baş:bitiş · boş veya 0 dk=çalışılmaz · 60=yarım gün · 480=normal. İş merkezlerini virgülle ayırın; boş bırakılırsa tüm merkezler. Mevcut isteğe bağlı 5. alan varsayılan süredir. Örnek: dar bakım: 07.07.2026:14.07.2026,0 milk ingredient line; hızlı test: 2026-07-20:2026-07-20,120 A",exceptions.Count==0?"":CapacityOverrides.Values(exceptions));
                    // Cancelling the prompt leaves the existing exceptions untouched.
                    if(r==null)return;
                    exceptions=CapacityOverrides.Parse(r);Note("Takvim istisnaları güncellendi; Canivia hesap yapmadı.");
                },false));
                var inputs=Table(new[]{"Seç","İş emri","Mamul","İş merkezi","Hedef tarih","Tahmini TOPLAM dk"},330);
                inputs.Name="capacityInputs";inputs.ReadOnly=false;inputs.Columns.RemoveAt(0);inputs.Columns.Insert(0,new DataGridViewCheckBoxColumn{HeaderText="Seç",Name="capacitySelected",FillWeight=35});
                // Only the selection checkbox (column 0) and the estimated minutes (column 5) can
                // be edited; every other column is read-only.
                foreach(DataGridViewColumn column in inputs.Columns)column.ReadOnly=column.Index!=0&&column.Index!=5;
                // Open jobs are those not cancelled and without a Group. They are sorted by due
                // date, then by id with ordinal comparison, which is the priority order the label
                // describes.
                var open=data.ProductionJobs.Where(j=>!j.Cancelled&&string.IsNullOrEmpty(j.Group)).OrderBy(j=>j.Due).ThenBy(j=>j.Id,StringComparer.Ordinal).ToList();
                // Single throws when a job's recipe or product is missing or duplicated. That
                // exception reaches the outer catch, so the page shows an operation problem
                // instead of a partial table. Blank centers are shown as unassigned, and every
                // estimate starts at 0.
                foreach(var j in open.Take(1000)){var r=data.Recipes.Single(x=>x.Id==j.Recipe);inputs.Rows.Add(false,j.Id,data.Items.Single(i=>i.Id==r.Product).Name,string.IsNullOrWhiteSpace(j.Center)?"Atanmamış":j.Center,BusinessData.BusinessDay(j.Due).ToString("dd.MM.yyyy"),0m);}
                p.Controls.Add(inputs);p.Controls.Add(L(open.Count+" açık emir; ilk 1000 listelenir. Bir senaryoda en çok 100 emir, 93 takvim günü ve 8000 sonuç satırı kullanılır. Seçilmemiş emirler kapasiteden düşülmez. Öncelik: en erken hedef tarih, eşitlikte iş emri kimliği.",10));
                p.Controls.Add(Btn("Seçilenlerle kapasiteyi hesapla",()=>{
                    // Both ends are normalized to business days before conversion. An end before
                    // the start is rejected, while equal days give a one-day scenario.
                    var first=CapacityCalendar.Day(BusinessData.BusinessDay(start.Value));
                    var last=CapacityCalendar.Day(BusinessData.BusinessDay(end.Value));
                    if(last<first)throw new InvalidOperationException("Kapasite dönemi başlangıçtan önce bitemez.");
                    var selected=new HashSet<string>();
                    foreach(DataGridViewRow r in inputs.Rows){
                        // Rows whose checkbox is unchecked or still null are skipped, so only
                        // checked rows become estimates.
                        if(!(r.Cells[0].Value is bool) || !(bool)r.Cells[0].Value)continue;
                        // A blank id, or an id already collected, stops the whole calculation, so
                        // each job gives exactly one estimate.
                        var id=Convert.ToString(r.Cells[1].Value);if(string.IsNullOrWhiteSpace(id)||!selected.Add(id))throw new InvalidOperationException("Aynı iş emri tek satırda bulunmalıdır.");
                        // Jobs are read again at click time, so a job cancelled or completed after
                        // the page was built is refused instead of being scheduled.
                        var job=data.ProductionJobs.FirstOrDefault(j=>j.Id==id);if(job==null||job.Cancelled||!string.IsNullOrEmpty(job.Group))throw new InvalidOperationException(id+" açık bir iş emri değil.");
                        // The return value is discarded. The call only matters through any
                        // exception Day raises for the due date, which stops the calculation
                        // before a request is built.
                        CapacityCalendar.Day(BusinessData.BusinessDay(job.Due));
                    }
                    // Estimates are sorted by id with ordinal comparison, and each takes its
                    // minutes from column 5 of the first row with that id. For example, checked
                    // jobs B with 120 and A with 60 become A:60, B:120. A non-numeric minutes cell
                    // makes Convert.ToDecimal throw.
                    ShowCapacityPlan(new CapacityRequest{Start=first,End=last,DailyMinutes=minutes.Value,SaturdayAvailable=saturday.Checked,SundayAvailable=sunday.Checked,Overrides=exceptions,Estimates=selected.OrderBy(x=>x,StringComparer.Ordinal).Select(id=>new CapacityEstimate{Job=id,Minutes=Convert.ToDecimal(inputs.Rows.Cast<DataGridViewRow>().First(r=>(Convert.ToString(r.Cells[1].Value)??"")==id).Cells[5].Value)}).ToList()});
                },true));
                p.Controls.Add(L("",10));
                p.Controls.Add(Btn("Kapasite rehberi",()=>GuidedHelpFor("KAPASITE-01"),false));p.Controls.Add(Btn("İş emirlerine dön",ProductionPage,false));
            }catch(Exception ex){ShowOperationProblem(ex.Message,"Kapasite ekranı",false);}
        }
        void ShowCapacityPlan(CapacityRequest request){
            if(!CapacityAccess())return;
            // Everything that follows (the calculation, the tab tag, recalculation and saving)
            // works on copy, not on the request the caller passed in.
            var copy=WireJson.Clone(request);
            // Without a server, the plan is computed locally from data. With a server, the
            // production-capacity operation is requested and its Capacity result is used.
            var plan=remote==null?data.PlanCapacity(copy):remote.Require(new ApiRequest{Op="production-capacity",CapacityRequest=copy}).Capacity;
            // A null plan, such as a server reply without a capacity result, becomes an error
            // instead of an empty page.
            if(plan==null)throw new InvalidOperationException("Kapasite planı alınamadı. Ana bilgisayarda bu özelliği destekleyen sürüm gereklidir.");
            // When exceptions were supplied, a plan whose CalendarVersion is below 2 is rejected
            // rather than shown. With no exceptions, any calendar version is accepted.
            if(copy.Overrides!=null&&copy.Overrides.Count>0&&plan.CalendarVersion<2)throw new InvalidOperationException("Ana bilgisayar günlük takvim istisnalarını desteklemiyor. İstemci ve sunucuyu aynı güncel sürüme yükseltin; istisnasız sonuç kullanılmadı.");
            var p=Page("Kapasite planı sonucu");
            // The selected tab's Tag keeps a reference to the request that produced this result
            // page.
            if(tabs!=null&&tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new CapacityPageReference{Request=copy};
            p.Controls.Add(L(CapacityCalendar.Display(plan.StartDay)+" – "+CapacityCalendar.Display(plan.EndDay)+" · "+plan.SelectedJobs+" / "+plan.OpenJobs+" açık emir seçildi · günlük "+plan.DailyMinutes.ToString("0.##")+" dk / iş merkezi",13));
            p.Controls.Add(L("",10));
            var jobs=Table(new[]{"İş emri","Mamul","Merkez","Hedef","İlk plan günü","Son plan günü","Tahmin dk","Yerleşen dk","Kalan dk","Hedef riski"},260);jobs.Name="capacityJobs";
            // The risk text is chosen in order: Late comes first, then any remaining minutes,
            // otherwise the job is within target. For example, Late false with Remaining 30 reads
            // as remaining work.
            foreach(var j in plan.Jobs)jobs.Rows.Add(j.Job,j.Product,j.Center,CapacityCalendar.Display(j.DueDay),CapacityCalendar.Display(j.FirstDay),CapacityCalendar.Display(j.LastDay),j.Estimated,j.Scheduled,j.Remaining,j.Late?"Hedef aşımı":j.Remaining>0?"Kalan iş var":"Hedef içinde");
            p.Controls.Add(jobs);
            var days=Table(new[]{"Tarih","İş merkezi","Kapasite dk","Planlanan dk","Boş dk"},220);days.Name="capacityDays";
            foreach(var d in plan.Days)days.Rows.Add(CapacityCalendar.Display(d.Day),d.Center,d.Capacity,d.Used,d.Free);
            p.Controls.Add(days);
            var slices=Table(new[]{"Tarih","İş merkezi","İş emri","Dakika"},200);slices.Name="capacitySlices";
            foreach(var sl in plan.Slices)slices.Rows.Add(CapacityCalendar.Display(sl.Day),sl.Center,sl.Job,sl.Minutes);
            p.Controls.Add(slices);
            var fp=new FlowLayoutPanel{Width=1000,Height=110};p.Controls.Add(fp);
            // Recalculation sends the same request again, so the estimates stay fixed while the
            // calculation reruns on current data.
            fp.Controls.Add(Btn("Aynı tahminlerle yeniden hesapla",()=>ShowCapacityPlan(copy),true));
            fp.Controls.Add(Btn("CSV emir planı",()=>Export("uretim-kapasite-emirler.csv",plan.ToCsv()),false));
            fp.Controls.Add(Btn("CSV günlük kapasite",()=>Export("uretim-kapasite-gunluk.csv",plan.DailyCsv()),false));
            fp.Controls.Add(Btn("CSV iş dağılımı",()=>Export("uretim-kapasite-dagilim.csv",plan.SliceCsv()),false));
            fp.Controls.Add(Btn("Senaryoyu dosyaya kaydet",()=>SaveCapacityScenario(copy),false));
            fp.Controls.Add(Btn("Kayıtlı senaryoyu aç",OpenCapacityScenario,false));fp.Controls.Add(Btn("Yeni senaryo",CapacityPage,false));
            // The footer shows the plan revision, the calculation time converted from UTC to local
            // time, and the fingerprint.
            p.Controls.Add(L("Sunucu veri sürümü: "+plan.Revision+" · Hesaplama: "+plan.CalculatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")+" · Özet: "+plan.Fingerprint,9));
        }
    void ProductionPage(){
        var p=Page("Reçeteler ve iş emirleri");
        p.Controls.Add(L("",11));
        var recipes=Table(new[]{"Kimlik","Mamul","Ad","Sürüm","Baz miktar","Durum","Bileşen"},190);
        // First throws if a recipe's product item is missing, which stops the page from being
        // built.
        foreach(var r in data.Recipes)recipes.Rows.Add(r.Id,data.Items.First(i=>i.Id==r.Product).Name,r.Name,r.Version,r.BaseQty,r.Published?"Yayınlandı":"Taslak",r.Lines.Count);
        p.Controls.Add(recipes);var rec=new FlowLayoutPanel{Width=1000,Height=65};p.Controls.Add(rec);
        rec.Controls.Add(Btn("Yeni reçete",()=>RecipeEditor(null),true));
        rec.Controls.Add(Btn("Seçilenden yeni sürüm",NewRecipeVersion,false));
        rec.Controls.Add(Btn("Yayınla",PublishRecipe,false));
        var jobs=Table(new[]{"İş emri","Mamul","Miktar","Hedef tarih","İş merkezi","Durum","Malzeme maliyeti","İşçilik","Genel gider","Birim maliyet"},260);
        // Status is derived in order: a cancelled job shows as cancelled; a job without Group is
        // planned; a Group that matches an entry id counts as completed; a Group with no matching
        // entry shows as production cancelled.
        foreach(var j in data.ProductionJobs){var r=data.Recipes.First(x=>x.Id==j.Recipe);string s=j.Cancelled?"İptal":(string.IsNullOrEmpty(j.Group)?"Planlandı":(data.Entries.Any(e=>e.Id==j.Group)?"Tamamlandı":"Üretim iptal"));jobs.Rows.Add(j.Id,data.Items.First(i=>i.Id==r.Product).Name,j.Qty,BusinessData.BusinessDay(j.Due).ToString("dd.MM.yyyy"),j.Center,s,j.MaterialCost,j.LaborCost,j.OverheadCost,data.ProductionUnitCost(j));}
        p.Controls.Add(jobs);var jp=new FlowLayoutPanel{Width=1000,Height=110};p.Controls.Add(jp);
        jp.Controls.Add(Btn("Kapasite ve takvim",CapacityPage,false));
        jp.Controls.Add(Btn("İş emri planla",ProductionPlanEditor,true));
        // Needs and completion only act when a job row is current; otherwise nothing happens.
        jp.Controls.Add(Btn("Malzeme ihtiyacı / rezervasyon",()=>{if(jobs.CurrentRow!=null)ProductionNeeds(Convert.ToString(jobs.CurrentRow.Cells[0].Value));},false));
        jp.Controls.Add(Btn("Çok seviyeli ihtiyaç / satın alma",()=>MultiProductionPlan(Convert.ToString(jobs.CurrentRow?.Cells[0].Value)),false));jp.Controls.Add(Btn("Üretimi tamamla",()=>{if(jobs.CurrentRow!=null)ProductionCompleteEditor(Convert.ToString(jobs.CurrentRow.Cells[0].Value));},false));
        jp.Controls.Add(Btn("İş emrini iptal et",()=>CancelProduction(Convert.ToString(jobs.CurrentRow?.Cells[0].Value)),false));
        jp.Controls.Add(Btn("CSV dışa aktar",()=>Export("uretim-dokumu.csv",data.ProductionCsv()),false));p.Controls.Add(L("",10));
    }
    
    
    void RecipeEditor(ProductRecipe previous){
        // The dialog is modal and disposed when the using block ends. previous is null for a new
        // recipe and holds the source recipe when a new version is made from it.
        using(var d=new Form{Text="Reçete / yeni sürüm",Size=new Size(1150,820),StartPosition=FormStartPosition.CenterParent,Font=this.Font,BackColor=bg}){
        var p=Flow(d,true);
        var name=Field(p,"Reçete adı",previous==null?"":previous.Name);
        var product=Select(p,"Üretilecek mamul",data.Items.Where(x=>!x.ServiceOnly).Select(x=>x.Id+" | "+x.Name).ToArray());
        if(previous!=null)ChooseKey(product,previous.Product);
        var basis=Number(p,"Reçetenin baz mamul miktarı",previous==null?1:previous.BaseQty,.01m,1000000);
        var material=Select(p,"Bileşen / hammadde",data.Items.Where(x=>!x.ServiceOnly).Select(x=>x.Id+" | "+x.Name).ToArray());
        // The code and name columns are locked; quantity, waste percent and unit cost stay
        // editable.
        var lines=Table(new[]{"Kod","Hammadde","Baz miktar için tüketim","Fire %","Kaydedilen birim maliyet"},230);lines.ReadOnly=false;lines.Columns[0].ReadOnly=lines.Columns[1].ReadOnly=true;
        if(previous!=null)foreach(var l in previous.Lines)lines.Rows.Add(l.Item,data.Items.First(x=>x.Id==l.Item).Name,l.Qty,l.WastePercent,l.UnitCost);
        // The item id is the text before the '|' in the selected entry. A negative standard cost
        // is entered as 0.
        p.Controls.Add(Btn("Bileşen ekle",()=>{var it=data.Items.First(x=>x.Id==material.SelectedItem.ToString().Split('|')[0].Trim());lines.Rows.Add(it.Id,it.Name,0,0,it.StandardCost<0?0:it.StandardCost);},false));
        p.Controls.Add(lines);var ff=new FlowLayoutPanel{Width=1000,Height=60};p.Controls.Add(ff);
        ff.Controls.Add(Btn("Satırı kaldır",()=>{if(lines.CurrentRow!=null && !lines.CurrentRow.IsNewRow)lines.Rows.Remove(lines.CurrentRow);},false));
        // Every row except the new-row placeholder is checked before anything is saved. Quantity
        // must be above zero, and waste and cost must be zero or more. One bad row throws, and
        // nothing is stored.
        ff.Controls.Add(Btn("Taslak reçeteyi kaydet",()=>{var list=new List<RecipeLine>();foreach(DataGridViewRow r in lines.Rows)if(!r.IsNewRow){decimal q=Convert.ToDecimal(r.Cells[2].Value),w=Convert.ToDecimal(r.Cells[3].Value),c=Convert.ToDecimal(r.Cells[4].Value);if(q<=0 || w<0 || c<0)throw new Exception("Miktar sıfırdan, fire ve maliyet negatif olamaz.");list.Add(new RecipeLine{Item=Convert.ToString(r.Cells[0].Value),Qty=q,WastePercent=w,UnitCost=c});}
            // An empty id is passed for a brand-new recipe, otherwise the source recipe's id. When
            // Commit reports failure, the dialog stays open with the user's input.
            if(!Commit(()=>data.SaveRecipe(previous==null?"":previous.Id,name.Text,ID(product),basis.Value,list)))return;
            data.Admin("Reçete taslağı kaydedildi","Yeni draft: "+name.Text);
            d.Close();ProductionPage();Note("Reçete taslak olarak kaydedildi. Üretim için yayınlayın.");},true));
        d.ShowDialog(this);
        }
    }
    
    void ProductionPlanEditor(){
        using(var d=Editor("Üretim iş emri planla")){
        var p=Flow(d,true);
        var recipe=Select(p,"Yayınlanmış reçete",data.Recipes.Where(x=>x.Published).Select(x=>x.Id+" | "+x.Name+" / v"+x.Version).ToArray());
        var qty=Number(p,"Üretilecek mamul miktarı",1,.01m,1000000);
        var from=Select(p,"Hammadde deposu",DepotOptions());
        var to=Select(p,"Mamul giriş deposu",DepotOptions());
        var due=new TurkishDateTimePicker{Width=300,Value=DateTime.Today};
        p.Controls.Add(L("",10));p.Controls.Add(due);
        var center=Field(p,"İş merkezi / makine","");
        // The list starts with an independent-production entry. The remaining entries are
        // approved, non-cancelled sales orders at the order stage.
        var orders=Select(p,"Satış siparişi (isteğe bağlı)",new[]{" | Bağımsız üretim"}.Concat(data.Plans.Where(x=>x.Stage=="Sipariş" && x.Kind=="Satış" && x.Approved && !x.Cancelled).Select(x=>x.Id+" | "+x.Number)).ToArray());
        p.Controls.Add(Btn("İş emrini kaydet",()=>{
            var r=data.Recipes.First(x=>x.Id==ID(recipe));var order=(string)orders.SelectedItem;string o=order.Contains("|")?ID(order):"";
            // The due date is normalized to a business day. The raw material and finished goods
            // depots are passed separately, so they may differ.
            if(!Commit(()=>data.PlanProduction(r.Product,r.Id,qty.Value,ID(from),ID(to),BusinessData.BusinessDay(due.Value),center.Text,o)))return;
            data.Admin("Üretim iş emri planlandı","Malzeme henüz düşülmedi: "+center.Text);d.Close();ProductionPage();Note("İş emri planlandı. Malzeme tamamlanınca düşülür; maliyet bileşenleri sonradan düzeltilebilir.");},true));
        d.ShowDialog(this);
        }
    }
    void ProductionNeeds(string id){
        var p=Page("Malzeme ihtiyacı / "+id);
        var g=Table(new[]{"Hammadde","Normal sarf","Fire","Toplam ihtiyaç","Depo stoğu","Diğer emir rezervi","Kullanılabilir","Eksik miktar"},330);
        // MaterialPlan returns one row per material: normal use, waste, total need, stock on hand,
        // other jobs' reservations, availability and shortage.
        foreach(var m in data.MaterialPlan(id))g.Rows.Add(data.Items.First(x=>x.Id==m.Item).Name,m.Normal,m.Waste,m.Required,m.OnHand,m.OtherReserved,m.Available,m.Shortage);
        p.Controls.Add(g);p.Controls.Add(L("",11));p.Controls.Add(Btn("CSV dışa aktar",()=>Export("production.csv",data.ProductionCsv()),false));p.Controls.Add(Btn("Çok seviyeli ihtiyaç / satın alma",()=>MultiProductionPlan(id),true));
    }
    void ProductionCompleteEditor(string id){
        using(var d=Editor("Üretimi tamamla")){var p=Flow(d,true);
        p.Controls.Add(L(id,13));
        var traceChoices=ProductionTraceFields(p,id);
        // Labor and overhead accept 0 up to one billion, and minutes 0 up to one million; zero is
        // allowed for all three.
        var labor=Number(p,"Toplam işçilik maliyeti",0,0,1000000000);var overhead=Number(p,"Toplam genel gider payı",0,0,1000000000);var minutes=Number(p,"Gerçekleşen çalışma süresi (dakika)",0,0,1000000);
        p.Controls.Add(L("",10));p.Controls.Add(Btn("Üretimi ve maliyeti kaydet",()=>{try{decimal l=labor.Value,o=overhead.Value,m=minutes.Value;
            // Ids starting with JOB- take the traceable path, which needs lot or serial choices
            // for the consumed components. Any other id is completed through the legacy path
            // without them.
            if(ID(id).StartsWith("JOB-")){
                var selected=new Dictionary<string,TraceSelection>();
                // Each trace field is read at click time. A blank key or a null selection stops
                // everything before a commit.
                foreach(var control in traceChoices){var key=control.Key;var chosen=control.Value();if(string.IsNullOrWhiteSpace(key)||chosen==null)throw new InvalidOperationException("Tüketilen bütün serilerin kimliği girilmelidir.");selected[key]=chosen;}
                if(!Commit(()=>data.CompleteProductionWithTraceableComponents(id,selected,l,o,m)))return;
            }else if(!Commit(()=>data.CompleteLegacyProduction(id,l,o,m)))return;
            // Any check or commit exception is shown as a note, and the dialog stays open.
            data.Admin("Üretim tamamlandı, malzeme ve maliyet kaydedildi",id);d.Close();ProductionPage();Note("Üretim mal hareketi ve üretim ile malzeme kullanım maliyeti yayımlandı.");}catch(Exception ex){Note(ex.Message);}},true));
        d.ShowDialog(this);
        }
    }
}
