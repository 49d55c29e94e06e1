/*
 * Part of the main form that gives every control one look, keeps per-user preferences and builds
 * the visual side menu. ApplyUnifiedAppearance walks the control tree once per control, tracked in
 * appearanceControls. It hooks ControlAdded so later children are styled too, and an
 * Application.Idle handler catches newly opened forms. Preferences hands out one PreferenceStore
 * per login identity, stored in a file named by a SHA-256 hash of that identity. The Remember… and
 * grid helpers use that store to restore saved values and write changes back, mostly after a 300
 * ms pause. The same file holds the unsigned UBL preparation dialog, the category VAT suggestion
 * wiring and the VAT pages. The visual navigation is built from the leaves of the existing menu
 * tree and filtered by the search box.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form {
    private void UblPreparationEditor(EDocumentRecord doc) {
        // The dialog opens only for a document in the "Hazır" (ready) state.
        if(doc==null||doc.State!="Hazır") {
            MessageBox.Show("Önce temel kontrolleri tamamlayıp taslağı Hazır yapın.");
            return;
        }
        using(Form editor=Editor("İmzasız UBL hazırlığı")) {
            FlowLayoutPanel body=Flow(editor,true);
            body.Controls.Add(L("",10));
            // Without a remote connection the series is "TST". Otherwise it depends on the
            // document kind, with e-Fatura series as the fallback.
            TextBox series=Field(body,"Yerel seri (3 karakter)",remote==null?"TST":doc.Kind=="e-İrsaliye"?"YTI":doc.Kind=="e-Arşiv"?"YTA":"YTF");
            UblPreparationOptions options=UblDraftFields.Options(doc,"");
            DateTimePicker date=new DateTimePicker();
            // An unset issue date (default DateTime) shows today. The picker is disabled, so the
            // date always comes from the draft options.
            date.Value=options.IssueDate==default(DateTime)?DateTime.Today:options.IssueDate;
            date.Enabled=false;
            date.Format=DateTimePickerFormat.Custom;
            date.CustomFormat="dd.MM.yyyy HH:mm";
            date.Width=220;
            body.Controls.Add(L("",10));
            body.Controls.Add(date);
            // Locally, a test number for the picker's year is prefilled. With a server the box
            // starts empty and is read-only, so the number can only come from the reservation
            // button.
            TextBox number=Field(body,"Belge numarası",remote!=null?"":"TST"+date.Value.Year+"000000001");
            number.ReadOnly=remote!=null;
            Button reserve=Btn("Sunucuda seri/sıra ayır",()=>ReserveUblNumber(doc,series,date,number),false);
            reserve.Enabled=remote!=null;
            body.Controls.Add(reserve);
            body.Controls.Add(L("",10));
            ComboBox type=Select(body,"Fatura türü — uygunluğunu doğrulayın",new[]{"SATIS","ISTISNA","IADE"});
            type.SelectedItem=options.InvoiceType;
            type.Enabled=false;
            string[] profiles=doc.Kind=="e-Fatura"?new[]{"TEMELFATURA","TICARIFATURA"}:new[]{doc.Kind=="e-Arşiv"?"EARSIVFATURA":"TEMELIRSALIYE"};
            ComboBox profile=Select(body,"Belge profili",profiles);
            // If the stored profile is not in the list for this kind, no profile is selected.
            if(profile.Items.Contains(options.Profile)) profile.SelectedItem=options.Profile;
            profile.Enabled=false;
            TextBox reference=Field(body,"İadede asıl fatura / diğerlerinde irsaliye-sipariş numarası",options.ReferenceNumber);
            reference.ReadOnly=true;
            TextBox referenceDate=Field(body,"Referans tarihi (yyyy-MM-dd, varsa)",options.ReferenceDate);
            referenceDate.ReadOnly=true;
            TextBox driverFirst=Field(body,"Sürücü adı (e-İrsaliye)",options.DriverFirstName);
            driverFirst.ReadOnly=true;
            TextBox driverLast=Field(body,"Sürücü soyadı (e-İrsaliye)",options.DriverLastName);
            driverLast.ReadOnly=true;
            TextBox driverId=Field(body,"Sürücü kimlik alanı (e-İrsaliye)",options.DriverIdentity);
            driverId.ReadOnly=true;
            // The save action receives every control, so it reads the values as they are when
            // clicked.
            body.Controls.Add(Btn("XSD kontrol et ve imzasız XML kaydet",()=>SaveUnsignedUbl(doc,series,date,number,type,profile,reference,referenceDate,driverFirst,driverLast,driverId),true));
            FitElectronicEditor(body);
            editor.ShowDialog(this);
        }
    }

    private void InstallUnifiedAppearance() {
        ApplyUnifiedAppearance(this);
        // Each idle pass styles any newly opened form. Forms already seen return at once because
        // of the appearanceControls check.
        EventHandler idle=(s,e)=>{
            foreach(Form form in Application.OpenForms) {
                if(form!=this) ApplyUnifiedAppearance(form);
            }
        };
        Application.Idle+=idle;
        // Removing the handler on dispose stops the static Idle event from keeping this form
        // alive.
        Disposed+=(s,e)=>Application.Idle-=idle;
    }

    private void ApplyUnifiedAppearance(Control control) {
        // HashSet.Add returns false for a control already seen. This keeps the event handlers
        // below from being attached twice.
        if(control.IsDisposed||!appearanceControls.Add(control)) return;
        control.ControlAdded+=(s,e)=>ApplyUnifiedAppearance(e.Control);
        // Removing disposed controls keeps the set from growing as dialogs open and close.
        control.Disposed+=(s,e)=>appearanceControls.Remove(control);
        if(control is TextBox) {
            TextBox box=(TextBox)control;
            bool search=box.Name=="visualMenuSearch";
            box.BorderStyle=search?BorderStyle.None:BorderStyle.FixedSingle;
            // Colours are chosen once, when the control is first seen, so a later ReadOnly change
            // keeps the earlier background.
            box.BackColor=search?Color.FromArgb(42,53,77):box.ReadOnly?Color.FromArgb(244,246,251):Color.White;
            box.ForeColor=search?Color.White:ink;
        } else if(control is ComboBox) {
            ComboBox combo=(ComboBox)control;
            combo.FlatStyle=FlatStyle.Flat;
            combo.BackColor=Color.White;
            combo.ForeColor=ink;
        } else if(control is NumericUpDown) {
            NumericUpDown numeric=(NumericUpDown)control;
            numeric.BorderStyle=BorderStyle.FixedSingle;
            numeric.BackColor=Color.White;
            numeric.ForeColor=ink;
        } else if(control is DataGridView) {
            DataGridView view=(DataGridView)control;
            if(view.EnableHeadersVisualStyles) StyleGrid(view);
        } else if(control is Button&&!(control is MotionButton)) {
            Button button=(Button)control;
            button.FlatStyle=FlatStyle.Flat;
            button.FlatAppearance.BorderColor=Color.FromArgb(218,224,236);
            button.FlatAppearance.MouseOverBackColor=Color.FromArgb(237,241,250);
            button.FlatAppearance.MouseDownBackColor=Color.FromArgb(221,230,250);
            button.BackColor=Color.White;
            button.ForeColor=ink;
            button.Cursor=Cursors.Hand;
        } else if(control is GroupBox) {
            control.ForeColor=Color.FromArgb(76,95,132);
            control.BackColor=Color.White;
        } else if(control is Form&&control!=this) {
            control.BackColor=bg;
            control.ForeColor=ink;
        }
        TabControl tabControl=control as TabControl;
        // WorkspaceTabs are left as they are. Other tab controls become owner-drawn, and the set
        // check means DrawItem is hooked only once.
        if(tabControl!=null&&!(tabControl is WorkspaceTabs)) {
            tabControl.DrawMode=TabDrawMode.OwnerDrawFixed;
            tabControl.DrawItem+=(s,e)=>DrawUnifiedTab(tabControl,e);
        }
        // Children that already exist are styled here. Later ones arrive through ControlAdded.
        foreach(Control child in control.Controls) ApplyUnifiedAppearance(child);
    }

    private void StylePageHeading(FlowLayoutPanel page) {
        page.Padding=new Padding(24,18,24,18);
        // With fewer than two controls only the padding changes, and the page is not passed to
        // ApplyUnifiedAppearance.
        if(page.Controls.Count<2) return;
        Label title=page.Controls[0] as Label;
        Label subtitle=page.Controls[1] as Label;
        if(title!=null) {
            title.Font=new Font("Segoe UI Semibold",22f);
            title.Margin=new Padding(6,5,6,4);
        }
        if(subtitle!=null) {
            subtitle.ForeColor=Color.FromArgb(112,127,151);
            subtitle.Margin=new Padding(6,0,6,17);
        }
        ApplyUnifiedAppearance(page);
    }

    private string PreferenceIdentity() {
        // In demo mode the key is the data file's full path. With a server it joins fingerprint,
        // tenant and upper-cased name, so the same name in any letter case shares one store.
        return remote==null?"demo|"+Path.GetFullPath(dataFile):remote.Profile.Fingerprint+"|"+remote.Profile.Tenant+"|"+remote.Name.ToUpperInvariant();
    }

    private PreferenceStore Preferences {
        get {
            string identity=PreferenceIdentity();
            // The store is rebuilt whenever the identity changes. Print profiles cached for the
            // old identity are cleared at the same moment.
            if(preferenceStore==null||preferenceScope!=identity) {
                preferenceScope=identity;
                printProfiles.Clear();
                string folder=sandbox?Path.Combine(Path.GetDirectoryName(dataFile),"Tercihler"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SysaNix","Client012","Tercihler");
                // The file name is the 64-character lowercase hex SHA-256 of the identity, so the
                // identity text never appears on disk as a path.
                string file=HashPreference(identity);
                preferenceStore=new PreferenceStore(Path.Combine(folder,file+".bin"));
            }
            return preferenceStore;
        }
    }

    private static string HashPreference(string value) {
        using(SHA256 sha=SHA256.Create()) {
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(x=>x.ToString("x2")));
        }
    }

    private void RememberText(string key, TextBox box) {
        WorkspacePage.Ignore(box);
        // The store is captured now, so later saves from this box go to this identity's store even
        // if the login changes.
        PreferenceStore store=Preferences;
        string saved=store.Get<string>("filter:"+key);
        // A saved value longer than 200 characters is ignored, in line with the MaxLength set
        // next.
        if(saved!=null&&saved.Length<=200) box.Text=saved;
        box.MaxLength=200;
        Timer timer=new Timer{Interval=300};
        string pending=null;
        // Each keystroke restarts the 300 ms timer. Only the last text is saved, once typing has
        // paused.
        box.TextChanged+=(s,e)=>{
            pending=box.Text;
            timer.Stop();
            timer.Start();
        };
        timer.Tick+=(s,e)=>{
            timer.Stop();
            if(pending!=null) store.Set("filter:"+key,pending);
            pending=null;
        };
        box.Disposed+=(s,e)=>timer.Dispose();
    }

    private void RememberChoice(string key, ComboBox box) {
        WorkspacePage.Ignore(box);
        PreferenceStore store=Preferences;
        string saved=store.Get<string>("choice:"+key);
        // A saved choice is applied only if the list still contains it.
        if(saved!=null&&box.Items.Contains(saved)) box.SelectedItem=saved;
        // Every change is saved at once. A null selection is stored as an empty string.
        box.SelectedIndexChanged+=(s,e)=>store.Set("choice:"+key,Convert.ToString(box.SelectedItem));
    }

    private void RememberRange(string key, DateTimePicker from, DateTimePicker to) {
        WorkspacePage.Ignore(from);
        WorkspacePage.Ignore(to);
        PreferenceStore store=Preferences;
        RangePreference saved=store.Get<RangePreference>("range:"+key);
        // The saved range is applied only when both ends fit the pickers' limits and From is not
        // after To.
        if(saved!=null&&saved.From>=from.MinDate&&saved.From<=from.MaxDate&&saved.To>=to.MinDate&&saved.To<=to.MaxDate&&saved.From<=saved.To) {
            from.Value=BusinessData.BusinessDay(saved.From);
            to.Value=BusinessData.BusinessDay(saved.To);
        }
        // The handlers are attached after the restore, so restoring does not write back. Each
        // change saves both ends.
        from.ValueChanged+=(s,e)=>store.Set("range:"+key,new RangePreference{From=from.Value,To=to.Value});
        to.ValueChanged+=(s,e)=>store.Set("range:"+key,new RangePreference{From=from.Value,To=to.Value});
    }

    private void InstallGridPreferences(DataGridView grid, string[] columns) {
        PreferenceStore store=Preferences;
        string page=tabs!=null&&tabs.SelectedTab!=null?tabs.SelectedTab.Text:"Başlangıç";
        // The key hashes the current tab caption together with the column names, so the same
        // columns on two pages keep separate layouts. "Başlangıç" is used when no tab is selected.
        string key="grid:"+HashPreference(page+"|"+string.Join("|",columns));
        Timer timer=new Timer{Interval=300};
        bool applying=false;
        grid.AllowUserToOrderColumns=true;
        Action capture=()=>{
            // While a restore runs, the flag blocks capture, so the column changes the restore
            // makes do not schedule a save.
            if(applying) return;
            timer.Stop();
            timer.Start();
        };
        Action restore=()=>{
            applying=true;
            try { RestoreGridLayout(grid,columns,store,key); }
            finally { applying=false; }
        };
        // The layout is restored when the handle is created and again each time the grid moves to
        // a new parent.
        grid.HandleCreated+=(s,e)=>restore();
        grid.ParentChanged+=(s,e)=>restore();
        grid.ColumnDisplayIndexChanged+=(s,e)=>capture();
        grid.ColumnWidthChanged+=(s,e)=>capture();
        grid.ColumnStateChanged+=(s,e)=>capture();
        timer.Tick+=(s,e)=>{
            timer.Stop();
            SaveGridLayout(grid,columns,store,key);
        };
        ContextMenuStrip menu=new ContextMenuStrip();
        // The column menu is rebuilt on every opening, and its changes are saved through capture.
        menu.Opening+=(s,e)=>FillGridColumnMenu(grid,menu,capture);
        grid.ContextMenuStrip=menu;
        grid.Disposed+=(s,e)=>{
            timer.Dispose();
            menu.Dispose();
        };
    }

    private void InstallCategoryVatSuggestion(TableLayoutPanel prices, TextBox category, NumericUpDown rate, bool existing) {
        category.AutoCompleteMode=AutoCompleteMode.SuggestAppend;
        category.AutoCompleteSource=AutoCompleteSource.CustomSource;
        // The suggestions combine the configured defaults and the categories already used on
        // items, with blanks and duplicates removed.
        category.AutoCompleteCustomSource.AddRange(data.VatCategoryDefaults.Select(x=>x.Category).Concat(data.Items.Select(x=>x.Category)).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray());
        bool manual=false;
        bool applying=false;
        Label status=new Label{Name="categoryVatStatus",AutoSize=true,MaximumSize=new Size(400,0)};
        // The click handler is attached below, so it can clear the manual flag before forcing the
        // suggestion.
        Button apply=Btn("Kategori önerisini uygula",()=>{},false);
        apply.Name="applyCategoryVat";
        apply.MinimumSize=Size.Empty;
        apply.Height=30;
        apply.AutoSize=false;
        Cell(prices,"Kategori KDV önerisi",status,false);
        Cell(prices,"Elle seçilen oranı değiştirme",apply,false);
        Action<bool> suggest=force=>{
            applying=true;
            try { SuggestCategoryVat(category,rate,status,apply,existing,manual,force); }
            finally { applying=false; }
        };
        // Rate changes made by SuggestCategoryVat itself are skipped through the applying flag.
        // Only a change by the user sets manual.
        rate.ValueChanged+=(s,e)=>{
            if(applying) return;
            manual=true;
            suggest(false);
        };
        category.Leave+=(s,e)=>suggest(false);
        category.TextChanged+=(s,e)=>suggest(false);
        apply.Click+=(s,e)=>{
            manual=false;
            suggest(true);
        };
        // Runs once at install so an existing category shows its suggestion right away.
        suggest(false);
    }

    private void VatCategoryPage() {
        FlowLayoutPanel page=Page("Kategori KDV ayarları");
        page.Controls.Add(L("",11));
        DataGridView table=Table(new[]{"Kategori","Önerilen KDV %"},320);
        foreach(VatCategoryDefault item in data.VatCategoryDefaults.OrderBy(x=>x.Category)) table.Rows.Add(item.Category,item.Rate);
        page.Controls.Add(table);
        Action<bool> edit=adding=>EditVatCategoryDefault(table,adding);
        page.Controls.Add(Btn("Kategori ekle",()=>edit(true),true));
        page.Controls.Add(Btn("Seçili oranı düzenle",()=>edit(false),false));
        page.Controls.Add(Btn("Seçili varsayılanı kaldır",()=>RemoveVatCategoryDefault(table),false));
        page.Controls.Add(Btn("KDV değişiklik geçmişi",VatHistoryPage,false));
    }

    private void VatHistoryPage() {
        FlowLayoutPanel page=Page("KDV değişiklik geçmişi");
        page.Controls.Add(L("",11));
        DataGridView table=Table(new[]{"Zaman","Kullanıcı","Tür","Ürün / kategori","Önce","Sonra"},450);
        // Shows newest first, with UTC times converted to local time.
        foreach(VatChangeEvent change in data.VatChanges.OrderByDescending(x=>x.Utc)) {
            table.Rows.Add(change.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),change.Actor,change.Kind,change.Target,change.Before,change.After);
        }
        page.Controls.Add(table);
        page.Controls.Add(Btn("CSV dışa aktar",()=>ExportGrid(table,"KDV değişiklik geçmişi"),false));
    }

    private void InstallVisualNavigation() {
        visualNavButtons.Clear();
        visualNavigation=new FlowLayoutPanel{Name="visualNavigation",Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White,Padding=new Padding(3,14,3,16)};
        navPanel.Controls.Add(visualNavigation);
        visualNavigation.BringToFront();
        // The tree stays as the source of menu entries but is hidden behind the new panel.
        tree.Visible=false;
        Label heading=new Label{Text="ÇALIŞMA ALANI",AutoSize=false,Height=29,Font=new Font("Segoe UI Semibold",8f),ForeColor=Color.FromArgb(143,154,175),Padding=new Padding(16,5,0,0),Margin=Padding.Empty};
        visualNavigation.Controls.Add(heading);
        TreeNode[] leaves=tree.Nodes.Cast<TreeNode>().SelectMany(node=>MenuLeaves(node)).ToArray();
        string[] quick={"Başlangıç","Barkodlu satış","Stok fiyat listesi","Cari hesaplar"};
        Action fit=null;
        Action<FlowLayoutPanel,TreeNode,string> addButton=(host,node,symbol)=>{
            string name=(string)node.Tag;
            // Captions longer than 23 characters get a taller button.
            VisualNavButton button=new VisualNavButton{Name="nav-"+name,Caption=name,Symbol=symbol,AccessibleName=name,Tag=name,Height=name.Length>23?48:38};
            button.Click+=(s,e)=>Navigate(name);
            host.Controls.Add(button);
            visualNavButtons.Add(button);
        };
        foreach(string name in quick) {
            TreeNode node=leaves.FirstOrDefault(x=>Convert.ToString(x.Tag)==name);
            // Pinned entries missing from the tree are skipped.
            if(node!=null) addButton(visualNavigation,node,name=="Başlangıç"?"⌂":name=="Barkodlu satış"?"▥":name=="Cari hesaplar"?"♙":"▤");
        }
        // The daily overview button appears only for roles DailyOverview allows, and it opens
        // today's overview directly.
        if(DailyOverview.Allowed(CurrentTradeRole)) {
            VisualNavButton daily=new VisualNavButton{Name="nav-daily",Caption="Günlük işletme özeti",Height=48,Symbol="▦",Tag="Günlük işletme özeti",AccessibleName="Günlük işletme özeti"};
            daily.Click+=(s,e)=>DailyOverviewPage(DateTime.Today);
            visualNavigation.Controls.Add(daily);
            visualNavButtons.Add(daily);
        }
        visualNavigation.Controls.Add(new Label{Height=20,Margin=new Padding(12,5,12,5),BackColor=Color.White});
        foreach(TreeNode group in tree.Nodes) {
            // Pinned leaves are left out of the groups, and groups with nothing left are skipped.
            // Groups start collapsed.
            TreeNode[] items=MenuLeaves(group).Where(x=>!quick.Contains(Convert.ToString(x.Tag))).ToArray();
            if(items.Length==0) continue;
            string caption=group.Text=="Günlük işlemler"?"Diğer günlük işlemler":group.Text;
            FlowLayoutPanel body=new FlowLayoutPanel{Name="navGroup-"+group.Text,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=Padding.Empty,Padding=new Padding(7,0,0,0),BackColor=Color.White,Visible=false};
            VisualNavButton toggleGroup=new VisualNavButton{Caption=caption,Symbol="⌄",AccessibleName=caption,Height=43};
            toggleGroup.Click+=(s,e)=>{
                body.Visible=!body.Visible;
                // fit is assigned further down, but clicks only happen after installation, so it
                // is set by then.
                fit();
            };
            visualNavigation.Controls.Add(toggleGroup);
            visualNavigation.Controls.Add(body);
            foreach(TreeNode node in items) addButton(body,node,"·");
        }
        visualNavigation.Controls.Add(new BrandWordmark{Name="navigationBrandWordmark",Height=35,Margin=new Padding(14,20,10,0),Padding=new Padding(3)});
        visualNavigation.Controls.Add(new Label{Text="Kurulum ve lisans desteği\r\n0500 000 00 00",Height=58,Margin=new Padding(17,5,10,0),ForeColor=Color.FromArgb(133,147,169),Font=new Font("Segoe UI",8f)});
        fit=()=>{
            if(visualNavigation.IsDisposed) return;
            // Item width is the client width minus padding and 22, but at least 140. For example,
            // a client width of 240 gives 240 − 6 − 22 = 212, and buttons inside groups get 197.
            int width=Math.Max(140,visualNavigation.ClientSize.Width-visualNavigation.Padding.Horizontal-22);
            foreach(Control item in visualNavigation.Controls) {
                item.Width=width;
                if(item is FlowLayoutPanel) {
                    foreach(Control child in item.Controls) child.Width=Math.Max(100,width-15);
                }
            }
        };
        visualNavigation.SizeChanged+=(s,e)=>fit();
        if(visualMenuSearch!=null) visualMenuSearch.TextChanged+=(s,e)=>FilterVisualNavigation();
        tabs.SelectedIndexChanged+=(s,e)=>UpdateVisualSelection(tabs.SelectedTab==null?"":tabs.SelectedTab.Text);
        fit();
        UpdateVisualSelection("Başlangıç");
    }

    private void UpdateVisualSelection(string name) {
        foreach(VisualNavButton button in visualNavButtons) {
            string tag=Convert.ToString(button.Tag);
            // Tabs whose caption starts with "Ürün ·" or "Cari ·" highlight their parent entry.
            button.Selected=tag==name||(name.StartsWith("Ürün ·")&&tag=="Stok ve ürünler")||(name.StartsWith("Cari ·")&&tag=="Cari hesaplar");
            button.Invalidate();
        }
    }

    private void FilterVisualNavigation() {
        if(visualNavigation==null) return;
        string query=(visualMenuSearch.Text??"").Trim();
        // The match is a Turkish-culture substring search that ignores case and non-spacing marks.
        Func<string,bool> matches=caption=>CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(caption,query,CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace)>=0;
        foreach(VisualNavButton button in visualNavButtons) button.Visible=query.Length==0||matches(button.Caption);
        foreach(FlowLayoutPanel group in visualNavigation.Controls.OfType<FlowLayoutPanel>()) {
            // An empty query shows every button but leaves each group's expanded or collapsed
            // state as it was.
            if(query.Length>0) group.Visible=group.Controls.OfType<VisualNavButton>().Any(x=>matches(x.Caption));
        }
    }
}
