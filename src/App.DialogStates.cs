/*
 * Nested helper classes that hold the controls and event handlers behind several App dialogs:
 * batch shelf-label printing and confirmation, the price list, the income/expense list and editor,
 * work-center capacity exceptions, party and item editors, and cashier shortcuts. Each scope keeps
 * references to its controls, often with an owner App. Its handlers read those controls, hand
 * changes to owner.Commit or owner.CommitTrade, and only on a true result close the dialog and
 * reopen a screen. The item editor shares a syncing flag between its price handlers to keep them
 * from feeding back into each other. The capacity dialog edits rows and writes them into its
 * target list only on Accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;

partial class App : Form {
    sealed partial class BatchLabelScope {
        /// <summary>
        /// Convert.ToBoolean returns false for a null cell value, so unticked rows that were never
        /// set count as unselected. Any exception from building the plan is shown as the summary
        /// text instead of propagating, since this runs after every cell change. The plan is built
        /// here with false, while Validate and Print pass true.
        /// </summary>
        public void UpdateSummary() { try { if (!grid.Rows.Cast<DataGridViewRow>().Any(r=>Convert.ToBoolean(r.Cells["Selected"].Value))) {summary.Text="Seçili ürün yok. En çok 500 ürün / toplam 10.000 etiket; her üründe 1–1000 adet.";return;} var x=App.BatchLabelPlanFromGrid(grid,false);summary.Text=x.ProductCount+" ürün seçildi  •  Toplam "+x.TotalCopies+" etiket  •  Filtre dışında kalan seçili ürünler de listede tutulur.";} catch(Exception ex) {summary.Text=ex.Message;} }
        /// <summary>
        /// A check box cell stays dirty until focus leaves it, so committing at once makes
        /// CellValueChanged fire on the click itself and keeps the summary current.
        /// </summary>
        public void CommitCheckBox(object s,EventArgs e) { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
        /// <summary>
        /// RowIndex is -1 for header changes, which must not trigger a recount.
        /// </summary>
        public void CellValueChanged(object s,DataGridViewCellEventArgs e) { if(e.RowIndex>=0) update(); }
        /// <summary>
        /// Suppresses the grid's default exception for an unparsable or out-of-range copy count and
        /// reports the allowed range in the summary instead.
        /// </summary>
        public void DataError(object s,DataGridViewDataErrorEventArgs e) { e.ThrowException=false;e.Cancel=true;summary.Text="Etiket adedine 1–1000 arasında tam sayı girin."; }
        /// <summary>
        /// The filter does not run while an invalid edit is pending. CurrentCell is cleared first
        /// because the grid refuses to hide the row holding the current cell. A row stays visible
        /// when the changed-only box is off or its status is not "Güncel", and when name + " " +
        /// barcode contains the search text ignoring case. An empty search matches every row, since
        /// IndexOf("") is 0.
        /// </summary>
        public void ApplyFilter() { if(!grid.EndEdit()){summary.Text="Aramadan önce hatalı adet değerini düzeltin.";return;} grid.CurrentCell=null;foreach(DataGridViewRow r in grid.Rows) r.Visible=(!changedOnly.Checked || Convert.ToString(r.Cells["LabelStatus"].Value)!="Güncel") && ((Convert.ToString(r.Cells["Product"].Value)+" "+Convert.ToString(r.Cells["Barcode"].Value)).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0);update(); }
        public void SearchChanged(object s,EventArgs e)=>applyLabelFilter(); public void ChangedOnlyChanged(object s,EventArgs e)=>applyLabelFilter();
        /// <summary>
        /// Only visible rows are ticked. Hidden rows keep their earlier choice, which is how
        /// selections made under a previous filter survive.
        /// </summary>
        public void SelectVisible() { if(!grid.EndEdit())return;foreach(DataGridViewRow r in grid.Rows) if(r.Visible) r.Cells["Selected"].Value=true;update(); }
        /// <summary>
        /// CancelEdit drops any half-typed value before every row, hidden ones included, is
        /// unticked.
        /// </summary>
        public void SelectNone() { grid.CancelEdit();foreach(DataGridViewRow r in grid.Rows) r.Cells["Selected"].Value=false;update(); }
        /// <summary>
        /// Builds the plan with the same arguments as Print, including the fixed 300, 300 passed to
        /// ValidateRenderable, so a passing check here matches what Print validates.
        /// </summary>
        public void ValidateLabels() { try { var x=App.BatchLabelPlanFromGrid(grid,true);x.ValidateRenderable(t,300f,300f);summary.Text=x.ProductCount+" ürün / "+x.TotalCopies+" etiket: bütün barkod ve şablonlar doğrulandı. Yazıcı çözünürlüğü baskı öncesinde ayrıca kontrol edilir.";} catch(Exception ex) {summary.Text=ex.Message;} }
        /// <summary>
        /// The current row's Tag holds its ProductLabelContent. The preview form is shown modally,
        /// and then both the form and the rendered image are disposed by the using blocks.
        /// </summary>
        public void Preview() { try { if(grid.CurrentRow==null) throw new ArgumentException("Önizleme için ürün satırını seçin."); var c=(ProductLabelContent)grid.CurrentRow.Tag; using(var image=ProductLabelRenderer.Preview(t,c)) using(var f=new Form{Text="Etiket önizleme · "+c.Name,Size=new Size(750,480),StartPosition=FormStartPosition.CenterParent}) {f.Controls.Add(new PictureBox{Dock=DockStyle.Fill,Image=image,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White});f.ShowDialog(dialog);} } catch(Exception x) {summary.Text=x.Message;} }
        /// <summary>
        /// Order matters: the plan is built and validated, t.Printer is set from the combo box, and
        /// only then is the owner asked to confirm. A declined confirmation returns before any
        /// document exists. Each failure is reported with the "Baskı tamamlanamadı" prefix.
        /// </summary>
        public void Print() { try { var p=App.BatchLabelPlanFromGrid(grid,true);p.ValidateRenderable(t,300f,300f); t.Printer=Convert.ToString(printer.SelectedItem);if(!owner.ConfirmBatchLabels(dialog,p,t)) return;using(var doc=ProductLabelRenderer.BatchDocument(t,p)) doc.Print(); summary.Text=p.ProductCount+" ürün / "+p.TotalCopies+" etiket Windows kuyruğuna gönderildi. Tekrar basmak ikinci bir baskı oluşturur; fiziksel çıktıyı kontrol edin.";} catch(Exception x) {summary.Text="Baskı tamamlanamadı: "+x.Message;} }
        public void Close()=>dialog.Close();
        /// <summary>
        /// Collects ticked rows, hidden ones included, and defaults the question to No. The new
        /// stamps are saved through the owner before the local stamps and row statuses change, so a
        /// throwing save leaves the grid as it was. Reapplying the filter then hides the confirmed
        /// rows when the changed-only box is on.
        /// </summary>
        public void ConfirmChecked() { try { var checkedRows=grid.Rows.Cast<DataGridViewRow>().Where(r=>Convert.ToBoolean(r.Cells["Selected"].Value)).ToList(); if(checkedRows.Count==0) throw new ArgumentException("Önce kontrol ettiğiniz etiketleri seçin."); if(MessageBox.Show(dialog,"Seçili ürünlerin fiziksel raf etiketlerini bu listedeki fiyatlarla kontrol ettiniz mi?\nYazdırma kuyruğuna gönderilmesi tek başına onay sayılmaz.","Etiket kontrol onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return; var confirmed=LabelChangeTracking.Confirm(stamps,checkedRows.Select(r=>new KeyValuePair<string,ProductLabelContent>(labelIds[r],(ProductLabelContent)r.Tag))); owner.SaveLabelStamps(confirmed); stamps=confirmed; foreach(var r in checkedRows) r.Cells["LabelStatus"].Value="Güncel"; applyLabelFilter(); summary.Text="Seçili etiketlerin kontrol onayı bu kullanıcı / bilgisayar için kaydedildi.";} catch(Exception x){summary.Text=x.Message;} }
        private static bool IsSelected(DataGridViewRow r)=>Convert.ToBoolean(r.Cells["Selected"].Value);
        /// <summary>
        /// Pairs a row's entry in labelIds with its Tag content, the same pairing ConfirmChecked
        /// builds inline.
        /// </summary>
        public KeyValuePair<string,ProductLabelContent> LabelOf(DataGridViewRow r)=>new KeyValuePair<string,ProductLabelContent>(labelIds[r],(ProductLabelContent)r.Tag);
    }
    sealed class DialogResultScope {
        /// <summary>
        /// DialogResult is set before Close so the code that showed the form modally receives OK or
        /// Cancel.
        /// </summary>
        public Form d; public void Accept(){ d.DialogResult = DialogResult.OK; d.Close(); } public void Cancel(){ d.DialogResult = DialogResult.Cancel; d.Close(); }
    }
    sealed class PriceListScope {
        public TextBox search; public DataGridView g; public Action fill; public App owner;
        /// <summary>
        /// Rebuilds every row from data.Items on each search change. Column 0 holds the item Id,
        /// which EditSelected and IsSelected read back.
        /// </summary>
        public void Fill() { g.Rows.Clear();
                // The gross column comes from TaxMath.Calculate with a zero second argument. The
                // new-price column falls back to Price only when NewPrice is 0 and the condition
                // is null or "Sıfır". For example, Price 100 with NewPrice 0 and no condition
                // shows 100,00, while the same item marked "İkinci el" shows 0,00.
                foreach(var x in owner.data.Items.Where(x=>(x.Name+" "+x.Barcode).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase)>=0)) {var sale=TaxMath.Calculate(x.Price,0,x.VatRate,x.TaxIncluded); g.Rows.Add(x.Id,x.Name,x.Condition??"Sıfır",x.Price.ToString("N2"),x.VatRate,x.TaxIncluded?"Dahil":"Hariç",sale.Gross.ToString("N2"),(x.NewPrice==0 && (x.Condition==null || x.Condition=="Sıfır")?x.Price:x.NewPrice).ToString("N2"),x.UsedPrice.ToString("N2"),x.RenewedPrice.ToString("N2"),x.FaultyPrice.ToString("N2")); }}
        public void SearchChanged(object s,EventArgs e) { fill(); }
        /// <summary>
        /// Looks up the item by the Id in column 0. First throws if that item is no longer in
        /// data.Items.
        /// </summary>
        public void EditSelected() { if(g.CurrentRow!=null) owner.ItemEditor(owner.data.Items.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value),false); }
        public void Export()=>owner.ExportGrid(g,"Fiyat-listesi");
        public bool IsSelected(ItemCard x)=>x.Id==(string)g.CurrentRow.Cells[0].Value;
    }
    sealed class IncomeExpenseListScope {
        public TurkishDateTimePicker start; public TurkishDateTimePicker end; public DataGridView g; public Label sum; public Action fill; public App owner;
        /// <summary>
        /// Drops cancelled entries and keeps only "Gelir" and "Gider". The end bound is the day
        /// after the end date, exclusive, so start 01.03 and end 05.03 include an entry at 05.03
        /// 23:59. Fark is income minus expense over the same filtered list.
        /// </summary>
        public void Fill() { g.Rows.Clear();var xs=owner.data.Entries.Where(x=>!x.Cancelled && (x.Type=="Gelir"||x.Type=="Gider")&&x.Date>=start.Value.Date&&x.Date<end.Value.Date.AddDays(1)).ToList(); foreach(var x in xs) g.Rows.Add(x.Id,x.Date.ToString("dd.MM.yyyy"),x.Type,x.Amount.ToString("N2"),x.Note); decimal inc=xs.Where(x=>x.Type=="Gelir").Sum(x=>x.Amount),exp=xs.Where(x=>x.Type=="Gider").Sum(x=>x.Amount); sum.Text="Diğer gelir: "+inc.ToString("N2")+" ₺     Gider: "+exp.ToString("N2")+" ₺     Fark: "+(inc-exp).ToString("N2")+" ₺"; }
        public void StartChanged(object s,EventArgs e) { fill(); }
        public void EndChanged(object s,EventArgs e) { fill(); }
        /// <summary>
        /// The lambda reads the current row's Id when CommitTrade invokes it. The list screen is
        /// reopened only when CommitTrade returns true.
        /// </summary>
        public void CancelSelected() { if(g.CurrentRow==null)return; if(owner.CommitTrade("Gelir / gider işlemi", next=>next.Cancel((string)g.CurrentRow.Cells[0].Value))) owner.IncomeExpense(); }
        public void CancelSelectedEntry(BusinessData next)=>next.Cancel((string)g.CurrentRow.Cells[0].Value);
    }
    sealed class IncomeExpenseContext {
        public App owner;
        /// <summary>
        /// Read by Post as "Gelir" or "Gider" to choose the accounts.
        /// </summary>
        public string kind;
    }
    sealed class IncomeExpenseDialog {
        public Form d;
    }
    sealed class IncomeExpenseEditorScope {
        public IncomeExpenseDialog dialog; public IncomeExpenseContext context; public TurkishDateTimePicker date; public ComboBox account; public NumericUpDown amount; public TextBox note;
        /// <summary>
        /// A description is required. The dialog closes and the list reopens only after CommitTrade
        /// accepts Post.
        /// </summary>
        public void Save() { if(string.IsNullOrWhiteSpace(note.Text)) {MessageBox.Show("Açıklama gerekli.");return;} if(context.owner.CommitTrade("Gelir / gider işlemi", Post)) { dialog.d.Close(); context.owner.IncomeExpense(); } }
        /// <summary>
        /// For "Gelir" the chosen account is debited and "679 Diğer Gelir" credited. For "Gider",
        /// "770 Gider" is debited and the chosen account credited; for example, a 250 expense
        /// debits 770 Gider and credits the chosen account. The date is cut to midnight and the Id
        /// is a 32-character hex GUID.
        /// </summary>
        public void Post(BusinessData next)=>next.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Date=date.Value.Date,Type=context.kind,Amount=amount.Value,Debit=context.kind=="Gelir"?context.owner.Key(account):"770 Gider",Credit=context.kind=="Gider"?context.owner.Key(account):"679 Diğer Gelir",Note=note.Text});
    }
    sealed class CapacityOverrideTarget {
        /// <summary>
        /// target receives the result on Accept. start and end are the inclusive day range that Add
        /// accepts.
        /// </summary>
        public List<CapacityOverride> target; public DateTime start; public DateTime end;
    }
    sealed class CapacityDialog {
        public Form dialog;
    }
    sealed class CapacityOverrideScope {
        /// <summary>
        /// Add and Remove change rows only. The target list is overwritten only in Accept, so
        /// closing the dialog any other way leaves it untouched.
        /// </summary>
        public CapacityDialog dialogScope; public CapacityOverrideTarget targetScope; public ComboBox center; public TurkishDateTimePicker date; public NumericUpDown minutes; public List<CapacityOverride> rows; public DataGridView grid; public Action refresh; public Label status;
        /// <summary>
        /// Each row's Tag keeps its CapacityOverride object so Remove can delete it by reference.
        /// </summary>
        public void Fill() { grid.Rows.Clear(); foreach(var x in rows) { int i = grid.Rows.Add(x.Center,CapacityCalendar.Display(x.Day),x.Minutes); grid.Rows[i].Tag=x;} }
        public void Add(object s, EventArgs e) {
                // Checks run in order: center chosen, then day within the plan range. An entry
                // matching the same day and center name under Turkish case-insensitive rules is
                // updated in place, so "KESİM" and "Kesim" share one row. The 1000 cap applies
                // only when a new row would be added, so an existing day can still be edited at
                // the cap.
                if(center.SelectedItem==null){status.Text="Önce açık iş emri olan bir iş merkezi seçin.";return;} if(date.Value.Date<targetScope.start.Date || date.Value.Date>targetScope.end.Date){status.Text="Planın başlangıç ve bitiş tarihleri arasında bir gün seçin.";return;} var day=CapacityCalendar.Day(date.Value); var name=(string)center.SelectedItem;var existing=rows.FirstOrDefault(x=>StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),true).Equals(x.Center,name)&&x.Day==day); if(existing==null){if(rows.Count>=1000){status.Text="En çok 1000 istisna eklenebilir.";return;} existing=new CapacityOverride{Center=name,Day=day};rows.Add(existing);} existing.Minutes=minutes.Value; refresh();status.Text="Gün eklendi. Hafta sonuysa ana ekranda ilgili çalışma seçeneğini de açın.";
            }
        public void Remove(object s, EventArgs e) {
                if(grid.CurrentRow != null){rows.Remove((CapacityOverride)grid.CurrentRow.Tag); refresh();}
            }
        public void Accept(object s, EventArgs e) {
                // Clears target and copies rows into it before closing with OK.
                targetScope.target.Clear();targetScope.target.AddRange(rows);dialogScope.dialog.DialogResult=DialogResult.OK;dialogScope.dialog.Close();
            }
    }
    sealed class PartyEditorScope {
        public Form d; public TabControl tabs; public TextBox name, contact, phone, email, city, district, address, office, tax, notes; public ComboBox type; public TextBox group; public NumericUpDown limit;
        public App owner; public PartyCard p; public bool stay;
        public void Close()=>d.Close();
        /// <summary>
        /// An empty name switches to the first tab and focuses the field. A new party gets "CR-"
        /// plus the first 8 hex digits of a GUID, and an edit updates the stored card found by Id.
        /// Every field but Notes is trimmed. After a successful Commit, d.Tag "SAVED" marks the
        /// save, and either LiveSale or Customers is reopened depending on stay.
        /// </summary>
        public void Save() { if(string.IsNullOrWhiteSpace(name.Text)) {tabs.SelectedIndex=0;name.Focus();MessageBox.Show("Unvan / ad soyad gerekli.");return;} if(owner.Commit(()=>{var x=p==null?new PartyCard{Id="CR-"+Guid.NewGuid().ToString("N").Substring(0,8)}:owner.data.Parties.First(y=>y.Id==p.Id);x.Name=name.Text.Trim();x.Type=type.Text;x.Phone=phone.Text.Trim();x.Email=email.Text.Trim();x.City=city.Text.Trim();x.District=district.Text.Trim();x.Address=address.Text.Trim();x.Contact=contact.Text.Trim();x.GroupName=group.Text.Trim();x.TaxOffice=office.Text.Trim();x.TaxNumber=tax.Text.Trim();x.CreditLimit=limit.Value;x.Notes=notes.Text;if(p==null)owner.data.Parties.Add(x);})) {owner.AcceptWorkspaceChanges();d.Tag="SAVED";d.Close();if(stay) owner.LiveSale(); else owner.Customers();} }
        public void Apply() {
                    // Same field copy as the lambda in Save, with no validation, commit or
                    // closing.
                    var x = p==null ? new PartyCard{Id="CR-"+Guid.NewGuid().ToString("N").Substring(0,8)} : owner.data.Parties.First(y=>y.Id==p.Id);
                    x.Name=name.Text.Trim(); x.Type=type.Text; x.Phone=phone.Text.Trim(); x.Email=email.Text.Trim(); x.City=city.Text.Trim(); x.District=district.Text.Trim(); x.Address=address.Text.Trim(); x.Contact=contact.Text.Trim(); x.GroupName=group.Text.Trim(); x.TaxOffice=office.Text.Trim(); x.TaxNumber=tax.Text.Trim(); x.CreditLimit=limit.Value; x.Notes=notes.Text; if(p==null)owner.data.Parties.Add(x);
                }
    }
    sealed class ItemEditorScope {
        public Form d; public TabControl tabs; public TextBox name, barcode, category, brand, model; public ComboBox unit, condition; public NumericUpDown sale, buy, zero, used, renewed, faulty, vatRate, opening, min; public CheckBox buyKnown, buyIncluded; public NumericUpDown buyVat; public Label saleUnitLabel; public Action updateSaleUnitLabel; public bool syncing; public Action choosePrice; public CheckBox included; public TextBox shelf, notes;
        public App owner; public ItemCard p; public bool stay;
        public void UpdateSaleUnitLabel() {
                    // Shows "birim" when no unit is selected.
                    saleUnitLabel.Text="Birim satış fiyatı (₺ / "+(unit.SelectedItem==null?"birim":Convert.ToString(unit.SelectedItem))+")";
                }
        public void UnitChanged(object s,EventArgs e) { updateSaleUnitLabel(); }
        /// <summary>
        /// Any edit to the purchase price marks the cost as entered.
        /// </summary>
        public void BuyChanged(object s,EventArgs e) { buyKnown.Checked=true; }
        public void ChoosePrice() {
                // The flag stops SalePriceChanged from copying sale back into the condition price while it is
                // being set here. Index 0–3 picks the new, used, renewed or faulty price; any
                // other index, including -1, falls through to faulty.
                syncing = true;
                sale.Value = condition.SelectedIndex == 0 ? zero.Value : condition.SelectedIndex == 1 ? used.Value : condition.SelectedIndex == 2 ? renewed.Value : faulty.Value;
                syncing = false;
            }
        public void ConditionChanged(object sender, EventArgs eventArgs) { choosePrice(); }
        /// <summary>
        /// Each condition-price handler pushes its value into the sale price only when that
        /// condition is the current one.
        /// </summary>
        public void ZeroPriceChanged(object sender, EventArgs eventArgs) { if (condition.SelectedIndex == 0) choosePrice(); }
        public void UsedPriceChanged(object sender, EventArgs eventArgs) { if (condition.SelectedIndex == 1) choosePrice(); }
        public void RenewedPriceChanged(object sender, EventArgs eventArgs) { if (condition.SelectedIndex == 2) choosePrice(); }
        public void FaultyPriceChanged(object sender, EventArgs eventArgs) { if (condition.SelectedIndex == 3) choosePrice(); }
        /// <summary>
        /// Reverse direction: typing a sale price writes it into the field of the current
        /// condition. The syncing flag stops that write from calling ChoosePrice back into sale,
        /// and stops a sale change made by ChoosePrice from being copied again.
        /// </summary>
        public void SalePriceChanged(object sender, EventArgs eventArgs) {
                    if (syncing) return;
                    syncing = true; var target = condition.SelectedIndex == 0 ? zero : condition.SelectedIndex == 1 ? used : condition.SelectedIndex == 2 ? renewed : faulty;
                    target.Value = sale.Value; syncing = false;
                }
        /// <summary>
        /// Both the opening and the minimum stock boxes get the quantity rules for the unit text.
        /// </summary>
        public void ConfigureQuantities(object s,EventArgs e) { QuantityRules.Configure(opening, unit.Text); QuantityRules.Configure(min,unit.Text); }
        public void Close()=>d.Close();
        /// <summary>
        /// Name and barcode are required, and the trimmed barcode must not match any other item's
        /// stored barcode; the item being edited is excluded by Id.
        /// </summary>
        public void Save() { if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(barcode.Text)||owner.data.Items.Any(x=>x.Barcode==barcode.Text.Trim()&&(p==null||p.Id!=x.Id))) {tabs.SelectedIndex=0;MessageBox.Show("Ürün adı ve benzersiz barkod gerekli.");return;}
            // Opening is set only in the initializer for a new card, so editing an item never
            // changes its opening stock. Price gets the sale box value, which follows the selected
            // condition. On success either LiveSale or ProStock is reopened depending on stay.
            if(owner.Commit(()=>{var x=p==null?new ItemCard{Id="ST-"+Guid.NewGuid().ToString("N").Substring(0,8),Opening=opening.Value}:owner.data.Items.First(y=>y.Id==p.Id); x.Name=name.Text.Trim(); x.Barcode=barcode.Text.Trim(); x.Price=sale.Value; x.Condition=condition.Text; x.NewPrice=zero.Value; x.UsedPrice=used.Value; x.RenewedPrice=renewed.Value; x.FaultyPrice=faulty.Value; x.VatRate=vatRate.Value; x.TaxIncluded=included.Checked; x.PurchasePrice=buy.Value; x.PurchaseCostEntered=buyKnown.Checked; x.PurchaseTaxIncluded=buyIncluded.Checked; x.PurchaseVatRate=buyVat.Value; x.Unit=unit.Text; x.Category=category.Text.Trim(); x.Brand=brand.Text.Trim(); x.Model=model.Text.Trim(); x.MinimumStock=min.Value; x.Shelf=shelf.Text.Trim(); x.Notes=notes.Text; if(p==null)owner.data.Items.Add(x);})) {owner.AcceptWorkspaceChanges();d.Tag="SAVED";d.Close();if(stay) owner.LiveSale(); else owner.ProStock();} }
        /// <summary>
        /// Same duplicate test that Save applies.
        /// </summary>
        public bool IsDuplicateBarcode(ItemCard x) { return x.Barcode==barcode.Text.Trim()&&(p==null||p.Id!=x.Id); }
        public void Apply() {
                    // Same field copy as Save's lambda, without validation or commit.
                    var x = p==null?new ItemCard{Id="ST-"+Guid.NewGuid().ToString("N").Substring(0,8),Opening=opening.Value}:owner.data.Items.First(y=>y.Id==p.Id); x.Name=name.Text.Trim(); x.Barcode=barcode.Text.Trim(); x.Price=sale.Value; x.Condition=condition.Text; x.NewPrice=zero.Value; x.UsedPrice=used.Value; x.RenewedPrice=renewed.Value; x.FaultyPrice=faulty.Value; x.VatRate=vatRate.Value; x.TaxIncluded=included.Checked; x.PurchasePrice=buy.Value; x.PurchaseCostEntered=buyKnown.Checked; x.PurchaseTaxIncluded=buyIncluded.Checked; x.PurchaseVatRate=buyVat.Value; x.Unit=unit.Text; x.Category=category.Text.Trim(); x.Brand=brand.Text.Trim(); x.Model=model.Text.Trim(); x.MinimumStock=min.Value; x.Shelf=shelf.Text.Trim(); x.Notes=notes.Text; if(p==null)owner.data.Items.Add(x);
                }
    }
    sealed class CashierShortcutScope {
        public string[] names; public ToolTip tips; public App owner; public TabPage page; public TextBox barcode; public Button cash, card, other; public FlowLayoutPanel bottom;
        public void Cash()=>cash.PerformClick(); public void Card()=>card.PerformClick(); public void FocusBarcode() { barcode.Focus(); barcode.SelectAll(); }
        /// <summary>
        /// Searches the bottom panel recursively for a TextBox named "touchSearch" and does nothing
        /// if none exists. It is scrolled into view before focusing.
        /// </summary>
        public void FocusTouchSearch() { var ts=bottom.Controls.Find("touchSearch",true).OfType<TextBox>().FirstOrDefault(); if(ts!=null) { bottom.ScrollControlIntoView(ts); ts.Focus(); ts.SelectAll(); } }
        public void Other()=>other.PerformClick();
        /// <summary>
        /// The tooltip is always disposed. The owner's shortcut state is cleared only if it still
        /// points at this page, so disposing an older page does not wipe shortcuts registered for a
        /// newer one.
        /// </summary>
        public void PageDisposed(object s, EventArgs e) { tips.Dispose(); if(ReferenceEquals(owner.cashierShortcutPage, page)){ owner.cashierShortcutPage=null; owner.cashierShortcuts.Clear(); } }
    }
    sealed class ShortcutButtonMatch {
        public CashierShortcutScope shortcuts; public int i;
        /// <summary>
        /// A button matches when its text equals the shortcut name at index i.
        /// </summary>
        public bool Matches(Button x)=>x.Text==shortcuts.names[i];
    }
    sealed class ShortcutButtonScope {
        public ShortcutButtonMatch match; public CashierShortcutScope shortcuts; public Button button;
        /// <summary>
        /// Triggers the button's own Click handlers, as a mouse click would.
        /// </summary>
        public void Click() { button.PerformClick(); }
    }
    sealed partial class GridScope {
        public DataGridView g; public App owner;
    }
}
