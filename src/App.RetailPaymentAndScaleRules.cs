/*
 * Builds the retail point-of-sale dialogs and panels of the App form. It covers checkout and
 * receipt-text settings kept in Preferences, a product catalog panel that feeds the basket,
 * scale-barcode rule and mapping editors with a decode test, sale returns, and the payment dialog
 * that saves or queues the basket. These share form state: data, products, basket, the basket
 * grid, retainedDiscount and the discount control. Settings dialogs load stored values into
 * controls when they open and write them back only on Save. The payment dialog reads Total() and
 * the basket, and clears the basket, retained discount and discount control only after a
 * successful save or queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

internal partial class App : Form {
    /// <summary>
    /// Walks the control tree depth-first, yielding each parent before its children. For example, a
    /// form holding a panel that holds a button yields form, panel, button.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Control> LoginControls(Control root) {
        yield return root;
        foreach (Control c in root.Controls) foreach (Control child in LoginControls(c)) yield return child;
    }

    /// <summary>
    /// Both checkboxes start from the stored preference values. The three navigation buttons close
    /// this dialog before opening the next editor, so unsaved checkbox changes are dropped.
    /// </summary>
    private void LegacyRetailCheckoutSettings() {
        using (Form d = Editor("Kasa ayarları")) {
            FlowLayoutPanel f = Flow(d, true);
            CheckBox warn = new CheckBox() { Text = "Kaydedilmemiş sepetle kapatırken uyar", AutoSize = true, Checked = Preferences.Get<bool>("retail:warn-unsaved-close") };
            CheckBox auto = new CheckBox() { Text = "Satıştan sonra para çekmecesini aç", AutoSize = true, Checked = Preferences.Get<bool>("retail:auto-cash-drawer-open") };
            f.Controls.Add(warn); f.Controls.Add(auto);
            f.Controls.Add(Btn("Hızlı ürünler", delegate { d.Close(); QuickProductsEditor(); }));
            f.Controls.Add(Btn("Müşteri ekranı", delegate { d.Close(); OpenCustomerDisplay(); }));
            f.Controls.Add(Btn("Fiş yazı ayarları", delegate { d.Close(); RetailReceiptEditor(); }));
            f.Controls.Add(Btn("Kaydet", delegate {
                // The dialog closes only if both preferences were stored. A thrown error is shown
                // in a message box and the dialog stays open for another try.
                try { LegacySaveRetailCheckoutPreferences(warn.Checked, auto.Checked); d.Close(); }
                catch (Exception e) { MessageBox.Show(d, e.Message, "Kasa ayarları"); }
            }, true));
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Writes the two preferences in order and throws on the first failed SetLocal, so the second
    /// is not attempted if the first fails. The message is Preferences.LastError when set,
    /// otherwise a fixed text.
    /// </summary>
    private void LegacySaveRetailCheckoutPreferences(bool warn, bool auto) {
        if (!Preferences.SetLocal("retail:warn-unsaved-close", warn)) throw new InvalidOperationException(Preferences.LastError ?? "Kapatma ayarı kaydedilemedi.");
        if (!Preferences.SetLocal("retail:auto-cash-drawer-open", auto)) throw new InvalidOperationException(Preferences.LastError ?? "Yazıcı ayarı kaydedilemedi.");
    }

    private void LegacyRetailReceiptEditor() {
        using (Form d = Editor("Fiş yazı ayarları")) {
            FlowLayoutPanel f = Flow(d, false);
            TextBox title = Txt(f, "Fiş üst satırı", data.Business), saleTitle = Txt(f, "Satış başlığı", "SATIŞ FİŞİ");
            TextBox date = Txt(f, "Tarih satırı adı", "TARİH"), time = Txt(f, "Saat satırı adı", "SAAT");
            TextBox receiptNo = Txt(f, "Fiş no satırı adı", "FİŞ NO"), count = Txt(f, "Ürün özeti satırı adı", "ÜRÜN ÖZETİ");
            TextBox subtotal = Txt(f, "Ara toplam satırı adı", "ARA TOPLAM"), discount = Txt(f, "Toplam indirim satırı adı", "TOPLAM İNDİRİM");
            TextBox baseLabel = Txt(f, "KDV matrahı satırı adı", "KDV MATRAHI"), vat = Txt(f, "KDV tutarı satırı adı", "KDV TUTARI");
            TextBox total = Txt(f, "Genel toplam satırı adı", "GENEL TOPLAM"), payment = Txt(f, "Ödeme satırı adı", "ÖDENEN");
            TextBox credit = Txt(f, "Bakiye satırı adı", "CARİ BAKİYE"), customer = Txt(f, "Müşteri satırı adı", "MÜŞTERİ");
            TextBox thanks = Txt(f, "Teşekkür satırı", "Teşekkür ederiz"), notice = Txt(f, "Alt bilgi", "İade için bu fiş gereklidir");
            TextBox website = Txt(f, "Web/ek bilgi satırı", "www.magaza.example");
            // NumericUpDown only accepts 1 to 3 here, so any stored BusinessNameScale assigned in
            // setFields must fall in that range.
            NumericUpDown scale = new NumericUpDown(); scale.Minimum = 1; scale.Maximum = 3; scale.Value = 2; scale.Width = 90;
            f.Controls.Add(new Label() { Text = "İşletme adı büyüklüğü", AutoSize = true }); f.Controls.Add(scale);
            CheckBox address = new CheckBox() { Text = "Şube/depo adresi", AutoSize = true };
            CheckBox taxOffice = new CheckBox() { Text = "Vergi dairesi (şube ayarı)", AutoSize = true };
            CheckBox taxNumber = new CheckBox() { Text = "Vergi numarası", AutoSize = true };
            CheckBox customerVisible = new CheckBox() { Text = "Müşteriyi bastır", AutoSize = true };
            f.Controls.Add(address); f.Controls.Add(taxOffice); f.Controls.Add(taxNumber); f.Controls.Add(customerVisible);
            // Collects every field, trimmed, into a new options object and passes it through
            // Checked() before Save or Preview uses it.
            Func<RetailReceiptOptions> read = delegate { return new RetailReceiptOptions() { BusinessName = title.Text.Trim(), SaleTitle = saleTitle.Text.Trim(), DateLabel = date.Text.Trim(), TimeLabel = time.Text.Trim(), ReceiptNumberLabel = receiptNo.Text.Trim(), ProductCountLabel = count.Text.Trim(), SubtotalLabel = subtotal.Text.Trim(), DiscountLabel = discount.Text.Trim(), TaxBaseLabel = baseLabel.Text.Trim(), VatLabel = vat.Text.Trim(), GrandTotalLabel = total.Text.Trim(), PaymentLabel = payment.Text.Trim(), CreditLabel = credit.Text.Trim(), CustomerLabel = customer.Text.Trim(), Thanks = thanks.Text.Trim(), Notice = notice.Text.Trim(), Website = website.Text.Trim(), BusinessNameScale = (int)scale.Value, ShowAddress = address.Checked, ShowTaxOffice = taxOffice.Checked, ShowTaxNumber = taxNumber.Checked, ShowCustomer = customerVisible.Checked }.Checked(); };
            // Copies an options object into the controls. It serves both the initial load and the
            // reset to defaults, so both paths fill the same fields.
            Action<RetailReceiptOptions> setFields = delegate(RetailReceiptOptions o) {
                title.Text = o.BusinessName; saleTitle.Text = o.SaleTitle; date.Text = o.DateLabel; time.Text = o.TimeLabel; receiptNo.Text = o.ReceiptNumberLabel;
                count.Text = o.ProductCountLabel; subtotal.Text = o.SubtotalLabel; discount.Text = o.DiscountLabel; baseLabel.Text = o.TaxBaseLabel; vat.Text = o.VatLabel;
                total.Text = o.GrandTotalLabel; payment.Text = o.PaymentLabel; credit.Text = o.CreditLabel; customer.Text = o.CustomerLabel; thanks.Text = o.Thanks; notice.Text = o.Notice; website.Text = o.Website;
                scale.Value = o.BusinessNameScale; address.Checked = o.ShowAddress; taxOffice.Checked = o.ShowTaxOffice; taxNumber.Checked = o.ShowTaxNumber; customerVisible.Checked = o.ShowCustomer;
            };
            // If the stored options cannot be read or applied, the warning tells the user to close
            // without saving. Whatever values were already in the fields stay there.
            try { setFields(Preferences.Get<RetailReceiptOptions>("retail:receipt-options")); }
            catch (Exception e) { MessageBox.Show(d, "Kayıtlı fiş ayarları okunamadı; önizlemeyi kaydetmeden kapatın: " + e.Message, "Fiş ayarları", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            FlowLayoutPanel c = Flow(d, true);
            c.Controls.Add(Btn("Kaydet", delegate {
                // Saves through Preferences.Set and turns a false result into an exception, so
                // success and failure both reach the user as a message box.
                try { RetailReceiptOptions options = read(); if (!Preferences.Set("retail:receipt-options", options)) throw new InvalidOperationException(Preferences.LastError ?? "Fiş ayarları kaydedilemedi."); MessageBox.Show(d, "Fiş yazı ayarları kaydedildi. Sonraki yazdırmada kullanılacak; geçmiş satışlar değişmedi.", "Fiş ayarları", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception e) { MessageBox.Show(d, e.Message, "Fiş ayarları", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }, true));
            // Builds a throwaway seeded BusinessData with one tax-included line: one unit at 150
            // with 20 percent VAT. It renders that receipt with the current unsaved options, so
            // nothing in the real data is touched. A blank business name falls back to the current
            // business.
            c.Controls.Add(Btn("Fiş önizleme", delegate { try { RetailReceiptOptions options = read(); BusinessData preview = BusinessData.Seed(); preview.Business = string.IsNullOrWhiteSpace(options.BusinessName) ? data.Business : options.BusinessName; preview.RetailSale("RECEIPT-OPTIONS-PREVIEW", "CR-SYSTEM-RETAIL", new System.Collections.Generic.List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150, 0, 150, false); ShowReceiptSettingsPreview(RetailCheckout.Receipt(preview, "RECEIPT-OPTIONS-PREVIEW", 80, options), options); } catch (Exception e) { MessageBox.Show(d, e.Message, "Önizleme"); } }));
            // After confirmation, only the edit fields are reset. Nothing is stored until Save is
            // pressed.
            c.Controls.Add(Btn("Varsayılana dön", delegate { if (MessageBox.Show(d, "Düzenleme alanları varsayılan metinlere dönsün mü? Henüz kaydedilmez.", "Varsayılan metinler", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes) setFields(RetailReceiptOptions.Defaults()); }));
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Builds the catalog panel. Product buttons add to the basket and return focus to the given
    /// barcode box, so scanning can continue after each click.
    /// </summary>
    private UserControl Cat(TextBox barcode) {
        UserControl p = Wrap("Ürün kataloğu");
        FlowLayoutPanel f = Flow(p, false);
        TextBox search = Txt(f, "Ara"); ComboBox filter = Combo(f, "Grup");
        // Group entries are the distinct trimmed item categories, compared case-insensitively and
        // sorted. Blank categories collapse into "(Grupsuz)". Index 0 stands for all groups, and
        // fill relies on that.
        filter.Items.Add("Tüm gruplar"); data.Items.Select(delegate(ItemCard x) { return string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim(); }).Distinct(System.StringComparer.CurrentCultureIgnoreCase).OrderBy(delegate(string x) { return x; }, System.StringComparer.CurrentCultureIgnoreCase).ToList().ForEach(delegate(string x) { filter.Items.Add(x); }); filter.SelectedIndex = 0;
        FlowLayoutPanel catalog = Flow(p, false);
        Bitmap scaleIcon = CreateRetailScaleIcon();
        // The scale icon bitmap lives as long as the panel and is disposed with it.
        p.Disposed += delegate { scaleIcon.Dispose(); };
        Action serialLot = delegate {
            // The selected grid row index is used directly as the basket index, so the grid rows
            // must stay in basket order.
            if (grid.CurrentRow == null) return; BasketRow row = basket[grid.CurrentRow.Index];
            using (Form d = Editor("Sepet satırı / seri ve lot")) { FlowLayoutPanel lot = Flow(d, true); Func<TraceSelection> trace = TraceFields(lot, row.Product.Id, row.Tracking); lot.Controls.Add(Btn("Seçimi uygula", delegate { row.Tracking = trace(); d.Close(); barcode.Focus(); }, true)); d.ShowDialog(this); }
        };
        Action quantity = delegate {
            if (grid.CurrentRow == null) return; BasketRow row = basket[grid.CurrentRow.Index];
            // The editor's upper bound is the product stock, but never below 0.001, so zero or
            // negative stock still gives a usable control. Apply rejects any amount above stock.
            using (Form d = Editor("Satır miktarı")) { FlowLayoutPanel amount = Flow(d, true); NumericUpDown qty = QuantityNumber(amount, "Miktar / ürünün ana birimi", row.Qty, ProductQuantityUnit(row.Product), Math.Max(0.001m, row.Product.Stock)); amount.Controls.Add(Btn("Uygula", delegate { if (qty.Value > row.Product.Stock) { MessageBox.Show("Stok yetersiz."); return; } row.Qty = qty.Value; RefreshBasket(); d.Close(); barcode.Focus(); }, true)); d.ShowDialog(this); }
        };
        f.Controls.Add(Btn("Seri / lot", serialLot)); f.Controls.Add(Btn("Miktar", quantity));
        Action fill = null; fill = delegate {
            // Old buttons are disposed before they are cleared, so each refresh releases their
            // handles and images rather than only detaching them.
            catalog.SuspendLayout(); catalog.Controls.Cast<Control>().ToArray().ToList().ForEach(delegate(Control x) { x.Dispose(); }); catalog.Controls.Clear();
            // Sık yenilemelerde eski ekran nesneleri proses belleğini şişirmesin.
            string category = Convert.ToString(filter.SelectedItem);
            List<QuickProductChoice> favorites = QuickChoices();
            // Keeps items that match the selected group (any group when index 0 is selected) and
            // whose name plus barcode contains the search text, ignoring case. Favorites sort
            // first, then items by name, and at most 100 are kept. For example, 150 matches with 3
            // favorites show those 3 followed by the first 97 others by name.
            List<ItemCard> list = data.Items.Where(delegate(ItemCard x) { return (filter.SelectedIndex == 0 || (string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim()) == category) && (x.Name + " " + x.Barcode).IndexOf(search.Text, System.StringComparison.CurrentCultureIgnoreCase) >= 0; }).OrderBy(delegate(ItemCard x) { return favorites.Any(delegate(QuickProductChoice c) { return c.Item == x.Id; }) ? 0 : 1; }).ThenBy(delegate(ItemCard x) { return x.Name; }, StringComparer.CurrentCultureIgnoreCase).Take(100).ToList();
            list.ForEach(delegate(ItemCard x) {
                // Catalog items with no matching Product in products get no button, so they never
                // reach the basket from this panel.
                Product created = products.FirstOrDefault(delegate(Product product) { return product.Id == x.Id; }); if (created == null) return;
                Button b = Btn(x.Name + " · " + created.Price.ToString("N2") + " ₺\nKDV %" + x.VatRate.ToString("0.###") + " · " + (x.TaxIncluded ? "dahil" : "hariç"), delegate { Add(created); barcode.Focus(); }, false); b.Width = 170; b.Height = 68; b.AutoSize = false;
                QuickProductChoice choice = favorites.FirstOrDefault(delegate(QuickProductChoice c) { return c.Item == x.Id; });
                if (choice != null) {
                    Image image = ReadQuickProductImage(choice.Image);
                    // A favorite's image is disposed together with its button, and that happens on
                    // the next refresh's dispose pass.
                    if (image != null) { b.Image = image; b.TextImageRelation = TextImageRelation.ImageBeforeText; b.Disposed += delegate { image.Dispose(); }; }
                }
                catalog.Controls.Add(b);
            });
            catalog.ResumeLayout();
        };
        // Both the group change and every keystroke in search rebuild the whole catalog, and one
        // fill runs at once for the first view.
        filter.SelectedIndexChanged += delegate { fill(); }; search.TextChanged += delegate { fill(); }; fill(); return p;
    }

    private UserControl ScaleMatches() {
        DataGridView g = Grid();
        g.Columns.Add("Code", "Barkod öneki"); g.Columns.Add("Item", "Eşleşen ürün");
        // Mappings are listed by key in descending order. A mapping whose product id no longer
        // matches any item shows a placeholder name instead.
        foreach (KeyValuePair<string, string> p in data.ScaleMappings.OrderByDescending(delegate(KeyValuePair<string, string> x) { return x.Key; })) { ItemCard hit = data.Items.FirstOrDefault(delegate(ItemCard x) { return x.Id == p.Value; }); g.Rows.Add(p.Key, hit == null ? "Silinmiş/bağlı ürün" : p.Value + " — " + hit.Name); }
        return Page("Barkod ön eki / ürün eşleştirme", "bu yöneticinin verisi", g, Row(Btn("Ekle", ScaleMapEditor, true), Btn("Dışa aktar", delegate { ExportGrid(g, "terazi-barkod-eslestirmeleri"); })));
    }

    private void ScaleRuleEditor() {
        using (Form d = Editor("Terazi barkod kuralı")) {
            // The price divisor choices are 1, 10, 100 and 1000.
            FlowLayoutPanel f = Flow(d, true); TextBox prefix = Txt(f, "Prefix"), name = Txt(f, "Tip adı"); ComboBox divisor = Combo(f, "Fiyat çarpanı", new string[] { "1", "10", "100", "1000" });
            // Index 2 preselects 100. The divisor is parsed inside the Commit delegate, so a parse
            // error and a rule error travel the same Commit path. On success the dialog closes and
            // the scale barcode page is reopened to show the change.
            if (divisor.Items.Count > 0) divisor.SelectedIndex = 2; f.Controls.Add(Btn("Kaydet", delegate { if (Commit(delegate { data.AddScaleRule(prefix.Text.Trim(), name.Text.Trim(), int.Parse(divisor.Text)); })) { d.Close(); ScaleBarcodePage(); } }, true));
            d.ShowDialog(this);
        }
    }

    private void ScaleMapEditor() {
        using (Form d = Editor("Terazi barkod eşleştirmesi")) {
            FlowLayoutPanel f = Flow(d, true); ComboBox prefix = Combo(f, "Aktif prefix", new string[] { "21", "22", "23", "24" }), item = Combo(f, "Ürün"); TextBox code = Txt(f, "Terazi kodu");
            // The product list is filled by Refill with a hint text for when no product exists. A
            // successful Commit reopens the scale barcode page.
            if (prefix.Items.Count > 0) prefix.SelectedIndex = 0; Refill(item, "Seçilecek ürün yok: önce stok/temel ürün kartı ekleyin"); f.Controls.Add(Btn("Kaydet", delegate { if (Commit(delegate { data.MapScaleProduct(prefix.Text, code.Text.Trim(), Key(item)); })) { d.Close(); ScaleBarcodePage(); } }, true));
            d.ShowDialog(this);
        }
    }

    private void BarcodeTest() {
        using (Form d = Editor("Barkod sonucu")) { FlowLayoutPanel f = Flow(d, false); TextBox barcode = Txt(f, "Okutulan barkod"); Label result = Label("Sonuç derlenmedi"); f.Controls.Add(result); f.Controls.Add(Btn("Çözümle", delegate {
            try {
                // A barcode that fails to decode, or whose item id matches no item (First throws),
                // ends in the catch. Its message is shown in the result label instead of a dialog.
                ScannedItem decoded = data.DecodeBarcode(barcode.Text);
                ItemCard item = data.Items.First(delegate(ItemCard x) { return x.Id == decoded.Item; });
                // The quantity is shown with up to three decimals, so a decoded 1.25 reads "1.25".
                // A null unit shows "birim".
                result.Text = item.Name + " / " + decoded.Qty.ToString("0.###") + " " + (item.Unit ?? "birim");
            } catch (Exception e) { result.Text = e.Message; } }, true)); d.ShowDialog(this); }
    }

    private void LegacyReturnList() {
        DataGridView g = Grid(); g.Columns.Add("Id", "Satış no"); g.Columns.Add("When", "Tarih"); g.Columns.Add("Item", "Ürün"); g.Columns.Add("Qty", "Miktar"); g.Columns.Add("Party", "Cari"); g.Columns.Add("Amount", "Tutar");
        // Only entries of type "Satış" are listed. An item id with no matching item shows the raw
        // id, and a missing id shows "—". In both cases the unit is left empty.
        foreach (Entry s in data.Entries.Where(delegate(Entry x) { return x.Type == "Satış"; })) { ItemCard item = s.Item == null ? null : data.Items.FirstOrDefault(delegate(ItemCard x) { return x.Id == s.Item; }); g.Rows.Add(s.Id, s.Date.ToString("yyyy-MM-dd"), item == null ? (string.IsNullOrWhiteSpace(s.Item) ? "—" : s.Item) : item.Name, s.Qty.ToString("0.###") + " " + (item == null ? "" : item.Unit), s.Party, s.Amount.ToString("N2")); }
        // The first cell holds the sale id, and it is handed to ReturnEditor for the selected row.
        Page("Satış iadesi", "iade edilecek satışı seçin", g, Row(Btn("İade", delegate { if (g.CurrentRow == null) return; ReturnEditor((string)g.CurrentRow.Cells[0].Value); }, true)), null);
    }

    private void LegacyReturnEditor(string id) {
        Entry source = data.Entries.FirstOrDefault(delegate(Entry x) { return x.Id == id; });
        // An unknown sale id closes silently without opening the editor.
        if (source == null) return;
        ItemCard item = data.Items.FirstOrDefault(delegate(ItemCard x) { return x.Id == source.Item; });
        using (Form d = Editor("Satış iadesi")) {
            FlowLayoutPanel f = Flow(d, true);
            Label sold = Label((item == null ? source.Item : item.Name) + " · satılan " + source.Qty.ToString("0.###") + " " + (item == null ? "" : item.Unit)); sold.Width = 570; f.Controls.Add(sold);
            // The return quantity starts at the sold quantity.
            NumericUpDown qty = Qty(f, "İade miktarı", source.Qty);
            Func<TraceSelection> trace = TraceFields(f, source.Item, source.Tracking);
            ComboBox mode = Combo(f, "İade şekli", new string[] { "Cariye alacak yaz", "Nakit geri öde" });
            if (mode.Items.Count > 0) mode.SelectedIndex = 0;
            TextBox note = Txt(f, "Not");
            f.Controls.Add(Btn("Kaydet", delegate {
                // A single group id is created per Save click, so the return and its optional cash
                // refund entry belong together.
                string group = Guid.NewGuid().ToString("N");
                if (CommitTrade("Satış iadesi ve varsa nakit geri ödeme", delegate(BusinessData next) {
                    Entry returned = new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Satış iadesi", ReturnOf = id, Tracking = trace(), Qty = qty.Value, Note = note.Text };
                    next.Post(returned);
                    // Amount and Party are not set on the entry here; they are read only after
                    // next.Post has taken it. The refund is the return amount capped by what the
                    // party is owed, which is the negated balance floored at 0. For example, an
                    // amount of 80 with a balance of -50 gives 50, while a balance of 30 gives 0.
                    decimal refundNeeded = Math.Min(returned.Amount, Math.Max(0, -next.PartyBalance(returned.Party)));
                    // A cash refund entry is posted only when "Nakit geri öde" is chosen and the
                    // computed refund is above zero. It points back to the return entry by its id.
                    if (mode.SelectedIndex == 1 && refundNeeded > 0) next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "İade ödemesi", ReturnOf = returned.Id, Party = returned.Party, Amount = refundNeeded, Note = "Nakit satış iadesi" });
                })) { d.Close(); ReturnList(); }
            }, true)); d.ShowDialog(this);
        }
    }

    private void RetailPayment() {
        decimal due = Total();
        using (Form d = Editor("Satış ödemesi")) {
            // The batch id is made once per dialog, so the queue button and the save button send
            // the same id.
            string batch = DateTime.Now.ToString("o") + ":" + System.Guid.NewGuid().ToString("N");
            FlowLayoutPanel f = Flow(d, true); Label summary = Label("Alınan 0,00 ₺ · Para üstü 0,00 ₺");
            ComboBox paymentMode = Combo(f, "Ödeme şekli", new string[] { "Seçilecek nakit / banka kartı", "Banka kartı", "Diğer elektronik para/kredi kartı", "Veresiye / cariye işle" }), party = Combo(f, "Cari (veresiye ise gerekli)"); NumericUpDown cash = Amount(f, "Nakit"), card = Amount(f, "Kart"), tender = Amount(f, "Müşteriden alınan toplam"); CheckBox credit = new CheckBox { Text = "Borçlu ödemiş gibi göründüğü için şüphelenilen cariye para üstünü kasadan eksiltmeden işle (veresiye ödemesinin ters düzeltmesiyle aynı mantık)", Width = 640 };
            Refill(party, new string[0]); f.Controls.Add(credit);
            // The summary shows the amount left on account as due minus cash minus card, and the
            // change as tender minus cash floored at zero. For example, with due 150, cash 100,
            // card 0 and tender 200, it shows 50 on account and 100 change.
            Action update = delegate { summary.Text = "Cari hesaba kalacak: " + (due - cash.Value - card.Value).ToString("N2") + " ₺\nPara üstü: " + Math.Max(0, tender.Value - cash.Value).ToString("N2") + " ₺"; };
            // Any change to cash resets tender to the cash value. A higher tender must therefore
            // be entered after cash.
            cash.ValueChanged += delegate { tender.Value = cash.Value; update(); }; card.ValueChanged += delegate { update(); }; tender.ValueChanged += delegate { update(); };
            // Mode 0 puts the whole due amount in cash and mode 1 puts it on card, and the other
            // modes zero both. The credit box is ticked only for mode 3. Tender is then reset to
            // the cash value.
            paymentMode.SelectedIndexChanged += delegate { cash.Value = paymentMode.SelectedIndex == 0 ? due : 0; card.Value = paymentMode.SelectedIndex == 1 ? due : 0; credit.Checked = paymentMode.SelectedIndex == 3; tender.Value = cash.Value; update(); };
            f.Controls.Add(summary); update();
            f.Controls.Add(Btn("Çevrimdışı kuyruğa al", delegate {
                try {
                    // A false result from QueueRetailBasket leaves the basket and dialog
                    // untouched. Only a true result clears the basket, discounts and grid.
                    if (!QueueRetailBasket(batch, Key(party), cash.Value, card.Value, tender.Value, credit.Checked)) return;
                    basket.Clear(); retainedDiscount = 0; discount.Value = 0; RefreshBasket(); d.Close();
                    MessageBox.Show("Sepet bu bilgisayardaki şifreli kuyruğa alındı. Sunucuya satış/tahsilat kaydedilmedi. Bağlantı gelince Çevrimdışı satış kuyruğu bölümünden eşitleyin.", "Bekleyen yerel kayıt");
                } catch (Exception e) { MessageBox.Show(e.Message, "Kuyruğa alınmadı"); }
            }));
            f.Controls.Add(Btn("Satışı kaydet", delegate {
                // Takes a snapshot of the basket into cart lines before the commit. Each line
                // takes its price and VAT from the product and its tracking through
                // WireJson.Clone.
                List<CartLine> taxBasketSnapshot = basket.Select(delegate(BasketRow r) { return new CartLine { Tracking = WireJson.Clone(r.Tracking), Item = r.Product.Id, Qty = r.Qty, Price = r.Product.Price, VatRate = r.Product.VatRate, TaxIncluded = r.Product.TaxIncluded }; }).ToList();
                // The change is calculated before the basket and discount are cleared. On failure
                // nothing is cleared and the dialog stays open.
                if (CommitTradeSale(batch, Key(party), taxBasketSnapshot, retainedDiscount, cash.Value, card.Value, tender.Value, credit.Checked)) { var change = tender.Value - cash.Value; basket.Clear(); retainedDiscount = 0; discount.Value = 0; RefreshBasket(); d.Close(); MessageBox.Show("Satış kaydedildi. Para üstü: " + change.ToString("N2") + " ₺"); }
            }, true)); d.ShowDialog(this); }
    }
}
