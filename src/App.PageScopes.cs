/*
 * Event handlers and small context objects behind the application's form pages: product labels,
 * the cari list and editor, stock and filtered grids, the home and page layouts, the product price
 * preview, connection settings, purchase returns and supplier refunds, quick-product tiles, trade
 * review and the printed record. Most context classes hold the controls and the App they work on,
 * and their handler methods call back through an Action field or an App method, so the page code
 * can wire events to them. Data changes to business records go through app.CommitTrade with a
 * callback that posts or cancels an entry, and the dialog closes and the list reloads only when
 * that call returns true. Label templates and quick products are persisted through
 * app.Preferences. Errors from file, printer and preference calls are caught and shown in a status
 * label or message box, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form
{
    private sealed partial class LabelPageScope
    {
        /// <summary>
        /// Builds a template from the form and replaces any saved one with the same name, compared
        /// case-insensitively in the current culture. The 50-template cap is checked only when
        /// adding, so with 50 saved an existing name can still be overwritten. The whole list is
        /// then stored under one preference key.
        /// </summary>
        public void SaveTemplate()
        {
            try
            {
                ProductLabelTemplate t = read();
                int index = templates.FindIndex(x => string.Equals(x.Name, t.Name, StringComparison.CurrentCultureIgnoreCase));
                if (index >= 0) templates[index] = t;
                else
                {
                    if (templates.Count >= 50) throw new ArgumentException("En çok 50 şablon kaydedilebilir.");
                    templates.Add(t);
                }
                // A false result from Set becomes an IOException carrying LastError, so the catch
                // below shows it and the combo box is not rebuilt.
                if (!app.Preferences.Set<List<ProductLabelTemplate>>("product-label-templates:v1", templates)) throw new IOException("Şablon saklanamadı: " + app.Preferences.LastError);
                // The combo box is refilled in the same order as templates, which OpenTemplate
                // relies on when it indexes templates by SelectedIndex.
                templateBox.Items.Clear();
                templateBox.Items.AddRange(templates.Select(TemplateTitle).ToArray());
                templateBox.SelectedItem = t.Name;
                status.Text = "Şablon bu Windows kullanıcısı / işletme / terminal için kaydedildi.";
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }

        public void PrintLabel()
        {
            try
            {
                // The template and content are read before any dialog opens, so invalid input ends
                // in the catch with nothing printed.
                ProductLabelTemplate template = read();
                ProductLabelContent content = item();
                // The preview bitmap is rendered and disposed at once; if rendering throws, the
                // catch reports it before the confirmation appears.
                using (ProductLabelRenderer.Preview(template, content))
                {
                }
                // Any answer other than Yes returns without sending a job to the print queue.
                if (MessageBox.Show("Yazıcı: " + template.Printer + "\nÜrün: " + content.Name + "\nÖlçü: " + template.Width + " x " + template.Height + " mm\nAdet: " + copies.Value + "\nYazdırma kuyruğuna gönderilsin mi?", "Etiket yazdır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The copy count comes from the copies control, cast from its decimal Value to
                // int.
                using (PrintDocument document = ProductLabelRenderer.Document(template, content, (int)copies.Value))
                {
                    document.Print();
                }
                status.Text = "İş Windows yazdırma kuyruğuna gönderildi. Fiziksel baskıyı ve barkodu kontrol edin.";
            }
            catch (Exception ex)
            {
                status.Text = "Yazdırılamadı: " + ex.Message;
            }
        }

        public void SavePng()
        {
            try
            {
                // The bitmap is rendered before the save dialog opens, and both are disposed when
                // the block ends, whether or not a file was chosen.
                using (Bitmap picture = ProductLabelRenderer.Preview(read(), item()))
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Etiket görseli|*.png", FileName = "urun-etiketi.png" })
                {
                    if (dialog.ShowDialog(app) == DialogResult.OK)
                    {
                        picture.Save(dialog.FileName, ImageFormat.Png);
                        status.Text = "Etiket 300 DPI PNG olarak kaydedildi.";
                    }
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }

        public void ExportCsv()
        {
            try
            {
                ProductLabelContent content = item();
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV tablo|*.csv", FileName = "etiket-verisi.csv" })
                {
                    if (dialog.ShowDialog(app) == DialogResult.OK)
                    {
                        string[] header = { "Barkod", "Ürün adı", "Fiyat", "Birim", "İşletme" };
                        // The price is formatted with tr-TR, so the decimal separator is a comma,
                        // for example 12.5 becomes "12,50", which is why the cells are joined with
                        // semicolons rather than commas.
                        string[] row = { content.Barcode, content.Name, content.Price.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")), content.Unit, content.Business };
                        // One header line and one data row are written; new UTF8Encoding(true)
                        // makes WriteAllText emit a byte order mark before the text.
                        File.WriteAllText(dialog.FileName, string.Join(";", header.Select(CsvFormat.Cell)) + Environment.NewLine + string.Join(";", row.Select(CsvFormat.Cell)), new UTF8Encoding(true));
                        status.Text = "CSV kaydedildi. Barkod sütununu dış programda metin olarak içe aktarın; baştaki sıfırları koruyun.";
                    }
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }

        public void OpenTemplate()
        {
            // No selection means nothing to open.
            if (templateBox.SelectedIndex < 0) return;
            // The combo box items are kept in the same order as templates, so the selected index
            // is also the list index.
            ProductLabelTemplate template = templates[templateBox.SelectedIndex];
            try
            {
                // Validation runs before any control is changed; if it throws, clear() resets the
                // form so no half-applied template stays visible.
                template.Validate();
                templateName.Text = template.Name;
                width.Value = template.Width;
                height.Value = template.Height;
                margin.Value = template.Margin;
                font.Value = template.FontSize;
                kind.SelectedItem = template.BarcodeType;
                businessName.Checked = template.ShowBusiness;
                showName.Checked = template.ShowName;
                showPrice.Checked = template.ShowPrice;
                showBarcode.Checked = template.ShowBarcode;
                showCode.Checked = template.ShowCode;
                // An installed printer is selected; a named printer that is missing clears the
                // selection, and an empty printer name leaves the current choice untouched.
                if (printers.Items.Contains(template.Printer)) printers.SelectedItem = template.Printer;
                else if (!string.IsNullOrEmpty(template.Printer)) printers.SelectedIndex = -1;
                preview();
            }
            catch (Exception ex)
            {
                clear();
                status.Text = "Şablon açılamadı: " + ex.Message;
            }
        }

        public void OnLoadRequested(object s, EventArgs e)
        {
            load();
        }

        public void OnClearRequested(object s, EventArgs e)
        {
            clear();
        }

        private static string ProductCaption(ItemCard x)
        {
            return x.Id + " | " + x.Name + " | " + x.Barcode;
        }

        public bool IsSelectedProduct(ItemCard x)
        {
            // A card counts as selected when its Id equals the key read from the product control.
            return x.Id == app.Key(product);
        }

        private static string TemplateTitle(ProductLabelTemplate x)
        {
            return x.Name;
        }

        internal sealed class ProductSearch
        {
            public LabelPageScope owner;
            public string keep;

            public bool Matches(ItemCard x)
            {
                // Name and barcode are joined with a space and searched case-insensitively, so a
                // query can match either field; an empty search text matches every card, because
                // IndexOf of an empty string returns 0.
                return (x.Name + " " + x.Barcode).IndexOf(owner.search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }

            public bool IsKept(ItemCard x)
            {
                // Lets a filtered list keep the card whose Id is stored in keep, even when it does
                // not match the search.
                return x.Id == keep;
            }
        }
    }

    private sealed class ClickContext
    {
        public Action action;

        public void OnClick(object s, EventArgs e)
        {
            action();
        }
    }

    private sealed class NavigateContext
    {
        public string n;
        public App app;

        public void Run()
        {
            app.Navigate(n);
        }
    }

    private sealed class CariListContext
    {
        public TextBox search;
        public ComboBox type;
        public DataGridView g;
        public Action refresh;
        public Action detail;
        public App app;

        public void Fill()
        {
            g.Rows.Clear();
            // A type combo index of 0 shows every type; any other index keeps only caris whose
            // Type equals the shown text.
            foreach (Cari cari in app.caris.Where(x => x.Name.IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0 && (type.SelectedIndex == 0 || x.Type == type.Text)))
                g.Rows.Add(cari.Code, cari.Name, cari.Type, cari.Group, cari.Debt.ToString("N2"), cari.Credit.ToString("N2"), (cari.Debt - cari.Credit).ToString("N2"));
        }

        public void OnSearchChanged(object s, EventArgs e)
        {
            refresh();
        }

        public void OnTypeChanged(object s, EventArgs e)
        {
            refresh();
        }

        public void ShowDetail()
        {
            // The cari is found by the code in the first cell; First throws if no cari has that
            // code.
            if (g.CurrentRow != null) app.CariDetail(app.caris.First(x => x.Code == (string)g.CurrentRow.Cells[0].Value));
        }

        public void Edit()
        {
            if (g.CurrentRow != null) app.EditCari(app.caris.First(x => x.Code == (string)g.CurrentRow.Cells[0].Value));
        }

        public void OnCellDoubleClick(object s, DataGridViewCellEventArgs e)
        {
            // Negative row indexes come from header clicks and are ignored.
            if (e.RowIndex >= 0) detail();
        }
    }

    private sealed class CariEditTarget
    {
        public App app;
        public Cari item;
    }

    private sealed class CariDialogContext
    {
        public Form d;
    }

    private sealed class CariEditorContext
    {
        public CariDialogContext dialog;
        public CariEditTarget target;
        public TextBox name;
        public ComboBox t;
        public TextBox group;

        /// <summary>
        /// Saves the dialog's fields into a new or an existing cari, then closes the dialog and
        /// rebuilds the customer page.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                MessageBox.Show("Unvan gerekli.");
            }
            else
            {
                // A new cari gets a code from the list size plus one, padded to four digits, for
                // example 12 caris give "CR-0013", and starts with zero debt and zero credit.
                if (target.item == null) target.app.caris.Add(new Cari("CR-" + (target.app.caris.Count + 1).ToString("0000"), name.Text.Trim(), t.Text, group.Text.Trim(), 0m, 0m));
                else
                {
                    target.item.Name = name.Text.Trim();
                    target.item.Type = t.Text;
                    target.item.Group = group.Text.Trim();
                }
                dialog.d.Close();
                target.app.Customers();
            }
        }
    }

    private sealed class StockListContext
    {
        public TextBox filter;
        public DataGridView g;
        public Action fill;
        public App app;

        public void Fill()
        {
            g.Rows.Clear();
            // The name test ignores case, but Code.Contains is an ordinal, case-sensitive test; a
            // product matching either is shown.
            foreach (Product product in app.products.Where(x => x.Name.IndexOf(filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0 || x.Code.Contains(filter.Text)))
                g.Rows.Add("ST-" + (app.products.IndexOf(product) + 1).ToString("0000"), product.Code, product.Name, "Adet", product.Price.ToString("N2"), product.Stock, (product.Price * product.Stock).ToString("N2"));
        }

        public void OnFilterChanged(object s, EventArgs e)
        {
            fill();
        }
    }

    private sealed class RowFilterContext
    {
        public ComboBox filter;
        public DataGridView g;
        public string[][] rows;
        public Action fill;

        public void Fill()
        {
            g.Rows.Clear();
            // Index 0 of the filter shows all rows; otherwise the sixth cell of each row must
            // equal the selected text.
            foreach (string[] row in rows.Where(x => filter.SelectedIndex == 0 || x[5] == filter.Text))
                g.Rows.Add(row);
        }

        public void OnFilterChanged(object s, EventArgs e)
        {
            fill();
        }
    }

    private sealed class HomeLayoutContext
    {
        public FlowLayoutPanel f;
        public Label subtitle;
        public TableLayoutPanel actions;
        public Action[] callbacks;
        public Control journey;
        public FlowLayoutPanel extras;
        public Label guide;
        public int lastColumns;
        public Action fit;
        public App app;

        /// <summary>
        /// Sizes the home page panels to the flow panel's width and lays the six action buttons out
        /// in two or three columns.
        /// </summary>
        public void Fit()
        {
            // A disposed or hidden panel has no useful size, so nothing is measured.
            if (f.IsDisposed || !f.Visible) return;
            // The width keeps a 370 pixel minimum after padding and a 26 pixel allowance are taken
            // off the client width.
            int width = Math.Max(370, f.ClientSize.Width - f.Padding.Horizontal - 26);
            actions.Width = extras.Width = journey.Width = width;
            int columns = width < 660 ? 2 : 3;
            // This is ceiling division of six actions by the column count: 2 columns give 3 rows
            // and 3 columns give 2 rows.
            int rows = (6 + columns - 1) / columns;
            // Column and row styles are rebuilt only when the column count changes, not on every
            // resize.
            if (columns != lastColumns)
            {
                actions.SuspendLayout();
                try
                {
                    actions.ColumnCount = columns;
                    actions.ColumnStyles.Clear();
                    for (int i = 0; i < columns; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
                    actions.RowCount = rows;
                    actions.RowStyles.Clear();
                    for (int i = 0; i < rows; i++) actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
                    // Each button goes to column i % columns and row i / columns, so with 3
                    // columns the fifth button (i = 4) sits at column 1, row 1.
                    for (int i = 0; i < actions.Controls.Count; i++) actions.SetCellPosition(actions.Controls[i], new TableLayoutPanelCellPosition(i % columns, i / columns));
                    lastColumns = columns;
                }
                finally
                {
                    actions.ResumeLayout(true);
                }
            }
            // Row height is 74 pixels on client areas shorter than 650 and 78 otherwise, so 3 rows
            // take 222 or 234 pixels.
            actions.Height = rows * (f.ClientSize.Height < 650 ? 74 : 78);
            subtitle.Visible = f.ClientSize.Height >= 650;
            extras.Height = width < 660 ? 146 : 98;
            guide.MaximumSize = new Size(width, 0);
        }

        public void OnResize(object s, EventArgs e)
        {
            fit();
        }

        public void OnVisibleChanged(object s, EventArgs e)
        {
            if (f.Visible) fit();
        }
    }

    private sealed class HomeActionContext
    {
        public HomeLayoutContext layout;
        public int index;

        public void OnClick(object s, EventArgs e)
        {
            // Each button's context holds its own index into the shared callback array.
            layout.callbacks[index]();
        }
    }

    private sealed class PageLayoutContext
    {
        public bool fitting;
        public Action fit;
        public FlowLayoutPanel f;

        /// <summary>
        /// Stretches grids, wide panels and wrapping labels on a page to the flow panel's usable
        /// width.
        /// </summary>
        public void Fit()
        {
            // The fitting flag makes any call that arrives while a fit is already running return
            // at once.
            if (fitting || f.IsDisposed || !f.Visible) return;
            fitting = true;
            try
            {
                int width = Math.Max(300, f.ClientSize.Width - f.Padding.Horizontal - 28);
                foreach (Control control in f.Controls)
                {
                    // Grids always take the full width; flow and table panels only when already at
                    // least 900 wide and not one of the two named home panels; auto-sized labels
                    // get a maximum width so their text wraps.
                    if (control is DataGridView) control.Width = width;
                    else if ((control is FlowLayoutPanel || control is TableLayoutPanel) && control.Width >= 900 && control.Name != "professionalHomeActions" && control.Name != "professionalHomeMore") control.Width = width;
                    else if (control is Label && control.AutoSize) control.MaximumSize = new Size(width, 0);
                }
            }
            finally
            {
                // The flag is reset in finally so one exception cannot block every later fit.
                fitting = false;
            }
        }

        public void OnControlAdded(object s, ControlEventArgs e)
        {
            fit();
        }

        public void OnResize(object s, EventArgs e)
        {
            fit();
        }

        public void OnVisibleChanged(object s, EventArgs e)
        {
            if (f.Visible) fit();
        }
    }

    private sealed class ProductPreviewContext
    {
        public Label title;
        public Label details;
        public Label total;
        public Action render;
        public NumericUpDown price;
        public NumericUpDown rate;
        public CheckBox included;
        public TextBox name;
        public TextBox code;

        public void Render()
        {
            title.Text = string.IsNullOrWhiteSpace(name.Text) ? "Yeni ürün" : name.Text;
            // TaxMath.Calculate receives the price, a zero second argument, the rate and whether
            // the price already includes VAT; its net, VAT and gross results fill the labels.
            TaxResult tax = TaxMath.Calculate(price.Value, 0m, rate.Value, included.Checked);
            // The rate is shown with up to two decimals and no trailing zeros.
            details.Text = "Barkod: " + code.Text + "\r\n\r\nÜrün bedeli: " + tax.Net.ToString("N2") + " ₺\r\nKDV %" + rate.Value.ToString("0.##") + ": " + tax.Vat.ToString("N2") + " ₺\r\n\r\n" + (included.Checked ? "KDV fiyatın içindedir; tekrar eklenmez." : "KDV fiyatın üzerine eklenir.");
            total.Text = tax.Gross.ToString("N2") + " ₺";
        }

        public void OnNameChanged(object s, EventArgs e)
        {
            render();
        }

        public void OnCodeChanged(object s, EventArgs e)
        {
            render();
        }

        public void OnPriceChanged(object s, EventArgs e)
        {
            render();
        }

        public void OnRateChanged(object s, EventArgs e)
        {
            render();
        }

        public void OnIncludedChanged(object s, EventArgs e)
        {
            render();
        }
    }

    private sealed class ButtonActionContext
    {
        public Action action;

        public void OnClick(object s, EventArgs e)
        {
            action();
        }
    }

    private sealed class BasketMatchContext
    {
        public Product p;

        public bool Matches(BasketRow x)
        {
            // Ids must be equal; when the product Id is null the codes must also match, so two
            // id-less products match only by code.
            return x.Product.Id == p.Id && (p.Id != null || x.Product.Code == p.Code);
        }
    }

    private sealed class ConnectionContext
    {
        public ComboBox mode;
        public TextBox name;
        public TextBox host;
        public App app;

        public void Apply()
        {
            // The business name is always required, and the host only when the second mode is
            // selected.
            if (string.IsNullOrWhiteSpace(name.Text) || mode.SelectedIndex == 1 && string.IsNullOrWhiteSpace(host.Text))
            {
                MessageBox.Show("İşletme adını ve istemci için ana bilgisayarı girin.");
            }
            else
            {
                // Only the business name, role and window title change; the message states that no
                // real connection was made.
                app.business = name.Text.Trim();
                app.role = mode.Text;
                app.title.Text = "SysaNix   /   " + app.business;
                MessageBox.Show("Önizleme seçimi güncellendi. Gerçek bağlantı kurulmadı.");
            }
        }
    }

    private sealed class RefundTarget
    {
        public App app;
        public string id;
    }

    private sealed class RefundDialogContext
    {
        public Form d;
    }

    private sealed class RefundEditorContext
    {
        public RefundDialogContext dialog;
        public RefundTarget target;
        public ComboBox money;
        public NumericUpDown amount;
        public TextBox note;

        public void Save()
        {
            // The dialog closes and the list reloads only when CommitTrade reports success.
            if (target.app.CommitTrade("Tedarikçiden iade tahsilatı", PostRefund))
            {
                dialog.d.Close();
                target.app.PurchaseReturnList();
            }
        }

        public void PostRefund(BusinessData next)
        {
            // The new entry has a 32-character hexadecimal id ("N" format), is linked to the
            // original record through ReturnOf, and takes its finance account from the money
            // combo.
            next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, ReturnOf = target.id, Amount = amount.Value, FinanceAccount = target.app.Key(money), Note = note.Text });
        }
    }

    private sealed class PurchaseReturnListContext
    {
        public DataGridView g;
        public DataGridView history;
        public App app;

        public void Edit()
        {
            if (g.CurrentRow != null) app.PurchaseReturnEditor((string)g.CurrentRow.Cells[0].Value);
        }

        public void Export()
        {
            app.ExportGrid(g, "Alis-iadeleri");
        }

        public void EditRefund()
        {
            if (history.CurrentRow != null) app.SupplierRefundEditor((string)history.CurrentRow.Cells[0].Value);
        }

        public void Cancel()
        {
            if (history.CurrentRow == null) return;
            // The id is read before the commit so the lambda cancels that record even if the grid
            // changes.
            string id = (string)history.CurrentRow.Cells[0].Value;
            if (app.CommitTrade("Alış iadesi / iptali", next => next.Cancel(id))) app.PurchaseReturnList();
        }
    }

    private sealed class ReturnLookupContext
    {
        public PurchaseReturnListContext list;
        public Entry source;

        public bool IsParty(PartyCard x)
        {
            return x.Id == source.Party;
        }

        public bool IsItem(ItemCard x)
        {
            return x.Id == source.Item;
        }

        public bool IsWarehouse(WarehouseCard x)
        {
            return x.Id == source.To;
        }
    }

    private sealed class ReturnSourceContext
    {
        public Entry source;
        public App app;
        public string id;

        public bool IsEntry(Entry x)
        {
            return x.Id == id;
        }

        public bool IsItem(ItemCard x)
        {
            return x.Id == source.Item;
        }

        public bool IsWarehouse(WarehouseCard x)
        {
            return x.Id == source.To;
        }

        public bool IsSourceItem(ItemCard x)
        {
            return x.Id == source.Item;
        }
    }

    private sealed class ReturnDialogContext
    {
        public Form d;
    }

    private sealed class ReturnEditorContext
    {
        public ReturnDialogContext dialog;
        public ReturnSourceContext source;
        public NumericUpDown qty;
        public Func<TraceSelection> trace;
        public TextBox note;

        public void Save()
        {
            // Id and Group get separate new GUIDs; the tracking selection is read from the trace
            // callback when the entry is built.
            if (source.app.CommitTrade("Alış iadesi / iptali", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", ReturnOf = source.id, Tracking = trace(), Qty = qty.Value, Note = note.Text })))
            {
                dialog.d.Close();
                source.app.PurchaseReturnList();
            }
        }
    }

    private sealed class ProductCardMatchContext
    {
        public Product p;

        public bool Matches(ItemCard x)
        {
            return x.Id == p.Id;
        }
    }

    private sealed class QuickChoiceMatchContext
    {
        public QuickProductChoice x;

        public bool Matches(ItemCard p)
        {
            return p.Id == x.Item;
        }
    }

    private sealed class QuickProductPanelContext
    {
        public TableLayoutPanel host;
        public TableLayoutPanel tiles;
        public Action fit;
        public App app;

        public void Fit()
        {
            // Under 210 pixels of host height the tiles are hidden and their row collapses to
            // zero; otherwise the row is 84 pixels tall.
            bool show = host.ClientSize.Height >= 210;
            tiles.Visible = show;
            host.RowStyles[0].Height = show ? 84 : 0;
        }

        public void OnResize(object s, EventArgs e)
        {
            fit();
        }
    }

    private sealed class QuickProductTileContext
    {
        public QuickProductPanelContext panel;
        public QuickProductChoice choice;
        public Image image;

        public bool IsChoice(ItemCard x)
        {
            return x.Id == choice.Item;
        }

        public void AddToBasket()
        {
            // FirstOrDefault gives null when the chosen item is no longer a product, and then
            // nothing is added.
            Product product = panel.app.products.FirstOrDefault(x => x.Id == choice.Item);
            if (product != null) panel.app.Add(product);
        }

        public void OnDisposed(object s, EventArgs e)
        {
            // The tile's image is disposed together with the control.
            image.Dispose();
        }
    }

    private sealed class QuickProductDialogContext
    {
        public Form d;
    }

    private sealed class QuickProductEditorContext
    {
        public QuickProductDialogContext dialog;
        public List<QuickProductChoice> choices;
        public ComboBox product;
        public string image;
        public Label fileInfo;
        public ListBox list;
        public Action render;
        public App app;

        public void PickImage()
        {
            // Picks an image file and keeps only its path after checking it can be read.
            using (OpenFileDialog picker = new OpenFileDialog { Filter = "Resim|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                if (picker.ShowDialog(dialog.d) == DialogResult.OK)
                {
                    // The image is read only to test it and is disposed at once; a null result
                    // keeps the previous path.
                    using (Image picture = App.ReadQuickProductImage(picker.FileName))
                    {
                        if (picture == null)
                        {
                            MessageBox.Show("Resim okunamadı veya çok büyük (en çok 5 MB / 8000 piksel).", "Ürün resmi");
                            return;
                        }
                    }
                    image = picker.FileName;
                    fileInfo.Text = Path.GetFileName(image);
                }
            }
        }

        public void Render()
        {
            list.Items.Clear();
            foreach (QuickProductChoice c in choices)
                list.Items.Add(app.data.Items.Single(p => p.Id == c.Item).Name + (string.IsNullOrEmpty(c.Image) ? "" : " · resimli"));
        }

        public void AddChoice()
        {
            string id = app.Key(product);
            if (!app.data.Items.Any(p => p.Id == id)) return;
            // A product already in the list gets the current image path, null included; a new one
            // is added only while fewer than four are chosen.
            QuickProductChoice existing = choices.FirstOrDefault(c => c.Item == id);
            if (existing != null)
            {
                existing.Image = image;
            }
            else if (choices.Count < 4) choices.Add(new QuickProductChoice { Item = id, Image = image });
            else
            {
                MessageBox.Show("En çok dört ürün seçilebilir. Önce listeden birini kaldırın.");
                return;
            }
            render();
        }

        public void RemoveChoice()
        {
            if (list.SelectedIndex < 0) return;
            // List rows are built in the same order as choices, so the selected index also indexes
            // choices.
            choices.RemoveAt(list.SelectedIndex);
            render();
        }

        public void Save()
        {
            try
            {
                // All preferences are read, the quick-product key is replaced with the encoded
                // choices, and the full set is written back.
                Dictionary<string, string> values = app.Preferences.Snapshot();
                values["retail:quick-products"] = WireJson.Encode(choices);
                app.Preferences.ReplaceAll(values);
                // The dialog closes and the sale page reloads only after ReplaceAll returns
                // without throwing.
                dialog.d.Close();
                app.Sale();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Hızlı ürün ayarı kaydedilmedi");
            }
        }
    }

    private sealed class TradeReviewContext
    {
        public TradeReview review;
        public App app;

        public void Apply()
        {
            // app.data is replaced by what WireJson.Clone returns for the reviewed candidate.
            app.data = WireJson.Clone<BusinessData>(review.Candidate);
        }
    }

    private sealed partial class RecordedDocumentPrint
    {
        public DataGridView g;
        public App app;

        public void ShowDocument()
        {
            RecordedDocumentLookup d = new RecordedDocumentLookup();
            d.print = this;
            if (g.CurrentRow == null) return;
            // First throws if no entry satisfies the lookup's row test; this runs only after the
            // null check on CurrentRow.
            d.e = app.data.Entries.First(d.IsSelectedRow);
            PartyCard party = app.data.Parties.FirstOrDefault(d.IsParty);
            ItemCard card = app.data.Items.FirstOrDefault(d.IsItem);
            // The tracking line shows the lot when it is not empty, otherwise the serials joined
            // by commas, and a dash when there is no tracking.
            string text = app.data.Business + "\r\nYEREL İŞLEM BELGESİ\r\nMALİ DEĞERİ YOKTUR\r\n\r\nKayıt: " + d.e.Id + "\r\nTarih: " + d.e.Date.ToString("dd.MM.yyyy HH:mm") + "\r\nTür: " + d.e.Type + "\r\nCari: " + (party == null ? "—" : party.Name) + "\r\nÜrün: " + (card == null ? "—" : card.Name) + "\r\nSeri / lot: " + (d.e.Tracking == null ? "—" : !string.IsNullOrEmpty(d.e.Tracking.Lot) ? d.e.Tracking.Lot : string.Join(", ", (IEnumerable<string>)d.e.Tracking.Serials)) + "\r\nMiktar: " + d.e.Qty + "\r\nMatrah: " + d.e.NetAmount.ToString("N2") + "\r\nKDV: " + d.e.VatAmount.ToString("N2") + "\r\nGenel toplam: " + d.e.Amount.ToString("N2") + " TL\r\n\r\n" + d.e.Note + "\r\n\r\nGirilen KDV oranı hesaplanır. Resmî belge değildir.";
            // The assembled text is shown in a document window together with the print kind chosen
            // for the entry.
            app.DocumentWindow(text, app.PrintKind(d.e));
        }
    }
}
