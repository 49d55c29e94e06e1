/*
 * Runs the live scale dialog over a serial or TCP connection and hands a stable weight back to a
 * basket line. It also sets up the business data, runs the local commit with snapshot and
 * rollback, and rebuilds the product cache. The remaining members build list pages, editors and
 * small form helpers. Scale state lives in closure variables of the dialog, driven by a 250 ms
 * poll timer and a 2 s discovery timer that together step through candidate COM ports. Every data
 * change goes through Commit: in remote mode it is delegated, while in local sandbox mode data is
 * serialized first, changed, checked and saved, and restored from the snapshot on any exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

partial class App : Form {
  /// <summary>
  /// apply may be null, in which case the dialog only displays readings. When given, it receives
  /// the last stable weight and the dialog closes only if apply does not throw.
  /// </summary>
  Form CreateLiveScaleDialog(Action<decimal> apply, string unit) {
    Form d=new Form{Text="Canlı terazi — USB/COM ve Ethernet", Width=980, Height=850, MinimumSize=new Size(850,650), StartPosition=FormStartPosition.CenterParent, Font=Font, BackColor=bg};
    var p=Flow(d,true);
    var cfg=Preferences.Get<LiveScaleSettings>("live-scale:v1")??new LiveScaleSettings();
    p.Controls.Add(L("",17));
    p.Controls.Add(L("",10));
    var row1=new FlowLayoutPanel{Width=860,Height=88};
    p.Controls.Add(row1);
    var transport=Select(row1,"Bağlantı",new[]{"COM","TCP"}); transport.Width=90; transport.SelectedItem=cfg.Transport;
    var ports=new ComboBox{Width=155,DropDownStyle=ComboBoxStyle.DropDownList,Name="scalePorts"};
    row1.Controls.Add(ports);
    // A failure listing ports leaves an empty list. The saved port is always added back so it
    // stays selected even if it isn't present now.
    Action refresh=delegate(){ports.Items.Clear(); string[] all; try{all=SerialPort.GetPortNames();}catch{all=new string[]{};} ports.Items.AddRange(all.OrderBy(delegate(string x){return x;} ).ToArray<object>()); if(!ports.Items.Contains(cfg.ComPort)) ports.Items.Add(cfg.ComPort); ports.SelectedItem=cfg.ComPort;};
    refresh();
    row1.Controls.Add(Btn("Portları yenile",refresh,false));
    var row2=new FlowLayoutPanel{Width=860,Height=88}; p.Controls.Add(row2);
    var ip=Field(row2,"Terazi IP adresi",cfg.Address); ip.Width=220;
    var tcp=Number(row2,"TCP portu (üretici ayarı)",cfg.TcpPort,1,65535); tcp.Width=120; tcp.DecimalPlaces=0;
    var row3=new FlowLayoutPanel{Width=860,Height=88}; p.Controls.Add(row3);
    var baud=Select(row3,"Baud",new[]{"1200","2400","4800","9600","19200","38400","57600","115200"}); baud.SelectedItem=cfg.Baud.ToString();
    var bits=Select(row3,"Veri biti",new[]{"7","8"}); bits.SelectedItem=cfg.DataBits.ToString();
    var parity=Select(row3,"Parite",new[]{"None","Even","Odd"}); parity.SelectedItem=cfg.Parity;
    var stops=Select(row3,"Dur biti",new[]{"One","Two"}); stops.SelectedItem=cfg.StopBits;
    foreach(var c in row3.Controls.OfType<ComboBox>())c.Width=120;
    var profile=Select(p,"Veri profili (terazinin çıkışıyla aynı)",new[]{"ST","SICS","Otomatik (ST / SICS)"}); profile.SelectedItem=cfg.Profile=="AUTO"?"Otomatik (ST / SICS)":cfg.Profile;
    var auto=new CheckBox{Text="Bu ekran açıldığında kayıtlı cihaza otomatik bağlan",AutoSize=true,Checked=cfg.AutoConnect,Margin=new Padding(6)};
    p.Controls.Add(auto);
    p.Controls.Add(L("",10));
    var weight=L("",26); weight.Name="liveWeight";
    p.Controls.Add(weight);
    var status=L("",10); status.MaximumSize=new Size(840,0); p.Controls.Add(status);
    var raw=L("",10); raw.MaximumSize=new Size(840,0); p.Controls.Add(raw);
    // Shared dialog state: last holds the latest stable weight as an invariant-culture string, or
    // null. candidates, scanIndex and scanStarted track the COM search, and scanMessage keeps the
    // last failure text for the final "not found" message.
    LiveScaleConnection connection=null;string last=null;string message="Bağlantı kapalı.";bool scanning=false;string[] candidates=null;int scanIndex=0;DateTime scanStarted=DateTime.MinValue;string scanMessage=null;
    var poll=new System.Windows.Forms.Timer{Interval=250}; var discover=new System.Windows.Forms.Timer{Interval=2000};
    // A profile choice beginning with "Otomatik" is stored as "AUTO", matching how the saved
    // setting is turned back into the combo item.
    Func<LiveScaleSettings> read=delegate(){
      LiveScaleSettings x=new LiveScaleSettings();
      x.Transport=(string)transport.SelectedItem;
      x.ComPort=ports.SelectedItem==null?"":ports.SelectedItem.ToString(); x.Address=ip.Text.Trim(); x.TcpPort=(int)tcp.Value;
      x.Baud=int.Parse(baud.SelectedItem.ToString()); x.DataBits=int.Parse(bits.SelectedItem.ToString()); x.Parity=(string)parity.SelectedItem; x.StopBits=(string)stops.SelectedItem; x.Profile=profile.SelectedItem.ToString().StartsWith("Otomatik")?"AUTO":(string)profile.SelectedItem; x.AutoConnect=auto.Checked;return x;};
    // Clears last along with the connection, so a stale stable weight can never be applied after a
    // disconnect. During a scan the status shows progress text instead of "closed".
    Action stop=delegate(){poll.Stop();if(connection!=null)connection.Dispose();connection=null;last=null;weight.Text="";raw.Text="";status.Text=message=scanning?"COM 0/"+candidates.Length+" taranıyor":"Bağlantı kapalı.";};
    // Settings are saved before connecting, even if the connection then fails. A failed open calls
    // stop again so connection ends as null, which the scan loop reads as "try the next port".
    // Status turns red for known error prefixes and green otherwise, in a lighter shade on dark
    // backgrounds (brightness below 0.5).
    Action<LiveScaleSettings> start=delegate(LiveScaleSettings x){Preferences.Put("live-scale:v1",x); stop();message="";try{connection=new LiveScaleConnection(x);connection.Open();poll.Start();weight.Text="Teraziyle bağlı";message=x.Transport=="COM"?"Terazinin okuma hızı (COM hızı) ile aynı değeri girin. Değer kilitme ve onaylı geri çağırma gerektirmez.":"Terazinin TCP seçili port değeri ile aynı değeri girin. Stabil halkı/anonsu yanlış kabul edilmez.";}catch(Exception e){stop();message=Clean(e.Message);weight.Text="Teraziyle bağlı değil";}status.ForeColor=message.StartsWith("Terazi teknik ayarları")||message.StartsWith("Yıldız") || message.StartsWith("Port meşgul")?Color.IndianRed:bg.GetBrightness()<.5f?Color.LightGreen:Color.Green;status.Text=message; status.Visible=message.Length>0;p.PerformLayout();d.PerformLayout();p.PerformLayout();d.PerformLayout();};
    var row4=new FlowLayoutPanel{Width=860,Height=100}; p.Controls.Add(row4);
    row4.Controls.Add(Btn("Bağlan / yeniden bağlan",delegate(){start(read());},true));
    row4.Controls.Add(Btn("Bağlantıyı kes",stop,false));
    row4.Controls.Add(Btn("Terazi bağlantı rehberi",delegate(){GuidedHelpFor("TERAZI-01");},false));
    row4.Controls.Add(Btn("Ayarları kaydet",delegate(){Preferences.Put("live-scale:v1",read());},false));
    // Builds the scan list from system ports sorted with COM names first, then appends the fixed
    // candidates not already present. With system ports COM1 and COM3 the order is COM1, COM3,
    // COM6, COM4, COM5 and so on. The first attempt uses the current settings, and the poll timer
    // then steps through the list.
    row4.Controls.Add(Btn("COM teraziyi bul",delegate(){var x=read(); candidates=new string[]{"COM3","COM6","COM4","COM5","COM7","COM8","COM9","COM10","COM11","COM12","COM14"}; var sp=SerialPort.GetPortNames().OrderByDescending(delegate(string s){return s.StartsWith("COM");}).ThenBy(delegate(string s){return s;}).Union(candidates); candidates=sp.ToArray<string>(); scanIndex=0; scanStarted=DateTime.UtcNow; scanning=true; discover.Start(); stop(); start(x); poll.Start();},false));
    // A null last converts to 0, which the apply callback rejects as not positive, so pressing the
    // button while the weight is unstable goes to the error path with a reject sound instead of
    // applying.
    if(apply!=null) row4.Controls.Add(Btn("Kararlı ağırlığı satıra uygula",delegate(){if(connection==null){status.Text=message;return;}try{apply(Convert.ToDecimal(last,System.Globalization.CultureInfo.InvariantCulture));d.Close();}catch(Exception e){{SetBusinessError("Miktar uygulanamadı","Terazi kararlı miktarı yerel kayıt öncesinde reddedildi. Değer en çok iki ondalık, pozitif ve seçili ürünün stok sınırında olmalı. COM/TCP ayarlarını kontrol edin.");}SoundReject();}},true));
    p.Controls.Add(L(apply==null?"Bu ekran yalnız ölçüm gösterir; stok, satış veya ödeme kaydı oluşturmaz.":"Miktar yalnız seçtiğiniz satıra onayla uygulanır. kg/g dönüşümü yapılır; iki ondalığı aşan satış miktarı yuvarlanmadan reddedilir.",10));
    Action<bool> EndScale=delegate(bool found){scanning=false;discover.Stop();if(!found){stop();status.Text=message="COM terazi bulunamadı. "+(scanMessage??"");}};
    // While scanning, a stable reading on an open connection ends the search and writes the found
    // settings to both the app config and preferences. With no connection it tries the next
    // candidate, and it stops with "not found" once scanIndex passes the end. Outside a scan each
    // tick shows the raw data and sets last only for stable weights, clearing it otherwise.
    poll.Tick+=delegate{if(scanning){if(connection!=null){LiveScaleReading s=connection.Poll();if(s.HasWeight&&s.Stable)last=s.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);}if(connection!=null&&last!=null){EndScale(true);status.Text=message="Terazi bulundu, bağlandı.";try{AppConfigService.Set("scale.transport",(string)transport.SelectedItem);AppConfigService.Set("scale.com.port",ports.SelectedItem==null?"":ports.SelectedItem.ToString());AppConfigService.Set("scale.tcp.host",ip.Text.Trim());AppConfigService.Set("scale.tcp.port",((int)tcp.Value).ToString());AppConfigService.Set("scale.profile",profile.SelectedItem.ToString().StartsWith("Otomatik")?"AUTO":(string)profile.SelectedItem);Preferences.Put("live-scale:v1",read());}catch(Exception ex){status.Text=message="Terazi bulundu, bağlandı; ayarlar kaydedilemedi: "+Clean(ex.Message);}}else if(connection==null&&scanIndex>=candidates.Length)EndScale(false);else if(connection==null){read();status.Text=message="COM "+(scanIndex+1)+"/"+candidates.Length+" deneniyor: "+candidates[scanIndex];try{stop();transport.SelectedItem="COM";ports.SelectedItem=candidates[scanIndex];start(read());if(connection==null)throw new InvalidOperationException(message);}catch(Exception ex){message=scanMessage=ex.Message;}scanIndex++;scanStarted=DateTime.UtcNow;poll.Start();p.PerformLayout();d.PerformLayout();}return;}if(connection==null)return;LiveScaleReading r=connection.Poll();raw.Text="Son ham veri: "+(r.Raw.Length==0?"henüz veri yok":r.Raw);if(r.HasWeight){weight.Text=r.Stable?r.Text+(r.Unit==""?"":" "+r.Unit)+" — kararlı":"Okunuyor…";last=r.Stable?r.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):null;}else last=null;};
    // Gives each port about 10 seconds; since this timer ticks every 2 s, a silent port is dropped
    // after 10 to 12 seconds. stop also stops polling, so polling is restarted so the next tick
    // moves to the next candidate.
    discover.Tick+=delegate(object sender,EventArgs arg){if(scanning&&DateTime.UtcNow-scanStarted>TimeSpan.FromSeconds(10)){scanMessage="Bu porttan pozitif BIT yeniden bağlantı okuması alınamadı.";stop();poll.Start();}};
    // The transport handler is attached only once the dialog is shown, and the initial enable
    // state is set by hand. The sandbox run with --show-live-scale never auto-connects.
    d.Shown+=delegate{transport.SelectedIndexChanged+=delegate{bool useTcp=(string)transport.SelectedItem=="TCP";ports.Enabled=!useTcp;baud.Visible=bits.Visible=parity.Visible=stops.Visible=!useTcp;ip.Enabled=useTcp;};if((string)transport.SelectedItem=="TCP"){ports.Enabled=false;baud.Visible=bits.Visible=parity.Visible=stops.Visible=false;}else ip.Enabled=false;if(cfg.AutoConnect && !(sandbox && Environment.GetCommandLineArgs().Contains("--show-live-scale")))start(cfg);else stop();};
    // Closing ends any scan and releases the connection, so neither timer keeps working on a
    // closed dialog.
    d.FormClosed+=delegate(object sender,FormClosedEventArgs arg){scanning=false;discover.Stop();stop();};
    return d;
  }
  /// <summary>
  /// The scale dialog can stay open while the basket changes, so the line must still be in the
  /// basket. The quantity must be positive, fit the product unit's precision and not exceed the
  /// product's stock.
  /// </summary>
  void ApplyScaleQuantity(BasketRow line,decimal q){
    if(!basket.Contains(line))throw new ArgumentException("Satır artık sepette değil.");
    if(q<=0m || !QuantityRules.Valid(q,ProductQuantityUnit(line.Product)))throw new ArgumentException("Miktar pozitif ve ürün biriminin hassasiyetine uygun olmalı.");
    if(q>line.Product.Stock)throw new ArgumentException("Stok yetersiz.");
    line.Qty=q; RefreshBasket();
  }
  void ScaleBasketWeight(){
    if(grid.CurrentRow==null || grid.CurrentRow.Index>=basket.Count){MessageBox.Show("Önce sepette tartılacak ürün satırını seçin.");return;}
    // The grid row index is used as the basket index. The matching item card (same name and
    // barcode) supplies the unit passed to the dialog.
    var line=basket[grid.CurrentRow.Index];var card=data.Items.FirstOrDefault(delegate(ItemCard x){return x.Name==line.Product.Name&&x.Barcode==line.Product.Barcode;});if(card==null){MessageBox.Show("Ürün kartı bulunamadı.");return;}ShowLiveScale(delegate(decimal q){ApplyScaleQuantity(line,q);},card.Unit);
  }
  void InitData(){
    // Outside sandbox mode data starts empty; in sandbox mode it is loaded from a file.
    if(!sandbox){data=new BusinessData();}else
    {
      // The loop stops one before the end so every "--data" has a following value; if it appears
      // more than once the last path wins.
      var a=Environment.GetCommandLineArgs(); for(int i=1;i<a.Length-1;i++) if(a[i]=="--data") dataFile=Path.GetFullPath(a[i+1]);
      try{data=BusinessData.Load(dataFile);business=data.Business;if(a.Contains("--show-cari"))Shown+=delegate{BeginInvoke(new Action(delegate{PartyEditor(data.Parties.FirstOrDefault(),false);}));};}
      catch(Exception er){MessageBox.Show("Kayıt dosyası okunamadı. Üzerine yazılmayacak.\n"+er.Message);Environment.Exit(1);}
    }
  }
  /// <summary>
  /// Remote sessions delegate to CommitRemote and accept workspace changes only on success. Without
  /// a session, a non-sandbox run refuses to save.
  /// </summary>
  bool Commit(Action action){
    if(remote != null){ bool ok=CommitRemote(action); if(ok) AcceptWorkspaceChanges(); return ok; }
    if(!sandbox) throw new InvalidOperationException("Giriş gerekli.");
    // The JSON snapshot is both the baseline for the change checks and the rollback copy. Each
    // check decodes its own fresh copy, so none of them sees a baseline changed by another.
    var ser=new JavaScriptSerializer(); string before=ser.Serialize(data);
    try{
      action();
      BusinessData.ValidatePriceHistory(WireJson.Decode<BusinessData>(before),data);
      BusinessData.ValidateEDocumentChange(WireJson.Decode<BusinessData>(before),data,"Yönetici");
      BusinessData.StampEDocuments(WireJson.Decode<BusinessData>(before),data,"Yerel deneme");
      BusinessData.ValidateVatChanges(WireJson.Decode<BusinessData>(before),data,"Yönetici");
      BusinessData.StampVatChanges(WireJson.Decode<BusinessData>(before),data,"Yerel deneme");
      BusinessData.StampPriceChanges(WireJson.Decode<BusinessData>(before),data,"Yerel deneme");
      // Saving comes last, after validation and the product cache rebuild. An exception from any
      // step, including the save itself, reaches the rollback below.
      data.Validate(); SyncItems(); data.Save(dataFile); AcceptWorkspaceChanges(); return true;
    }catch(Exception e){ data=ser.Deserialize<BusinessData>(before); SyncItems(); ShowOperationProblem(e.Message,"İşlem kaydedilmedi",false); return false; }
  }
  /// <summary>
  /// Rebuilds the sale product list from item cards, using today's effective price and the stock in
  /// "Merkez" capped at 1,000,000. The revision counter is raised first so views can tell the cache
  /// changed.
  /// </summary>
  void SyncItems(){ workspaceViewRevision++; products.Clear(); foreach(var x in data.Items)products.Add(new Product(x.Barcode,x.Name,MarketManagement.EffectivePrice(x,DateTime.Today),Math.Min(1000000,data.Stock(x.Id,"Merkez"))){Id=x.Id,VatRate=x.VatRate,TaxIncluded=x.TaxIncluded,Unit=x.Unit}); NotifyDailySummaryChanged(); }

  void LegacyHome() {
    var p=Page("Çalışma masası");
    p.Controls.Add(L(data.Business+" / Tanımlar sürümü 0.9",17)); p.Controls.Add(L("",10));
    var t=Table(new[]{"Gösterge","Değer"},215);
    t.Rows.Add("Cari kart",data.Parties.Count);
    // Cancelled entries are not counted as registered transactions.
    t.Rows.Add("Kayıtlı işlem",data.Entries.Count(x=>!x.Cancelled));
    t.Rows.Add("Kasa net hareketi",data.Account("100 Kasa").ToString("N2")+" ₺");
    t.Rows.Add("Banka net hareketi",data.Account("102 Banka").ToString("N2")+" ₺");
    t.Rows.Add("Açık servis",data.Services.Count(x=>x.Status!="Teslim edildi"));
    p.Controls.Add(t);
    var row=new FlowLayoutPanel{Width=1000,Height=60};
    row.Controls.Add(Btn("Barkodlu satış",Sale,true));
    row.Controls.Add(Btn("Cari hesaplar",Customers,false));
    row.Controls.Add(Btn("Veri yedekleme",BackupView,false));
    p.Controls.Add(row); p.Controls.Add(L("",15));
    var r=Table(new[]{"Tarih","Tür","Tutar (₺)","Açıklama","Durum"},220);
    // Shows only the 12 newest entries, newest first.
    foreach(var e in data.Entries.OrderByDescending(delegate(Entry x){return x.Date;}).Take(12))r.Rows.Add(e.Date.ToString("dd.MM.yyyy HH:mm"),e.Type,e.Amount.ToString("N2"),e.Note,e.Cancelled?"İptal":"Kayıtlı");
    p.Controls.Add(r);
  }
  void Customers() {
    var p=Page("Cari hesaplar");
    var q=Input(""); p.Controls.Add(q);
    var g=Table(new[]{"Kod","Unvan","Tür","Telefon","Net bakiye (₺)"},320);
    // The filter runs over code, name and phone together, and rows are sorted by name. The last
    // column is the balance from data.PartyBalance.
    Action fill=delegate(){g.Rows.Clear(); var rows=data.Parties.Where(delegate(PartyCard x){return PrefixSearch.Matches(x.Code+" "+x.Name+" "+x.Phone,q.Text);}).OrderBy(x=>x.Name).Select(x=>new object[]{x.Code,x.Name,x.Type,x.Phone,data.PartyBalance(x).ToString("N2")}).ToArray(); foreach(var row in rows)g.Rows.Add(row);}; q.TextChanged+=delegate{fill();};fill();
    // This grid has no "Barkod" column, so the search text is remembered under "party-search".
    RememberText(g.Columns.Contains("Barkod")?"stock-search":"party-search",q);
    p.Controls.Add(g);
    p.Controls.Add(Btn("CSV dışa aktar",delegate(){Export("Cari Hesaplar.csv",g);},false));
    var r=new FlowLayoutPanel{Width=1000,Height=65};
    // Finds the party by the code in the first cell of the current row; with no current row it
    // returns null and the buttons do nothing.
    Func<PartyCard> selected=delegate(){if(g.CurrentRow==null)return null;var code=(string)g.CurrentRow.Cells[0].Value;return data.Parties.FirstOrDefault(delegate(PartyCard x){return x.Code==code;});};
    r.Controls.Add(Btn("Yeni cari",delegate(){PartyEditor(null,false);},true));
    r.Controls.Add(Btn("Düzenle",delegate(){var x=selected(); if(x!=null)PartyEditor(x,false);},false));
    r.Controls.Add(Btn("Hesap ekstresi",delegate(){var x=selected(); if(x!=null)PartyStatement(x);},false));
    p.Controls.Add(r); p.Controls.Add(L("",10));
  }
  void LegacyPartyEditor(PartyCard p,bool stay=false) {
    using(var d=Editor("Cari kart")){var form=Flow(d,true);
      var name=Field(form,"Unvan *",p==null?"":p.Name);var phone=Field(form,"Telefon",p==null?"":p.Phone);var type=Select(form,"Tür",new[]{"Müşteri","Tedarikçi"});if(p!=null)type.SelectedItem=p.Type;
      // A new party gets the highest numeric part after the first four characters plus one, padded
      // to three digits. Existing CRI-007 and CRI-012 give CRI-013; codes whose remainder isn't
      // numeric count as 0. The code is assigned inside Commit, so a failed save rolls it back
      // too.
      form.Controls.Add(Btn("Kaydet",delegate(){if(Commit(delegate(){var c=p??new PartyCard();c.Name=name.Text.Trim();c.Phone=phone.Text.Trim();c.Type=(string)type.SelectedItem;if(p==null){var max=data.Parties.Select(x=>int.TryParse((x.Code??"").Length>4?x.Code.Substring(4):"",out var n)?n:0).DefaultIfEmpty(0).Max();c.Code="CRI-"+(max+1).ToString("000");data.Parties.Add(c);}})){Say(stay?"Cari kaydedildi.":"Cari kaydedildi.");d.Close();}},true));
      d.ShowDialog(this);}
  }
  Form Editor(string caption) {
    return new Form{Text=caption,Size=new Size(720,810),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg,MinimizeBox=false,MaximizeBox=false};
  }
  TextBox Field(FlowLayoutPanel f,string label,string value) {
    f.Controls.Add(L(label,10));
    var x=Input(value); x.Width=560; f.Controls.Add(x); return x;
  }
  ComboBox Select(FlowLayoutPanel f,string label,params string[] options) {
    f.Controls.Add(L(label,10));
    // The first option is selected at once, so callers always start with a selection unless the
    // list is empty.
    var x=new ComboBox{Width=560,DropDownStyle=ComboBoxStyle.DropDownList}; x.Items.AddRange(options); if(options.Length>0)x.SelectedIndex=0; f.Controls.Add(x); return x;
  }
  NumericUpDown Number(FlowLayoutPanel f,string label,decimal value,decimal min,decimal max) {
    f.Controls.Add(L(label,10));
    // Value must lie between min and max, otherwise NumericUpDown throws when the control is
    // created.
    var x=new NumericUpDown{Width=250,DecimalPlaces=2,Minimum=min,Maximum=max,Value=value}; f.Controls.Add(x); return x;
  }
  void ProStock() {
    var p=Page("Stok ve ürünler");
    var q=Input(""); p.Controls.Add(q);
    var g=Table(new[]{"Kod","Barkod","Ürün","Fiyat (₺)","Merkez","Şube","Durum","KDV %"},330);
    // Each row shows Merkez and Şube stock to three decimals and marks an item "Kritik" when
    // Merkez stock is at or below its Critical value.
    Action fill=delegate(){g.Rows.Clear(); var rows=data.Items.Where(delegate(ItemCard x){return PrefixSearch.Matches(x.Code+" "+x.Barcode+" "+x.Name,q.Text);}).OrderBy(x=>x.Name).Select(x => new object[]{
 x.Code,x.Barcode,x.Name,MarketManagement.EffectivePrice(x,DateTime.Today).ToString("N2"),data.Stock(x.Id,"Merkez").ToString("N3"),data.Stock(x.Id,"Şube").ToString("N3"),data.Stock(x.Id,"Merkez")<=x.Critical?"Kritik":"Normal",x.VatRate.ToString("N0")
}).ToArray(); foreach(var row in rows)g.Rows.Add(row);}; q.TextChanged+=delegate{fill();};fill();
    RememberText(g.Columns.Contains("Barkod")?"stock-search":"party-search",q);
    p.Controls.Add(g);
    p.Controls.Add(Btn("CSV dışa aktar",delegate(){Export("Stok Listesi.csv",g);},false));
    var r=new FlowLayoutPanel{Width=1000,Height=65};
    r.Controls.Add(Btn("Yeni ürün",delegate(){ItemEditor(null,false);},true));
    // Pricing, campaign, reorder and cost-analysis buttons are added only for the manager trade
    // role. The campaign button needs a selected row whose code matches an item card.
    if(CurrentTradeRole=="Yönetici"){r.Controls.Add(Btn("Toplu fiyat güncelle",BulkPricePage,false));r.Controls.Add(Btn("Fiyat geçmişi",PriceHistoryPage,false));r.Controls.Add(Btn("Kritik stok alış listesi",ReorderPage,false));r.Controls.Add(Btn("Ürün kampanyası",delegate(){var card=g.CurrentRow==null?null:data.Items.FirstOrDefault(delegate(ItemCard y){return y.Code==(string)g.CurrentRow.Cells[0].Value;});if(card==null){MessageBox.Show("Kampanya için önce bir ürün kartı seçin.");return;}CampaignEditor(card.Id);},false));r.Controls.Add(Btn("Toplu kampanya",BulkCampaignPage,false));r.Controls.Add(Btn("Ortalama maliyet analizi",AverageInventoryPage,false));}
    r.Controls.Add(ProductBarcodeButton(g));
    r.Controls.Add(Btn("Kartı düzenle",delegate(){var x=selected(g,data.Items,"ürün"); if(x!=null)ItemEditor(x,false);},false));
    // The count dialog starts at the current stock of the branch. The decision is sent as an
    // encoded key=value string carrying a hashed credential, the item id, the invariant-culture
    // count and the reason. It goes through Commit, so a refused decision changes nothing locally.
    if(CurrentTradeRole=="Yönetici"){r.Height=110;r.Controls.Add(Btn("Stok miktarını güncelle",delegate(){var x=selected(g,data.Items,"ürün");if(x==null)return;using(var d=Editor("Stok miktarı güncelle")){var form=Flow(d,true);var code=Field(form,"Ürün kodu",x.Code);var name=Field(form,"Ürün adı",x.Name);var branch=Field(form,"Şube/depo adı",remote==null?"Merkez":remote.Warehouses().FirstOrDefault(y=>y.Branch==remote.BranchId).Name??"Yetkili şube");var counted=Number(form,"Gerçek sayım miktarı",data.Stock(x.Id,remote==null?"Merkez":branch.Text),0,1000000);var reason=Select(form,"Düzeltme nedeni",new[]{"Sayım","Fire","Kayıp/hasar"});code.Enabled=name.Enabled=branch.Enabled=false;form.Controls.Add(Btn("Stok kararını kaydet",delegate(){if(reason.SelectedIndex<0){SetBusinessError("Stok nedeni eksik","Sayım, fire veya kayıp/hasar nedeni seçilmeden stok değiştirilmedi.");return;}string action="pw="+Uri.EscapeDataString(DevicePassword.HashPassword(AdminRootPassword,remote==null?"yerel-stok-karari":remote.DeviceId))+"&stockItem="+Uri.EscapeDataString(x.Id)+"&stockCounted="+counted.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)+"&stockReason="+Uri.EscapeDataString(reason.SelectedItem.ToString());if(!Commit(delegate(){BranchInventoryDecision(action);}))return;Say("Arşivlenebilir stok kararı, denetim kaydı ve canlı stok kaydedildi.");d.Close();},true));d.ShowDialog(this);}},true));r.Controls.Add(Btn("Sayım geçmişi",delegate(){var x=selected(g,data.Items,"ürün");if(x!=null)StockCountHistory(x.Id);},false));}
    r.Controls.Add(Btn("Kategori KDV ayarları",VatCategoryPage,false));
    r.Controls.Add(Btn("KDV değişiklik geçmişi",VatHistoryPage,false));
    r.Controls.Add(Btn("Depo hareketleri",delegate(){Register("Depo hareketleri");},false));
    r.Controls.Add(Btn("Seçili ürün etiketi",delegate(){var x=selected(g,data.Items,"ürün"); if(x!=null)Say("Etiket hazırlandı: "+x.Barcode);},false));
    // The button row grows with its content up to 1000 pixels wide, since the manager buttons make
    // it wrap.
    r.AutoSize=true;r.AutoSizeMode=AutoSizeMode.GrowAndShrink;r.MaximumSize=new Size(1000,0);p.Controls.Add(r); p.Controls.Add(L("",10));
  }
  void LegacyItemEditor(ItemCard p,bool stay=false) {
    using(var d=Editor("Ürün kartı")){var f=Flow(d,true);
      var name=Field(f,"Ürün adı *",p==null?"":p.Name); var code=Field(f,"Barkod *",p==null?"":p.Barcode);
      // Opening stock can only be entered for a new item; for existing items the field is disabled
      // and stock changes go through count decisions.
      var price=Number(f,"Birim satış fiyatı",p==null?0:p.Price,0,100000000); var opening=Number(f,"Merkez açılış stoğu",p==null?0:p.Opening,0,1000000); opening.Enabled=p==null;
      // New items get STK- with the next four-digit number, using the same rule as party codes. An
      // opening stock move is always added, even for zero, but a change record is written only
      // when the opening quantity is positive. Every save sets UnitType to the first catalog unit,
      // and an edited item replaces the list entry with the same Id.
      f.Controls.Add(Btn("Kaydet",delegate(){if(Commit(delegate(){var item=p??new ItemCard();item.Name=name.Text.Trim();item.UnitType=ProductUnitCatalog.ProductUnits().First().Code;item.Barcode=code.Text.Trim();item.Price=price.Value;if(p==null){var max=data.Items.Select(x=>int.TryParse((x.Code??"").Length>4?x.Code.Substring(4):"",out var n)?n:0).DefaultIfEmpty(0).Max();item.Code="STK-"+(max+1).ToString("0000");data.Items.Add(item);data.StockMoves.Add(new StockMove{Date=DateTime.Now,Item=item.Id,Qty=opening.Value,From="Açılış",To="Merkez",Note="Fiziki açılış stok kararı"});if(opening.Value>0)data.RecordChange("Ürün","Açılış stoğu","0",opening.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),DateTime.Now,(remote==null?"Yönetici":remote.AuthenticatedUser.UserName)+" ("+(remote==null?"yerel demo":remote.DeviceId)+")","Ürün açılış miktarı yazılmıyor; fiziki sayım arşivli stok kararıyla düzeltilir.","Yol 005 fiziki açılış cutoff raporu kanıtlanmadan ürün kartında narsist stok yazılmadı.",remote==null?null:remote.BranchId);}else data.Items[data.Items.FindIndex(delegate(ItemCard x){return x.Id==p.Id;})]=item;})){Say(stay?"Ürün kaydedildi.":"Ürün kaydedildi.");d.Close();}},true));
      d.ShowDialog(this);}
  }
  string[] Types(string menu) {
    // Menus that aren't listed fall back to accounting vouchers.
    switch(menu){case "Satış belgeleri": return new[]{"Satış"};case "Satın alma belgeleri": return new[]{"Alış"};case "Depo hareketleri": return new[]{"Depo transferi"};case "Kasa hareketleri": return new[]{"Tahsilat","Ödeme","Kart tahsilatı","İade ödemesi","Tedarikçi iade tahsilatı"};case "Banka hesapları": return new[]{"Banka yatırma","Banka çekme"};case "Üretim": return new[]{"Üretim"};default: return new[]{"Muhasebe fişi"};}
  }
  void Register(string menu) {
    var p=Page(menu); p.Controls.Add(L("",10));
    var types=Types(menu);
    var q=Input(""); p.Controls.Add(q);
    var g=Table(new[]{"Kayıt","Tarih","Tür","Cari / Ürün","Miktar","Tutar (₺)","Durum"},330);
    // An entry matches when its type belongs to the menu, or when it is an "Eski iade tahsilatı"
    // shown under cash or bank. The search also matches entries through the item name, depots or
    // note of any stock move linked to them.
    Action fill=delegate(){g.Rows.Clear(); var rows=data.Entries.Where(delegate(Entry x){return (types.Contains(x.Type)||(x.Type=="Eski iade tahsilatı" && (menu=="Kasa hareketleri"||menu=="Banka hesapları"))) && (PrefixSearch.Matches(x.Id+" "+x.Type+" "+x.Note+" "+data.PartyName(x.Party)+" "+x.Date.ToString("dd.MM.yyyy"),q.Text) || data.StockMoves.Any(delegate(StockMove m){return m.Entry==x.Id && PrefixSearch.Matches(data.ItemName(m.Item)+" "+m.From+" "+m.To+" "+m.Note,q.Text);}));}).OrderByDescending(x=>x.Date).Select(x=>new object[]{
 x.Id,x.Date.ToString("dd.MM.yyyy HH:mm"),x.Type,data.PartyName(x.Party),ItemsText(x),x.Amount.ToString("N2"),x.Cancelled?"İptal":(x.PaymentStatus??"Kayıtlı")
}).ToArray(); foreach(var row in rows)g.Rows.Add(row);}; q.TextChanged+=delegate{fill();};fill();
    RememberText(g.Columns.Contains("Barkod")?"stock-search":"party-search",q);
    p.Controls.Add(g);
    p.Controls.Add(Btn("CSV dışa aktar",delegate(){Export("Kayıtlar.csv",g);},false));
    var r=new FlowLayoutPanel{Width=1000,Height=65};
    r.Controls.Add(Btn("Yeni işlem",delegate(){EntryEditor(menu);},true));
    r.Controls.Add(Btn("Belge işlem geçmişi",delegate(){var x=selected(g,data.Entries,"kayıt");if(x!=null)TransactionHistory(x);},false));
    r.Controls.Add(Btn("Kaydı incele",delegate(){var x=selected(g,data.Entries,"kayıt"); if(x!=null)Say(Detail(x));},false));
    // Cancelling asks for confirmation first. An error is shown as a business error and does not
    // leave the page.
    r.Controls.Add(Btn("İptal et",delegate(){var x=selected(g,data.Entries,"kayıt"); if(x==null)return; if(MessageBox.Show("Seçili kayıt ve stok sonucu iptal edilsin mi? Sonuç 'İptal' olarak işaretlenir.", "Denetimli iptal",MessageBoxButtons.YesNo)==DialogResult.Yes)try{CancelEntry(x);Say("Kayıt iptal edildi.");}catch(Exception e){{SetBusinessError("İptal tamamlanmadı",e.Message+" Uygulamayı kapatıp açın; güncel durumu kontrol edin.");}}},false));
    p.Controls.Add(r);
    // The cash and bank net totals appear only on the cash and bank pages.
    if(menu=="Banka hesapları" || menu=="Kasa hareketleri") p.Controls.Add(L("Kasa net: "+data.Account("100 Kasa").ToString("N2")+" ₺  /  Banka net: "+data.Account("102 Banka").ToString("N2")+" ₺",17));
    if(menu=="Üretim") p.Controls.Add(L("",10));
    if(menu=="Genel muhasebe") p.Controls.Add(Btn("Hesap hareket özeti / mizan",LedgerView,false));
  }
}
