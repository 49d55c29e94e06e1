/*
 * Edits and advances trade plans, and runs the confirmation step that trade writes pass through.
 * PlanEditor, ConvertPlanEditor and FulfillOrderEditor build modal dialogs whose buttons change
 * data through Save and then rebuild the plan list. Fulfilment hands the stock and document work
 * to ApplyIfVerified. A trade commit runs in a fixed order: refuse while a pending remote request
 * exists, prepare a TradeReview from current data, check that role and data still match, show the
 * review, check again, then apply it with its follow-up recorders inside one Commit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

partial class App:Form {
    /// <summary>
    /// Opens a modal editor for a new plan (existing is null) or for an unapproved, uncancelled
    /// draft. The grid is only a working copy: nothing reaches data until the save button validates
    /// every row and replaces the plan by id.
    /// </summary>
    void PlanEditor(TradePlan existing) {
        if(existing!=null&&(existing.Approved||existing.Cancelled)){MessageBox.Show("Yalnız etkin taslak düzenlenebilir. Onaylı belgeyi inceleyebilir veya izli iptal edebilirsiniz.");return;}
        // Without parties and items the selection lists would be empty, so the editor refuses to
        // open.
        if(data.Parties.Count==0||data.Items.Count==0){MessageBox.Show("Önce cari ve ürün kartlarını oluşturun veya Excel/CSV ile aktarın.");return;}
        var d=new Form{Text="Talep / teklif / sipariş taslağı",Size=new Size(1210,870),MinimumSize=new Size(1050,760),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg};
        try {
        var p=Flow(d,true);p.Padding=new Padding(18);
        var top=new FlowLayoutPanel{Width=1120,Height=160,WrapContents=true};
        var number=Field(top,"Belge no",existing==null?PlanNumber("PLN"):existing.Number);number.Width=300;
        var kind=Select(top,"Yön","Satış","Alış");kind.Width=200;
        var stage=Select(top,"Aşama","Talep","Teklif","Sipariş");stage.Width=200;
        var party=Select(top,"Cari",data.Parties.Select(x=>x.Id+" | "+x.Name).ToArray());party.Width=400;
        // For a child plan, kind and party stay locked to the parent. Stage can never be changed
        // on an existing plan, and new plans start at Teklif.
        if(existing!=null) {kind.SelectedItem=existing.Kind;stage.SelectedItem=existing.Stage;ChooseKey(party,existing.Party);kind.Enabled=existing.Parent==null;stage.Enabled=false;party.Enabled=existing.Parent==null;}
        else stage.SelectedItem="Teklif";
        top.SetFlowBreak(stage,true);p.Controls.Add(top);
        var choose=Select(p,"Ürün",data.Items.Select(x=>x.Id+" | "+x.Name).ToArray());
        var g=Table(new[]{"Kod","Ürün","Birim","Miktar","Fiyat","İndirim %","KDV %","Dahil?","Matrah","KDV","Toplam"},300);g.Width=1120;g.ReadOnly=false;
        // Columns 0–2 and the computed columns 8–10 are read-only. The text column at 7 is swapped
        // for a checkbox column of the same name, so the VAT-included flag is held as a boolean.
        for(int c=0;c<=2;c++)g.Columns[c].ReadOnly=true;g.Columns[8].ReadOnly=g.Columns[9].ReadOnly=g.Columns[10].ReadOnly=true;g.Columns.RemoveAt(7);
        g.Columns.Insert(7,new DataGridViewCheckBoxColumn{Name="Dahil?",HeaderText="Dahil?"});
        // Prices stay editable unless the plan was derived from a Teklif. A Sipariş copied from a
        // quotation keeps the quoted price, discount, VAT rate and inclusion flag.
        bool editablePrices=existing==null||existing.Parent==null||data.Plans.First(x=>x.Id==existing.Parent).Stage!="Teklif";
        if(!editablePrices)for(int c=4;c<=7;c++)g.Columns[c].ReadOnly=true;
        // totals is declared before it is assigned so that the event handler and add can call it.
        // refreshing stops the cell writes made by totals from re-entering through
        // CellValueChanged.
        Action totals=null;bool refreshing=false;
        g.CellValueChanged+=delegate{
            if(refreshing)return;
            totals();
        };
        // add(null) builds a new line from the chosen item card, while a non-null line is shown as
        // given. The row Tag keeps the line id, so saving preserves it.
        Action<TradePlanLine> add=null;add=delegate(TradePlanLine s){
            if(s==null){
                ItemCard c=choose.SelectedIndex<0?null:data.Items.FirstOrDefault(x=>x.Id==choose.SelectedItem.ToString().Split('|')[0].Trim());if(c==null){MessageBox.Show("Ürünü seçin.");return;}
                // The same item in the same unit may appear only once.
                if(g.Rows.Cast<DataGridViewRow>().Any(r=>!r.IsNewRow&&Convert.ToString(r.Cells[0].Value)==c.Id&&Convert.ToString(r.Cells[2].Value)==c.Unit)){MessageBox.Show("Aynı ürün aynı birimde zaten var.");return;}
                // A new line starts at quantity 1 with the card's sale price, VAT rate and
                // VAT-included flag. Its id is built from 12 hex characters of a Guid.
                s=new TradePlanLine{Id="L-"+Guid.NewGuid().ToString("N").Substring(0,12),Item=c.Id,Unit=c.Unit,Qty=1,Price=c.SalePrice,VatRate=c.VatRate,Included=c.SalePriceIncludesVat};
            }
            ItemCard card=data.Items.FirstOrDefault(x=>x.Id==s.Item);
            int i=g.Rows.Add(s.Item,card==null?s.Item:card.Name,s.Unit,s.Qty.ToString("0.##"),s.Price.ToString("N2"),s.DiscountRate.ToString("N2"),s.VatRate.ToString("0.##"),s.Included,"","","");g.Rows[i].Tag=s.Id;totals();
        };
        totals=delegate(){
            refreshing=true;
            try {
                foreach(DataGridViewRow r in g.Rows){
                    if(r.IsNewRow)continue;
                    decimal quantity,price,discountRate,vatRate;
                    // A cell that does not parse counts as 0, because TryParse leaves 0 on
                    // failure.
                    decimal.TryParse(Convert.ToString(r.Cells[3].Value),out quantity);decimal.TryParse(Convert.ToString(r.Cells[4].Value),out price);
                    decimal.TryParse(Convert.ToString(r.Cells[5].Value),out discountRate);decimal.TryParse(Convert.ToString(r.Cells[6].Value),out vatRate);
                    // Discount is clamped to 0–100 and VAT to non-negative here for display only.
                    // The save path rejects such values instead.
                    discountRate=Math.Min(100,Math.Max(0,discountRate));vatRate=Math.Max(0,vatRate);bool included=Convert.ToBoolean(r.Cells[7].Value);
                    // Example: quantity 3, price 10 and discount 15 give a unit price of 8.50 and
                    // an amount of 25.50. With VAT 20 included, net is 25.50/1.20 = 21.25 and VAT
                    // is 4.25. With VAT excluded, VAT is 5.10 and the total is 30.60.
                    decimal amount=Math.Round(quantity*Math.Round(price*(100-discountRate)/100,2),2);
                    decimal net=included?Math.Round(amount/(1+vatRate/100),2):amount;decimal vat=included?amount-net:Math.Round(amount*vatRate/100,2);
                    r.Cells[8].Value=net.ToString("N2");r.Cells[9].Value=vat.ToString("N2");r.Cells[10].Value=(net+vat).ToString("N2");
                }
            } finally{refreshing=false;}
        };
        if(existing!=null)foreach(var line in existing.Lines)add(WireJson.Clone(line));
        var bar=new FlowLayoutPanel{Width=1120,Height=52};
        // Removing a row recalculates the totals at once.
        bar.Controls.Add(Btn("Ürün satırı ekle",delegate{add(null);},false));bar.Controls.Add(Btn("Satırı kaldır",delegate{if(g.CurrentRow!=null){g.Rows.RemoveAt(g.CurrentRow.Index);totals();}},false));
        p.Controls.Add(bar);p.Controls.Add(g);var note=Field(p,"Not",existing==null?"":existing.Note);note.MaxLength=1000;p.Controls.Add(Btn("Taslağı kaydet",delegate{
            try{
                if(kind.SelectedItem==null)throw new InvalidOperationException("Yön seçin.");
                var lines=new List<TradePlanLine>();
                foreach(DataGridViewRow r in g.Rows){
                    if(r.IsNewRow)continue;
                    decimal quantity,price,discountRate,vatRate;
                    decimal.TryParse(Convert.ToString(r.Cells[3].Value),out quantity);decimal.TryParse(Convert.ToString(r.Cells[4].Value),out price);
                    decimal.TryParse(Convert.ToString(r.Cells[5].Value),out discountRate);decimal.TryParse(Convert.ToString(r.Cells[6].Value),out vatRate);
                    // Quantity must be above 0 and at most 999999999, price 0 to 999999999, and
                    // discount and VAT 0 to 100. A blank or unparsable quantity reads as 0 and
                    // fails here.
                    if(quantity<=0||quantity>999999999||price<0||price>999999999||discountRate<0||discountRate>100||vatRate<0||vatRate>100)throw new InvalidOperationException("Miktar, fiyat, indirim ve KDV sınır değerleri geçersiz.");
                    lines.Add(new TradePlanLine{Id=Convert.ToString(r.Tag),Item=Convert.ToString(r.Cells[0].Value),Unit=Convert.ToString(r.Cells[2].Value),Qty=quantity,Price=price,DiscountRate=discountRate,VatRate=vatRate,Included=Convert.ToBoolean(r.Cells[7].Value)});
                }
                // An empty grid is refused.
                if(lines.Count==0)throw new InvalidOperationException("Ürünü seçin.");
                // Stage comes from the combo only for a new plan. Party comes from the combo
                // unless the plan has a parent, in which case the stored party is kept.
                string currentStage=existing==null?stage.SelectedItem.ToString():existing.Stage;string currentParty=existing==null||existing.Parent==null?party.SelectedItem.ToString().Split('|')[0].Trim():existing.Party;
                // A new plan gets a fresh Guid id and today's date. An existing one keeps its id,
                // date and parent.
                var candidate=new TradePlan{Id=existing==null?Guid.NewGuid().ToString("N"):existing.Id,Number=number.Text.Trim(),Date=existing==null?DateTime.Today:existing.Date,Kind=kind.SelectedItem.ToString(),Stage=currentStage,Party=currentParty,Parent=existing==null?null:existing.Parent,Note=note.Text.Trim(),Lines=lines};
                // Remove-then-add inside Save replaces the plan with the same id, or inserts a new
                // one. A non-null return is the error text, and the dialog then stays open.
                string err=Save(delegate{
                    data.Plans.RemoveAll(x=>x.Id==candidate.Id);data.Plans.Add(candidate);
                },"Talep/teklif/sipariş taslağı.");
            if(err!=null){
                MessageBox.Show(err,"Taslak kaydedilemedi",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            else {
                d.DialogResult=DialogResult.OK;d.Close();PlanList();
            }
        }catch(Exception ex){MessageBox.Show(ex.Message,"Taslak kontrol edildi",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        },true));EditorKeys(d);d.ShowDialog(this);
        } finally {d.Dispose();}
    }
    /// <summary>
    /// Creates a draft follow-up from an approved, active Talep or Teklif. The stored plan is
    /// cloned and given a new id, the entered number, today's date and the next stage. The copy is
    /// linked to its source through Parent and reset to unapproved and uncancelled.
    /// </summary>
    void ConvertPlanEditor(string id) {
        var source=data.Plans.First(x=>x.Id==id);if(!source.Approved||source.Cancelled||source.Stage=="Sipariş"){MessageBox.Show("Onaylı talep veya teklif seçin.");return;}
        var d=Editor("Devam belgesi oluştur");try{var p=Flow(d,true);p.Controls.Add(L(source.Number+" → "+(source.Stage=="Talep"?"Teklif":"Sipariş"),19));var number=Field(p,"Yeni belge no",PlanNumber(source.Stage=="Talep"?"TEK":"SIP"));p.Controls.Add(Btn("Taslak oluştur",delegate{
                // The source is read again when the button runs, so the copy reflects the plan as
                // stored at that moment.
                var origin=data.Plans.First(x=>x.Id==id);
                string err=Save(delegate{var copy=WireJson.Clone(origin);copy.Id=Guid.NewGuid().ToString("N");copy.Number=number.Text.Trim();copy.Date=DateTime.Today;copy.Parent=origin.Id;copy.Stage=origin.Stage=="Talep"?"Teklif":"Sipariş";copy.Approved=false;copy.Cancelled=false;data.Plans.Add(copy);},origin.Stage=="Talep"?"Talep, kabul edilen teklife dönüştürüldü.":"Teklif, siparişe dönüştürüldü.");
                if(err!=null)MessageBox.Show(err,"Taslak düzeltin",MessageBoxButtons.OK,MessageBoxIcon.Warning);else{d.DialogResult=DialogResult.OK;d.Close();PlanList();}
            },true));d.ShowDialog(this);}finally {d.Dispose();}
    }
    /// <summary>
    /// Delivery or goods receipt for an approved, active order. Each line with a remainder gets a
    /// quantity field starting at the remainder and limited to it, plus a trace selector. For
    /// example, 10 ordered with 4 delivered gives a field of 6 with a range of 0 to 6.
    /// </summary>
    void FulfillOrderEditor(string id) {
        var source=data.Plans.First(x=>x.Id==id);if(source.Stage!="Sipariş"||!source.Approved||source.Cancelled){MessageBox.Show("Etkin, onaylı sipariş seçin.");return;}
        var d=Editor(source.Kind=="Satış"?"Sipariş teslimatı":"Sipariş mal kabulü");try{var p=Flow(d,true);p.Controls.Add(L(source.Number,20));p.Controls.Add(L("",10));var number=Field(p,"Teslim / belge no",PlanNumber(source.Kind=="Satış"?"SAT":"ALI"));
            var depot=Select(p,source.Kind=="Satış"?"Çıkış deposu":"Giriş deposu",DepotOptions());
            var quantities=new Dictionary<string,NumericUpDown>();var traces=new Dictionary<string,Func<TraceSelection>>();
            foreach(var line in source.Lines) {
                var rem=data.RemainingOrder(id,line.Id);if(rem<=0)continue;
                quantities[line.Id]=Number(p,data.Items.First(x=>x.Id==line.Item).Name+" / kalan "+rem.ToString("N2"),rem,0,rem);
                traces[line.Id]=TraceFields(p,line.Item,null);
            }
            // When nothing is left to deliver, the message is shown and the finally block still
            // disposes the dialog.
            if(quantities.Count==0){MessageBox.Show("Siparişin tamamı teslim edilmiş.");return;}
            p.Controls.Add(Btn("Teslimatı ve belgeyi kaydet",delegate{
                try {
                    var selections=new Dictionary<string,TraceSelection>();
                    // Null selections are left out, so untracked lines and unfilled selectors
                    // reach ApplyIfVerified as null.
                    foreach(var entry in traces){var selection=entry.Value();if(selection==null)continue;selections[entry.Key]=selection;}
                    var order=data.Plans.First(x=>x.Id==id);
                    // ApplyIfVerified receives per-line callbacks. A line without a quantity field
                    // gets 0, and a line without a selection gets null.
                    string err=Save(delegate{ApplyIfVerified(number.Text.Trim(),Convert.ToString(depot.SelectedItem),order,orderLine=>quantities.ContainsKey(orderLine.Id)?quantities[orderLine.Id].Value:0,orderLine=>selections.ContainsKey(orderLine.Id)?selections[orderLine.Id]:null);},"Sipariş denetlenerek teslim edildi.");
                    if(err!=null)MessageBox.Show(err,"Teslimat düzeltin",MessageBoxButtons.OK,MessageBoxIcon.Warning);else{d.DialogResult=DialogResult.OK;d.Close();PlanList();}
                } catch(Exception ex){MessageBox.Show(ex.Message,"Teslimat hazırlanamadı",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
            },true));d.ShowDialog(this);}finally{d.Dispose();}
    }
    /// <summary>
    /// A local session acts as Yönetici, and a remote session uses the role given by the server.
    /// The role is stamped on each review and compared again before the review is applied.
    /// </summary>
    string CurrentTradeRole{get{return remote==null?"Yönetici":remote.Role;}}
    bool ReviewTrade(TradeReview review) {
        return ShowTradeReview(review,false);
    }
    bool ReviewOfflineTrade(TradeReview review) {
        return ShowTradeReview(review,true);
    }
    /// <summary>
    /// Shows a prepared review as read-only tabs and returns true only when the confirm button
    /// closes the dialog. The offline flag changes only the texts, the summary height and the
    /// button caption.
    /// </summary>
    bool ShowTradeReview(TradeReview review,bool offline) {
        var tr=CultureInfo.GetCultureInfo("tr-TR");
        using(var d=new Form{Text=offline?"Yerel kuyruk işlemini kontrol edin":"Ticari işlemi kontrol edin",Size=new Size(1120,800),MinimumSize=new Size(900,620),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg}){
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(14)};d.Controls.Add(root);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));root.RowStyles.Add(new RowStyle(SizeType.Absolute,offline?105:80));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));
            root.Controls.Add(new Label{Name="tradeReviewTitle",Text=review.Title,Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,15)},0,0);
            // The cash share, tendered amount and change are shown only for retail reviews.
            root.Controls.Add(new Label{Name="tradeReviewSummary",Text=(offline?"YALNIZ YEREL KUYRUK — SUNUCUYA KAYIT YAPILMAZ.\r\n":"")+"Yeni satış toplamı: "+review.Sales.ToString("N2",tr)+" ₺ · Yeni ürün iadesi toplamı: "+review.Returns.ToString("N2",tr)+" ₺\r\n"+(review.Retail?"Nakit ödeme payı: "+review.CashShare.ToString("N2",tr)+" ₺ · Alınan nakit: "+review.Tender.ToString("N2",tr)+" ₺ · Para üstü: "+review.Change.ToString("N2",tr)+" ₺\r\n":"")+"Hareket, stok, cari, kasa/banka ve eşleştirme sekmelerini kontrol edin. Kart kaydı banka/POS çekimi veya iadesi yapmaz.",Dock=DockStyle.Fill},0,1);
            var sections=new TabControl{Dock=DockStyle.Fill,Multiline=true};root.Controls.Add(sections,0,2);
            // All tabs share this grid factory, so their cells format numbers with Turkish culture
            // whatever the machine culture is.
            Func<string,string,string[],DataGridView> grid=delegate(string tab,string name,string[] headers){
                var t=new TabPage(tab);sections.TabPages.Add(t);var g=Table(headers,300);g.Name=name;g.Dock=DockStyle.Fill;g.DefaultCellStyle.FormatProvider=tr;t.Controls.Add(g);return g;};
            var movements=grid("Hareketler","tradeReviewEvents",new[]{"Durum","Tür","Cari","Ürün","Miktar","Birim","Matrah","KDV","Tutar","Çıkış","Giriş","Seri / lot","Kaynak"});
            foreach(int c in new[]{4,6,7,8})movements.Columns[c].DefaultCellStyle.Format=c==4?"0.###":"N2";
            foreach(var r in review.Events)movements.Rows.Add(r.Change,r.Type,r.Party,r.Name,r.Qty,r.Unit,r.Net,r.Vat,r.Amount,r.From,r.To,r.Trace,r.Source);
            var stocks=grid("Depo stokları","tradeReviewStocks",new[]{"Ürün kodu","Ürün","Depo","Birim","Şimdi","Kayıttan sonra","Değişim"});
            // The delta column shows an explicit sign, such as +2, -1.5 or 0. The other stock
            // columns show up to three decimals.
            foreach(int c in new[]{4,5,6})stocks.Columns[c].DefaultCellStyle.Format=c==6?"+0.###;-0.###;0":"0.###";
            foreach(var s in review.Stocks)stocks.Rows.Add(s.Item,s.Name,s.Depot,s.Unit,s.Before,s.After,s.Delta);
            var parties=grid("Cari hesaplar (+ alacak / − borç)","tradeReviewParties",new[]{"Cari kodu","Cari","Şimdi","Kayıttan sonra","Değişim"});
            var accounts=grid("Kasa / banka / POS kayıtları","tradeReviewAccounts",new[]{"Hesap kodu","Hesap","Şimdi","Kayıttan sonra","Değişim"});
            // Money deltas use two decimals with an explicit sign.
            foreach(var g in new[]{parties,accounts})foreach(int c in new[]{2,3,4})g.Columns[c].DefaultCellStyle.Format=c==4?"+0.00;-0.00;0.00":"N2";
            foreach(var r in review.Parties)parties.Rows.Add(r.Id,r.Name,r.Before,r.After,r.Delta);foreach(var r in review.Accounts)accounts.Rows.Add(r.Id,r.Name,r.Before,r.After,r.Delta);
            var documents=grid("Belge açığı (+ açık / − alacak)","tradeReviewDocuments",new[]{"Belge kimliği","Belge no","Şimdi","Kayıttan sonra","Değişim"});
            var advances=grid("Kullanılmamış avanslar","tradeReviewAdvances",new[]{"Avans kimliği","Avans","Şimdi","Kayıttan sonra","Değişim"});
            foreach(var g in new[]{documents,advances})foreach(int c in new[]{2,3,4})g.Columns[c].DefaultCellStyle.Format=c==4?"+0.00;-0.00;0.00":"N2";
            foreach(var r in review.Documents)documents.Rows.Add(r.Id,r.Name,r.Before,r.After,r.Delta);foreach(var r in review.Advances)advances.Rows.Add(r.Id,r.Name,r.Before,r.After,r.Delta);
            var allocations=grid("Belgeye eşleştirme · yeni para değildir","tradeReviewAllocations",new[]{"Durum","Ödeme kimliği","Belge kimliği","Tutar"});
            allocations.Columns[3].DefaultCellStyle.Format="N2";
            foreach(var r in review.Allocations)allocations.Rows.Add(r.Change,r.Payment,r.Document,r.Amount);
            var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
            var notice=new Label{Name="tradeReviewNotice",Text=offline?"Bu yalnız şifreli yerel satış niyetidir. Stok, cari ve kasa sekmeleri son alınan verilere göre OLASI eşitleme etkisini gösterir; şimdi uygulanmaz ve stok rezerve edilmez. Diğer bekleyen sepetler bu tahmine dahil değildir. Sunucu eşitlemede fiyat, vergi, stok, dönem, vardiya, yetki ve lisansı tekrar denetler. Çakışma tutarı değiştirmez; kayıt inceleme için kalır.":"Henüz kaydedilmedi. Satış ve bağlı tahsilat ayrı satırlardır; satır tutarlarını birbirine eklemeyin. Boş sekmede o alana etki yoktur. İptal yalnız programdaki kaydı geri alır; gerçek nakit/POS/banka işlemini geri çevirmez. Sunucu kayıt anında yetki, stok, dönem ve veri sürümünü yeniden kontrol eder.",AutoSize=true,MaximumSize=new Size(1050,0)};
            footer.Controls.Add(notice);
            var actions=new FlowLayoutPanel{Width=1050,Height=40};footer.Controls.Add(actions);
            var back=new Button{Text="Düzenlemeye dön",AutoSize=true,DialogResult=DialogResult.Cancel};
            var save=new Button{Text=offline?"Onayla ve yerel kuyruğa al":"Onayla ve kaydet",AutoSize=true,DialogResult=DialogResult.OK};
            actions.Controls.Add(back);actions.Controls.Add(save);
            // Keeps the notice and the button row 26 pixels narrower than the footer, but never
            // narrower than 600.
            footer.SizeChanged+=delegate{int width=Math.Max(600,footer.ClientSize.Width-26);notice.MaximumSize=new Size(width,0);actions.Width=width;};
            root.Controls.Add(footer,0,3);
            // Escape and the initial focus both go to the back button, so an unplanned Enter or
            // Escape returns to editing instead of confirming.
            d.CancelButton=back;
            d.Shown+=delegate{back.Focus();};
            return d.ShowDialog(this)==DialogResult.OK;
        }
    }
    /// <summary>
    /// Only remote sessions can have a pending request. While pendingFile exists, every trade entry
    /// point stops and asks the user to verify it first.
    /// </summary>
    bool TradePending() {
        if(remote==null||!File.Exists(pendingFile))return false;
        ShowOperationProblem("Bekleyen işlem korunuyor. Yeni satış/ödeme göndermeden önce İşlemi doğrula kullanın.","Bekleyen işlem",true);
        return true;
    }
    bool CommitTradeReview(TradeReview review) {
        if(TradePending())return false;
        // Role and data are compared with the review both before and after the dialog, because the
        // data may change while the dialog is open. Either mismatch asks for a fresh preview.
        if(review==null||review.Role!=CurrentTradeRole||!review.Matches(data)){
            ShowOperationProblem("Ticari önizleme sonrasında kayıtlar veya yetki değişti. Güncel verilerle özeti yeniden hazırlayın.","Ticari özet değişti",false);
            return false;
        }
        if(!ReviewTrade(review))return false;
        if(review.Role!=CurrentTradeRole||!review.Matches(data)){
            ShowOperationProblem("Ticari önizleme sonrasında kayıtlar veya yetki değişti. Güncel verilerle özeti yeniden hazırlayın.","Ticari özet değişti",false);
            return false;
        }
        // The review and the four recorders run inside one Commit, each with the current
        // workstation user and the same note text.
        return Commit(delegate{
            review.Apply(data);
            MarketManagement.Apply(data,Workstation.CurrentUser(),"Ticari satır özeti onayı.");
            ContractLifecycle.RecordIfContract(data,Workstation.CurrentUser(),"Ticari satır özeti onayı.");
            TransferAutomation.RecordIfInventoryDelta(data,Workstation.CurrentUser(),"Ticari satır özeti onayı.");
            MarketManagement.RecordScoreIfRelevant(data,Workstation.CurrentUser(),"Ticari satır özeti onayı.");
        });
    }
    /// <summary>
    /// Runs action through TradeReview.Prepare against the current data and role, then commits the
    /// resulting review. Any exception, including one from preparation, is shown and gives false.
    /// </summary>
    bool CommitTrade(string title,Action<BusinessData> action) {
        try {
            if(TradePending())return false;
            return CommitTradeReview(TradeReview.Prepare(data,CurrentTradeRole,title,action));
        } catch(Exception ex) {
            ShowOperationProblem(ex.Message,"Ticari işlem kontrolü",false);
            return false;
        }
    }
    /// <summary>
    /// Retail path. The campaign basket check and the cost confirmation run before the review is
    /// built. AfterRetailReceipt runs only after a successful commit.
    /// </summary>
    bool CommitTradeSale(string batch,string party,List<CartLine> lines,decimal discountValue,decimal cash,decimal card,decimal tender,bool credit) {
        try {
            if(TradePending())return false;
            // If this check throws, its message is shown by the catch below and the sale stops.
            MarketManagement.CheckCampaignBasket(data,lines,discountValue);
            if(!ConfirmRetailCost(lines,discountValue))return false;
            bool ok=CommitTradeReview(TradeReview.Sale(data,CurrentTradeRole,batch,party,lines,discountValue,cash,card,tender,credit));
            if(ok)AfterRetailReceipt(batch);
            return ok;
        } catch(Exception ex) {
            ShowOperationProblem(ex.Message,"Satış kontrolü",false);
            return false;
        }
    }
}
