/*
 * Builds the form's migration-backup and account-recovery screens and the remembered-login resume,
 * and guards a backup restore behind a review dialog. It also keeps the retail checkout settings,
 * the below-cost warning and thermal receipt printing. ConfirmRestore records the session, shows
 * ShowRestoreReview, then checks that nothing changed while the dialog was open. Receipt printing
 * always goes AfterRetailReceipt or PrintLastRetailReceipt → PrintRetailReceiptBatch →
 * RequireReceiptPrinter → ThermalProfilePaper. When retailReceiptPrintSink is set, the printer
 * checks and the printing go to that delegate instead of Windows printers, while
 * lastRetailReceiptBatch and the "retail:" and "printer:" preference keys are shared across these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class App:Form
{
    void MigrationPage()
    {
        MigrationPageState state=new MigrationPageState();
        state.Owner=this;
        // A local session (remote is null) is refused as well as any other role, so the page is
        // only built for a remote session whose Role equals "Yönetici"; the state object created
        // above is then just dropped.
        if(remote==null||remote.Role!="Yönetici"){ MessageBox.Show("Tam taşıma yönetici hesabı gerektirir."); return; }
        FlowLayoutPanel page=Page("Format ve bilgisayar taşıma yedeği");
        page.Controls.Add(L("",17));
        page.Controls.Add(L("",11));
        state.current=Field(page,"Mevcut yönetici parolanız","");
        state.current.UseSystemPasswordChar=true;
        state.mfa=Field(page,"İkinci doğrulama / kurtarma kodu (etkinse)","");
        state.mfa.UseSystemPasswordChar=true;
        state.password=Field(page,"Taşıma dosyası parolası (en az 16 karakter)","");
        state.password.UseSystemPasswordChar=true;
        state.repeat=Field(page,"Taşıma parolası tekrar","");
        state.repeat.UseSystemPasswordChar=true;
        state.synced=new CheckBox{Text="Tüm terminallerin çevrimdışı işlemleri eşitlendi; işlem sonuçları doğrulandı.",AutoSize=true};
        page.Controls.Add(state.synced);
        state.status=L("",11);
        page.Controls.Add(state.status);
        // Btn gets a no-op action so the real work runs in the state's Click handlers, which can
        // read the fields stored on the state above.
        state.save=Btn("Tam yedeği dosyaya kaydet",()=>{},true);
        state.save.Click+=state.SaveClicked;
        page.Controls.Add(state.save);
        state.load=Btn("Yeni boş kurulumda tam yedeği yükle",()=>{},false);
        state.load.Click+=state.LoadClicked;
        page.Controls.Add(state.load);
        page.Controls.Add(Btn("Taşıma yedeğini incele",InspectMigrationBackup,false));
        page.Controls.Add(L("",10));
    }
    void AccountRecoveryDialog(ConnectionProfile profile,string account)
    {
        // The target and host objects let the two button handlers reach the connection profile and
        // the dialog, and the using block disposes the dialog once ShowDialog returns.
        AccountRecoveryProfile target=new AccountRecoveryProfile();
        target.profile=profile;
        AccountRecoveryDialogState host=new AccountRecoveryDialogState();
        host.dialog=Editor("Yetkili hesap kurtarma");
        using(host.dialog)
        {
            AccountRecoveryState state=new AccountRecoveryState();
            state.Host=host;
            state.Target=target;
            FlowLayoutPanel panel=Flow(host.dialog,true);
            panel.Controls.Add(L("",11));
            // The user name starts filled with the account passed in, but it stays editable.
            state.user=Field(panel,"Kullanıcı adı",account);
            state.next=Field(panel,"Yeni parola (en az 12 karakter)","");
            state.next.UseSystemPasswordChar=true;
            state.again=Field(panel,"Yeni parola tekrar","");
            state.again.UseSystemPasswordChar=true;
            state.info=L("",11);
            panel.Controls.Add(state.info);
            panel.Controls.Add(Btn("Kurtarma talebi oluştur",state.CreateRequest,true));
            panel.Controls.Add(Btn("İmzalı kurtarma iznini yükle",state.LoadPermit,false));
            host.dialog.ShowDialog(this);
        }
    }
    RememberedLoginStore RememberStore
    {
        // A new store object is made on each read; in sandbox mode the file sits beside dataFile,
        // otherwise beside profileFile.
        get { return new RememberedLoginStore(Path.Combine(sandbox?Path.GetDirectoryName(dataFile):Path.GetDirectoryName(profileFile),"remembered-login.bin")); }
    }
    void QueueRememberedResume()
    {
        RememberedResumeState state=new RememberedResumeState();
        state.Owner=this;
        // Sandbox returns before the flag is set, so only real sessions are marked; once marked,
        // later calls do nothing even when no saved login was found.
        if(sandbox||rememberedResumeQueued) return;
        rememberedResumeQueued=true;
        state.profile=ReadLoginProfile();
        state.saved=RememberStore.Load(state.profile);
        if(state.saved==null) return;
        state.start=state.OnShown;
        // If the form is already shown, BeginInvoke posts Resume to run after the current message;
        // otherwise the stored OnShown delegate waits for the Shown event.
        if(IsHandleCreated&&Visible) BeginInvoke(new Action(state.Resume)); else Shown+=state.start;
    }
    bool ShowRestoreReview(RestoreReview review)
    {
        // Returns true only when the dialog ends with OK and the acknowledgement box is still
        // checked; the save button starts disabled and AcknowledgeChanged controls it.
        using(Form form=new Form{Text="Yedeği geri yüklemeden önce kontrol edin",Size=new Size(930,760),MinimumSize=new Size(800,680),StartPosition=FormStartPosition.CenterParent,Font=this.Font,BackColor=bg})
        {
            RestoreReviewState state=new RestoreReviewState();
            TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(18)};
            form.Controls.Add(layout);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            // Rows are a fixed 125 px summary, a grid taking the rest, a 150 px notice and a 75 px
            // area for the checkbox and buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,125f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,150f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,75f));
            // With no creation time in the backup, text is shown instead of the file's change
            // date, which would not reflect when the backup was made.
            string created=review.CreatedUtc.HasValue
                ?review.CreatedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm",CultureInfo.GetCultureInfo("tr-TR"))
                :"Bu dosyada belirtilmemiş — dosyanın değiştirilme tarihi yedek zamanı sayılmaz.";
            TextBox summary=new TextBox{Name="restoreReviewSummary",ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
            summary.Text="Kaynak: "+review.Source
                +"\r\nŞimdiki işletme: "+review.BusinessBefore
                +"\r\nYedekteki işletme: "+review.BusinessAfter
                +"\r\nYedek zamanı: "+created
                +"\r\nBu işlem birleştirme yapmaz; mevcut işletme içeriğini seçilen yedeğe döndürür.";
            layout.Controls.Add(summary,0,0);
            DataGridView counts=Table(new[]{"Kayıt grubu","Şimdi","Yedekte / yüklemeden sonra"},300);
            counts.Name="restoreReviewCounts";
            counts.Dock=DockStyle.Fill;
            // Each count row shows the group name, the current count and the count the backup will
            // leave.
            foreach(RestoreReviewCount count in review.Counts) counts.Rows.Add(new object[]{count.Name,count.Before,count.After});
            layout.Controls.Add(counts,0,1);
            TextBox notice=new TextBox{Name="restoreReviewNotice",ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,
                Text="Henüz geri yükleme yapılmadı. Sayıların aynı olması içeriğin aynı olduğu anlamına gelmez. Yedekte olmayan sonraki kayıtlar bu işletme görünümünden çıkar; yedekle mevcut kayıtlar birleştirilmez. Açık sepet kapanır.\r\nSunucuda geri yükleme öncesi kurtarma kopyası, yerel denemede mevcut dosyanın .bak kopyası korunur. Harici doğrulanmış tam yedeğin yerini tutmaz.\r\nBu işletme yedeği kullanıcı/parola/MFA/lisansı taşımaz; yeni bilgisayara tam geçiş için .ytmove kullanın. Diğer terminallerdeki çevrimdışı kuyruklar bu dosyada yoktur: bekleyen işlemleri önce eşitleyin/doğrulayın. Gerçek banka/POS ödemeleri geri alınmaz."};
            layout.Controls.Add(notice,0,2);
            FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
            state.ack=new CheckBox{Name="restoreReviewAcknowledge",Text="Yedekte olmayan sonraki kayıtların değişeceğini anladım; tüm terminallerin bekleyen işlemlerini kontrol ettim.",AutoSize=true,MaximumSize=new Size(730,0)};
            bottom.Controls.Add(state.ack);
            FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true};
            state.back=new Button{Text="Geri dön",AutoSize=true,DialogResult=DialogResult.Cancel};
            state.save=new Button{Text="Onayla ve yedeği geri yükle",AutoSize=true,Enabled=false,DialogResult=DialogResult.OK};
            state.ack.CheckedChanged+=state.AcknowledgeChanged;
            buttons.Controls.Add(state.back);
            buttons.Controls.Add(state.save);
            bottom.Controls.Add(buttons);
            layout.Controls.Add(bottom,0,3);
            form.CancelButton=state.back;
            form.Shown+=state.OnShown;
            // Checking ack.Checked again means an OK result reached without the acknowledgement
            // still counts as a refusal.
            return form.ShowDialog(this)==DialogResult.OK&&state.ack.Checked;
        }
    }
    RestoreReview ConfirmRestore(BusinessData imported,string source,DateTime? created)
    {
        // The client, its name, a hash of its encoded profile and its revision are captured before
        // the modal review so they can be compared after it.
        BusinessClient client=remote;
        string name=client==null?null:client.Name;
        string profile=client==null?null:WireJson.Hash(WireJson.Encode(client.Profile));
        long revision=client==null?0L:client.Current.Revision;
        // Only remote sessions are blocked by a pending operation file here; local mode skips this
        // check.
        if(client!=null&&File.Exists(pendingFile)) throw new InvalidOperationException("Önce bekleyen işlemi doğrulayın.");
        RestoreReview review=RestoreReview.Prepare(data,imported,CurrentTradeRole,revision,source,created);
        // A cancelled or unacknowledged review returns null, so the caller must treat null as "do
        // not restore".
        if(!ShowRestoreReview(review)) return null;
        // The session still counts as unchanged only if it is the same client object, with the
        // same name and profile hash and no pending file. Matches must also accept the fresh data
        // and revision; for example, a revision of 41 at Prepare and 42 now is handed to Matches
        // for comparison.
        bool unchanged=ReferenceEquals(remote,client)
            &&(client==null||(name==client.Name&&profile==WireJson.Hash(WireJson.Encode(client.Profile))&&!File.Exists(pendingFile)))
            &&review.Matches(data,CurrentTradeRole,client==null?0L:client.Current.Revision);
        if(!unchanged) throw new InvalidOperationException("Yedek özeti sonrasında kayıtlar veya oturum değişti. Güncel verilerle yeniden inceleyin.");
        return review;
    }
    void SetRetailReceiptPrintSink(Action<string,PrintProfile> sink)
    {
        // A non-null sink takes over receipt output and skips the installed-printer check; null
        // returns to real printing.
        retailReceiptPrintSink=sink;
    }
    void SaveRetailCheckoutPreferences(bool warn,bool auto)
    {
        // Turning auto-print on first requires a usable thermal profile; if none is found the
        // exception stops both preferences from being written, and a single detected printer may
        // be saved as a side effect.
        if(auto) RequireReceiptPrinter();
        // The snapshot is changed and written back whole, so both keys are replaced together.
        Dictionary<string,string> values=Preferences.Snapshot();
        values["retail:warn-below-cost"]=WireJson.Encode((object)warn);
        values["retail:auto-receipt"]=WireJson.Encode((object)auto);
        Preferences.ReplaceAll(values);
    }
    bool ConfirmRetailCost(List<CartLine> lines,decimal discountValue)
    {
        // An unset preference (null) counts as enabled; only an explicit false skips the check.
        bool? warn=Preferences.Get<bool?>("retail:warn-below-cost");
        if(warn==false) return true;
        bool below;
        // Local mode computes the check itself, while remote mode asks the server with a cloned
        // copy of the lines and treats the code BELOW_COST as a hit.
        if(remote==null) below=RetailCheckout.BelowCost(data,lines,discountValue);
        else below=remote.Require(new ApiRequest{Op="retail-cost-warning",RetailLines=WireJson.Clone<List<CartLine>>(lines),RetailDiscount=discountValue}).Code=="BELOW_COST";
        // The second button (No) is the default, so pressing Enter does not continue the sale.
        return !below||MessageBox.Show(this,"Sepetteki en az bir ürünün indirim ve KDV sonrası satış bedeli, kayıtlı alış maliyetinin altında.\nMaliyet tutarları gizlidir. Bu uyarı net işletme kârı hesabı değildir.\nSatışa devam edilsin mi?","Maliyet altı satış uyarısı",MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
    }
    void RetailCheckoutSettings()
    {
        RetailSettingsState state=new RetailSettingsState();
        state.Owner=this;
        state.dialog=Editor("Kasa ayarları");
        using(state.dialog)
        {
            RetailSettingsSaveState save=new RetailSettingsSaveState();
            save.Settings=state;
            state.dialog.MinimumSize=new Size(680,400);
            // The dialog height is capped at the screen's working area minus 30 px so the Save
            // button stays reachable.
            state.dialog.Height=Math.Min(state.dialog.Height,Screen.FromControl(this).WorkingArea.Height-30);
            FlowLayoutPanel panel=Flow(state.dialog,true);
            panel.Controls.Add(L("",16));
            panel.Controls.Add(Btn("Hızlı ürün tuşlarını düzenle",state.EditQuickKeys,false));
            panel.Controls.Add(Btn("Müşteri ekranını aç",state.OpenCustomerDisplay,false));
            panel.Controls.Add(Btn("Fiş yazılarını düzenle",state.EditReceiptTexts,false));
            panel.Controls.Add(L("",10));
            bool? warn=Preferences.Get<bool?>("retail:warn-below-cost");
            // Checked when the preference is unset, matching the null-means-on rule in
            // ConfirmRetailCost.
            save.warn=new CheckBox{Text="Maliyet altı satışta uyar (maliyet tutarı gösterilmez)",AutoSize=true,Checked=warn!=false};
            panel.Controls.Add(save.warn);
            save.auto=new CheckBox{Text="Başarılı satıştan sonra bilgi fişini otomatik yazdır",AutoSize=true,Checked=Preferences.Get<bool>("retail:auto-receipt")};
            panel.Controls.Add(save.auto);
            PrintProfile printer=Preferences.Get<PrintProfile>("printer:Satış fişi");
            panel.Controls.Add(L("Satış fişi yazıcısı: "+(printer==null?"Henüz seçilmedi":printer.Printer),11));
            panel.Controls.Add(L("",10));
            panel.Controls.Add(Btn("Kaydet",save.Save,true));
            // Capping labels at 620 px wide makes long texts wrap inside the 680 px minimum
            // dialog.
            foreach(Label label in panel.Controls.OfType<Label>()) label.MaximumSize=new Size(620,0);
            state.dialog.ShowDialog(this);
        }
    }
    bool ThermalProfilePaper(PrintProfile p)
    {
        // An invalid profile, including whatever ValidPrintProfile rejects, is never thermal.
        if(!ValidPrintProfile(p)) return false;
        // With a sink set, only the two named roll papers or a roll-width value pass, and no
        // printer driver is queried.
        if(retailReceiptPrintSink!=null) return p.Paper=="Termal 58 mm"||p.Paper=="Termal 80 mm"||ThermalReceiptDetection.IsRollWidth(p.Width);
        if(p.Paper=="Termal 58 mm"||p.Paper=="Termal 80 mm") return true;
        if(p.Paper=="Özel ölçü (mm)") return ThermalReceiptDetection.IsRollWidth(p.Width);
        if(!p.Paper.StartsWith("Sürücü: ",StringComparison.Ordinal)) return false;
        try
        {
            PrinterSettings settings=new PrinterSettings{PrinterName=p.Printer};
            DriverPaperState match=new DriverPaperState();
            // Eight characters is the length of the "Sürücü: " prefix, leaving just the driver's
            // paper name.
            match.paper=p.Paper.Substring(8);
            PaperSize size=settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(match.Matches);
            // PaperSize.Width is in hundredths of an inch, so multiplying by 0.254 gives
            // millimetres; 315 gives 80.01 mm. Any error while reading the driver makes this
            // return false.
            return size!=null&&ThermalReceiptDetection.IsRollWidth(size.Width*0.254m);
        }
        catch{ return false; }
    }
    PrintProfile RequireReceiptPrinter()
    {
        PrintProfile profile=Preferences.Get<PrintProfile>("printer:Satış fişi");
        // The saved profile is kept if it passes the thermal check and, outside sink mode, its
        // printer is still installed.
        if(ThermalProfilePaper(profile)&&(retailReceiptPrintSink!=null||PrinterSettings.InstalledPrinters.Cast<string>().Contains(profile.Printer))) return profile;
        if(retailReceiptPrintSink!=null) throw new InvalidOperationException("Sanal testte 58 mm veya 80 mm termal kâğıt profili gerekli.");
        // Detection runs only when the saved profile failed; each installed printer's paper sizes
        // are read and turned into candidate profiles.
        List<PrintProfile> found=ThermalReceiptDetection.FindProfiles(PrinterSettings.InstalledPrinters.Cast<string>(),name=>new PrinterSettings{PrinterName=name}.PaperSizes.Cast<PaperSize>().ToList());
        if(found.Count==1)
        {
            // A failed save throws before printProfiles is updated, so the in-memory cache never
            // holds a profile that was not stored.
            if(!Preferences.Set<PrintProfile>("printer:Satış fişi",found[0])) throw new InvalidOperationException("Termal yazıcı bulundu fakat profili kaydedilemedi: "+Preferences.LastError);
            printProfiles["Satış fişi"]=found[0];
            return found[0];
        }
        // Several matches are never chosen between automatically; the user must pick one.
        if(found.Count>1) throw new InvalidOperationException("Birden fazla termal yazıcı/kâğıt profili bulundu. Yazıcı ve belge ayarları ekranında Satış fişi için kullanılacak tek 58 mm veya 80 mm profili seçip kaydedin.");
        throw new InvalidOperationException("Windows'ta uygun termal yazıcı bulunamadı. Termal yazıcının sürücüsünü kurup bağlayın; sonra F11 ile yeniden deneyin.");
    }
    void PrintRetailReceiptBatch(string batch)
    {
        PrintProfile profile=RequireReceiptPrinter();
        RetailReceiptOptions options=GetRetailReceiptOptions();
        // The text is laid out for the width rounded to whole millimetres, so 57.6 becomes 58.
        string text=RetailCheckout.Receipt(data,batch,(int)Math.Round(profile.Width),options);
        if(retailReceiptPrintSink!=null){ retailReceiptPrintSink(text,profile); return; }
        using(PrintDocument document=new PrintDocument())
        {
            document.PrinterSettings.PrinterName=profile.Printer;
            ApplyRecordedPrinter(document,"Satış fişi");
            document.DefaultPageSettings.Margins=new Margins(8,8,8,8);
            // Millimetres are converted to hundredths of an inch, so 80 mm gives 314.96, rounded
            // to 315. Math.Max keeps the width and height at least 1.
            document.DefaultPageSettings.PaperSize=new PaperSize("SysaNix sürekli fiş",
                Math.Max(1,(int)Math.Round(profile.Width*100m/25.4m)),
                Math.Max(1,(int)Math.Round(ThermalReceiptPrinting.RequiredHeightMm(text,(int)Math.Round(profile.Width),options.BusinessNameScale)*100m/25.4m)));
            document.DocumentName="SysaNix satış "+batch;
            // StandardPrintController sends the job without the usual printing-progress window.
            document.PrintController=new StandardPrintController();
            ThermalReceiptPrinting.Attach(document,text,options.BusinessNameScale);
            document.Print();
        }
    }
    void PrintLastRetailReceipt()
    {
        // Only a batch recorded by AfterRetailReceipt in this session can be reprinted.
        string batch=lastRetailReceiptBatch;
        if(String.IsNullOrWhiteSpace(batch))
        {
            MessageBox.Show(this,"Bu oturumda fişi alınabilecek kayıtlı bir satış bulunmuyor.","Fiş al",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
            return;
        }
        try
        {
            PrintRetailReceiptBatch(batch);
            SetQuickSaleStatus("Son satışın bilgi fişi yazıcı kuyruğuna gönderildi");
        }
        catch(Exception ex)
        {
            SetQuickSaleStatus("Fiş yazdırılamadı");
            // A print failure is reported along with the batch id; no sale is repeated.
            MessageBox.Show(this,"Satış kaydı korunuyor; yeni satış oluşturulmadı. Fiş yazdırılamadı:\n"+ex.Message+"\nKayıt: "+batch,"Fiş alınamadı",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
        }
    }
    void AfterRetailReceipt(string batch)
    {
        // The batch is recorded before the auto-print check, so manual reprint works even when
        // auto-print is off or fails.
        lastRetailReceiptBatch=batch;
        if(!Preferences.Get<bool>("retail:auto-receipt")) return;
        try
        {
            PrintRetailReceiptBatch(batch);
            SetQuickSaleStatus("Satış kaydedildi · bilgi fişi yazıcı kuyruğuna gönderildi");
        }
        catch(Exception ex)
        {
            SetQuickSaleStatus("Satış kaydedildi · fiş yazdırılamadı");
            // The sale is already stored, so printing errors are shown as a warning rather than
            // thrown to the checkout code.
            MessageBox.Show(this,"Satış kaydedildi. Yeniden satış yapmayın.\nBilgi fişi yazdırma tamamlanamadı: "+ex.Message+"\nKayıt: "+batch,"Satış kayıtlı / baskı uyarısı",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
        }
    }
    RetailReceiptOptions GetRetailReceiptOptions()
    {
        RetailReceiptOptions options=Preferences.Get<RetailReceiptOptions>("retail:receipt-options");
        // A missing stored value gives the defaults, and so does a stored value whose Checked call
        // throws, so bad stored options never stop a print.
        try { return options==null?RetailReceiptOptions.Defaults():options.Checked(); }
        catch { return RetailReceiptOptions.Defaults(); }
    }
    TextBox ReceiptTextField(FlowLayoutPanel panel,string caption,string value)
    {
        FlowLayoutPanel row=new FlowLayoutPanel{Width=780,Height=62,WrapContents=false,Margin=new Padding(4)};
        row.Controls.Add(new Label{Text=caption,Width=205,Height=34,TextAlign=ContentAlignment.MiddleLeft,Font=this.Font,ForeColor=ink,Margin=new Padding(4)});
        // A null value becomes an empty box, and input is limited to 100 characters; the caller
        // reads the returned box's Text later.
        TextBox box=new TextBox{Text=value??"",Width=520,MaxLength=100,Font=new Font("Segoe UI",11f),Margin=new Padding(4,8,4,4)};
        row.Controls.Add(box);
        panel.Controls.Add(row);
        return box;
    }
}
