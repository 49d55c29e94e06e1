/*
 * Small helper classes nested in the main form hold the controls and state for individual desktop
 * views and dialogs: bulk and single-item campaigns, price history, critical stock, daily sales,
 * navigation drawing, average cost, authenticator setup and removal, material purchase drafts,
 * help topics and the offline sale queue. The code that builds each view sets their public fields,
 * and their methods are bound as event handlers or button actions. Fill methods clear their grid
 * and rebuild it from the owner's data every time. Writes go through owner Commit with a
 * parameterless delegate, and dialogs close or grids update only when Commit returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class App : Form
{
    // Bulk campaign preview and reviewed apply.
    private sealed partial class BulkCampaignScope
    {
        /// <summary>
        /// Builds a plan from the checked rows and writes each planned item's campaign price into
        /// column 5. Any failure discards the plan, disables apply and blanks the column, so an
        /// earlier successful preview can never be applied after a later failed one.
        /// </summary>
        public
        void PreviewPlan()
        {
            try
            {
                // Commits a pending checkbox edit so the values read next include the latest
                // click; if the edit cannot be committed, the exception goes to the catch below.
                if (!grid.EndEdit())
                    throw new ArgumentException("Ürün seçimini kontrol edin.");
                // Column 0 is the selection checkbox and each row's Tag holds the item id;
                // Convert.ToBoolean turns a null cell into false, so untouched rows count as
                // unselected.
                var s = grid.Rows.Cast<DataGridViewRow>().Where(r => Convert.ToBoolean(r.Cells[0].Value)).Select(r => Convert.ToString(r.Tag)).ToList();
                // Validation errors thrown by Create end up as the status text.
                plan = BulkCampaignPlan.Create(app.data, s, from.Value.Date, through.Value.Date, discount.Value);
                // ToDictionary throws if two plan rows share an item, which also routes to the
                // catch.
                var r2 = plan.Rows.ToDictionary(x => x.Item);
                foreach (DataGridViewRow w in grid.Rows)
                {
                    BulkCampaignRow x;

                    // Rows left out of the plan are blanked so prices from an earlier preview do
                    // not linger.
                    if (r2.TryGetValue(Convert.ToString(w.Tag), out x))
                        w.Cells[5].Value = x.CampaignPrice.ToString("N2");
                    else
                        w.Cells[5].Value = "";
                }

                // The "0.##" format prints 12.5 as "12.5" and 10 as "10".
                status.Text = plan.Rows.Count + " ürün için %" + plan.DiscountPercent.ToString("0.##") + " kampanya hazır. Normal fiyatlar değişmez; eski kampanyalar seçili ürünlerde yerini yenisine bırakır.";
                // The apply button can be null, so it is only enabled when present.
                if (apply != null)
                    apply.Enabled = true;
            }
            catch (Exception ex)
            {
                plan = null;
                if (apply != null)
                    apply.Enabled = false;
                foreach (DataGridViewRow w in grid.Rows)
                    w.Cells[5].Value = "";
                status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Asks for confirmation, runs the reviewed plan inside Commit, then shows the new campaign
        /// window and price in columns 4 and 5 of the matching rows.
        /// </summary>
        public
        void ApplyPlan()
        {
            try
            {
                // A local copy keeps the same plan in use after the field is cleared on success.
                var d = plan;
                var review = new PlanCommit { owner = this, reviewed = d };
                if (d == null)
                    throw new ArgumentException("Önce kampanyaları önizleyin.");
                // At most eight names are listed; with 11 rows the text is eight names followed by
                // a " ve 3 ..." suffix.
                var n = String.Join(", ", d.Rows.Take(8).Select(RowName));
                if (d.Rows.Count > 8)
                    n += " ve " + (d.Rows.Count - 8) + " ürün daha";
                var q = d.Rows.Count + " ürünün kampanyası " + d.From.ToString("dd.MM.yyyy") + "–" + d.Through.ToString("dd.MM.yyyy") + " arasında uygulanacak.\n\n" + n + "\n\nSeçili ürünlerdeki mevcut kampanya değiştirilecek. Normal satış fiyatları ve geçmiş satışlar korunur. Devam edilsin mi?";
                // Button2 is the default, so pressing Enter answers No and nothing is saved.
                if (MessageBox.Show(app, q, "Toplu kampanya onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                // The grid and status change only when Commit reports success.
                if (app.Commit(review.Apply))
                {
                    // Clearing the plan forces a new preview before another apply.
                    plan = null;
                    apply.Enabled = false;
                    foreach (var r in d.Rows)
                    {
                        var match = new RowMatch { commit = review, owner = this, r = r };
                        // First throws if a planned item has no grid row; the catch shows it as a
                        // message.
                        var c = grid.Rows.Cast<DataGridViewRow>().First(match.Matches);
                        c.Cells[4].Value = d.From.ToString("dd.MM.yyyy") + "–" + d.Through.ToString("dd.MM.yyyy") + " / " + r.CampaignPrice.ToString("N2");
                        c.Cells[5].Value = r.CampaignPrice.ToString("N2");
                    }
                    status.Text = d.Rows.Count + " ürünün kampanyası kaydedildi. Normal fiyatlar ve geçmiş satışlar korunuyor; kampanya bitişinde normal fiyat geçerli olacak.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Toplu kampanya kaydedilmedi");
            }
        }

        private static string RowName(BulkCampaignRow x) => x.Name;

        /// <summary>
        /// Binds the reviewed plan to its scope so Commit can run it as a parameterless action,
        /// applied with the owner's current trade role.
        /// </summary>
        internal sealed class PlanCommit
        {
            public BulkCampaignScope owner;

            public BulkCampaignPlan reviewed;
            public void Apply()
            {
                reviewed.Apply(owner.app.data, owner.app.CurrentTradeRole);
            }
        }

        /// <summary>
        /// Predicate matching a grid row to a plan row by comparing the row Tag with the plan row's
        /// item id.
        /// </summary>
        internal sealed class RowMatch
        {
            public PlanCommit commit;

            public BulkCampaignScope owner;

            public BulkCampaignRow r;
            public bool Matches(DataGridViewRow x)
            {
                return Convert.ToString(x.Tag) == r.Item;
            }
        }
    }

    // Stable readable price-change audit desktop view.
    private sealed class PriceHistoryView
    {
        public TextBox search;

        public DataGridView g;

        /// <summary>
        /// Refresh delegate that the search handler invokes.
        /// </summary>
        public Action fill;

        public App owner;
        /// <summary>
        /// Rebuilds the grid from the price-change list, treating a null list as empty.
        /// </summary>
        public
        void Fill()
        {
            g.Rows.Clear();
            // The search text is matched case-insensitively against name, actor and item joined by
            // spaces; an empty search matches every event because IndexOf of an empty string
            // returns 0. Newest events come first and at most 1000 are shown.
            foreach (var e in (owner.data.PriceChanges ?? new List<ProductPriceEvent>())
                         .Where(x => (x.Name + " " + x.Actor + " " + x.Item).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                         .OrderByDescending(x => x.Utc)
                         .Take(1000))
                g.Rows.Add(e.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), e.Name, e.Actor, e.Before, e.After);
        }

        /// <summary>
        /// Re-runs the fill on every change of the search text.
        /// </summary>
        public
        void OnSearchChanged(object s, EventArgs e)
        {
            fill.Invoke();
        }

        public
        void Export()
        {
            // Exports the visible grid under a fixed file name base.
            owner.ExportGrid(g, "fiyat-gecmisi");
        }
    }

    // Critical-stock purchase desktop view.
    private sealed class CriticalStockView
    {
        public ComboBox warehouse;

        public DataGridView g;

        public Action fill;

        public App owner;

        /// <summary>
        /// Rebuilds the grid from the reorder suggestions for the warehouse typed or chosen;
        /// quantities use "0.###", so 2.5 shows as "2.5" and 3 as "3".
        /// </summary>
        public
        void Fill()
        {
            g.Rows.Clear();
            foreach (var r in MarketManagement.Reorder(owner.data, warehouse.Text))
                g.Rows.Add(r.Item, r.Name, r.Unit, r.Stock.ToString("0.###"), r.Minimum.ToString("0.###"), r.Suggested.ToString("0.###"));
        }

        /// <summary>
        /// Any warehouse change refills the list.
        /// </summary>
        public
        void OnWarehouseChanged(object s, EventArgs e)
        {
            fill.Invoke();
        }

        public
        void Export()
        {
            owner.ExportGrid(g, "kritik-stok-alis");
        }

        /// <summary>
        /// Opens the editor for the item in the current row; Single throws unless exactly one item
        /// has that id.
        /// </summary>
        public
        void OpenItem()
        {
            if (g.CurrentRow != null)
                owner.ItemEditor(owner.data.Items.Single(IsCurrentItem), false);
        }

        /// <summary>
        /// Compares an item's id with column 0 of the current row, so it is only usable while a row
        /// is current.
        /// </summary>
        public
        bool IsCurrentItem(ItemCard x)
        {
            return x.Id == (string)g.CurrentRow.Cells[0].Value;
        }
    }

    // One-item campaign target.
    private sealed class CampaignTarget
    {
        /// <summary>
        /// Identifies the single item whose campaign is edited.
        /// </summary>
        public App owner;

        public string id;

        public bool Matches(ItemCard x)
        {
            return x.Id == id;
        }
    }

    private sealed class CampaignDialog
    {
        public Form d;
    }

    // One-item campaign save.
    private sealed class CampaignSave
    {
        public CampaignDialog dialog;

        public CampaignTarget target;

        public CheckBox on;

        public TurkishDateTimePicker from;

        public TurkishDateTimePicker to;

        public NumericUpDown price;

        /// <summary>
        /// Inside Commit, sets the item's campaign to the chosen day range and price when the box
        /// is checked, or removes it when unchecked; dates are cut to whole days. Only a successful
        /// commit closes the dialog and refreshes the stock view.
        /// </summary>
        public
        void Save()
        {
            if (target.owner.Commit(() => {
                target.owner.data.Items.Single(x => x.Id == target.id).Campaign = on.Checked ? new ProductCampaign{ From = from.Value.Date, Through = to.Value.Date, Price = price.Value } : null;
            }))
            {
                dialog.d.Close();
                target.owner.ProStock();
            }
        }

        /// <summary>
        /// Performs the same campaign assignment directly, without Commit and without closing the
        /// dialog.
        /// </summary>
        public
        void Assign()
        {
            target.owner.data.Items.Single(x => x.Id == target.id).Campaign = on.Checked ? new ProductCampaign{ From = from.Value.Date, Through = to.Value.Date, Price = price.Value } : null;
        }
    }

    // Daily sales and returns list.
    private sealed class DailySalesView
    {
        public DataGridView g;

        public Action open;

        public App owner;

        public DateTime day;

        /// <summary>
        /// Keeps entries whose business day equals the chosen day and whose type is sale or sale
        /// return.
        /// </summary>
        public
        bool IsDaySale(Entry e)
        {
            return BusinessData.BusinessDay(e.Date) == day.Date && (e.Type == "Satış" || e.Type == "Satış iadesi");
        }

        /// <summary>
        /// Column 0 holds the document id passed to the history view.
        /// </summary>
        public
        void OpenDocument()
        {
            if (g.CurrentRow != null)
                owner.OpenDocumentHistory((string)g.CurrentRow.Cells[0].Value);
        }

        /// <summary>
        /// A row index of -1 is the header row and is ignored.
        /// </summary>
        public
        void OnCellDoubleClick(object s, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
                open.Invoke();
        }

        public
        void Export()
        {
            owner.ExportGrid(g, "gunun-satis-iade");
        }
    }

    /// <summary>
    /// Predicate matching an item card to an entry's item id.
    /// </summary>
    private sealed class EntryItemMatch
    {
        public DailySalesView view;

        public Entry e;

        public bool Matches(ItemCard x)
        {
            return x.Id == e.Item;
        }
    }

    // Navigation tree drawing and cleanup.
    private sealed class NavigationTree
    {
        public ToolTip tips;

        public App owner;

        public TreeView oldTree;

        /// <summary>
        /// Runs when the tree is disposed and releases the owner's navigation animation and the
        /// tooltip with it.
        /// </summary>
        public
        void OnDisposed(object s, EventArgs e)
        {
            owner.navAnimation.Dispose();
            tips.Dispose();
        }

        /// <summary>
        /// Owner-draws each node; the selected node gets a pale fill, a 3-pixel accent bar at the
        /// left edge and accent-coloured text, while others are drawn in the ink colour over the
        /// tree background.
        /// </summary>
        public
        void DrawNode(object s, DrawTreeNodeEventArgs e)
        {
            var hot = (e.State & TreeNodeStates.Selected) != 0;
            // The fill spans from the node's left edge to the client's right edge; Math.Max keeps
            // the width at 0 when a node starts past the visible width.
            var bounds = new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(0, oldTree.ClientSize.Width - e.Bounds.X), e.Bounds.Height);
            using (SolidBrush back = new SolidBrush(hot ? Color.FromArgb(237, 241, 252) : oldTree.BackColor))
                e.Graphics.FillRectangle(back, bounds);
            if (hot)
                using (SolidBrush accent = new SolidBrush(owner.teal))
                    e.Graphics.FillRectangle(accent, 0, e.Bounds.Y, 3, e.Bounds.Height);
            // The text is offset 4 pixels right and 5 down inside the node bounds, and uses the
            // node's own font when set.
            TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.NodeFont ?? oldTree.Font, new Point(e.Bounds.X + 4, e.Bounds.Y + 5), hot ? owner.teal : owner.ink);
        }
    }

    private sealed class NavigationLink
    {
        public NavigationTree tree;

        public string name;

        /// <summary>
        /// Navigates to the section name stored for this link.
        /// </summary>
        public
        void OnClick(object s, EventArgs e)
        {
            tree.owner.Navigate(name);
        }
    }

    // Moving-average inventory cost report.
    private sealed class AverageCostView
    {
        public TurkishDateTimePicker date;

        public CheckBox assume;

        public DataGridView g;

        public Action fill;

        public App owner;

        /// <summary>
        /// Rebuilds the report for the chosen date, trade role and assumption flag; a missing unit
        /// cost or value is shown as text instead of a number, unit cost with 4 decimals and value
        /// with 2.
        /// </summary>
        public
        void Fill()
        {
            g.Rows.Clear();
            foreach (var r in MovingAverageAnalysis.Build(owner.data, date.Value, owner.CurrentTradeRole, assume.Checked))
                g.Rows.Add(r.Item, r.Name, r.Unit, r.Quantity.ToString("0.###"), r.UnitCost.HasValue ? r.UnitCost.Value.ToString("N4") : "Bilinmiyor", r.Value.HasValue ? r.Value.Value.ToString("N2") : "Bilinmiyor", r.Notice);
        }

        /// <summary>
        /// The date and assumption handlers both refill, so the report always reflects both inputs.
        /// </summary>
        public
        void OnDateChanged(object s, EventArgs e)
        {
            fill.Invoke();
        }

        public
        void OnAssumeChanged(object s, EventArgs e)
        {
            fill.Invoke();
        }

        public
        void Export()
        {
            owner.ExportGrid(g, "ortalama-maliyet-analizi");
        }
    }

    // Authenticator setup.
    private sealed class MfaSetup
    {
        public TextBox password;

        public App owner;

        /// <summary>
        /// Sends the password with a begin request; the response supplies the setup secret shown
        /// read-only, and the confirmation object receives the code box before the button is wired
        /// to it. Any failure is shown through the help prompt.
        /// </summary>
        public
        void BeginSetup()
        {
            try
            {
                var f = owner.remote.Require(new ApiRequest {
                                               Op = "mfa-begin", Password = password.Text
                });
                var dialog = new SetupDialog();
                // The using block disposes the dialog once ShowDialog returns.
                using (dialog.d = owner.Editor("Doğrulama uygulaması kurulumu"))
                {
                    var confirm = new SetupConfirmation { dialog = dialog, setup = this };
                    var flowCustoms = owner.Flow(dialog.d, true);
                    flowCustoms.Controls.Add(owner.L("Yetkili uygulamayı bir kez açın. Önce aşağıdaki QR kodu taratın; ana cihazda ayrıca ikinci QR veya kurulum anahtarı gösterilmez.", 12));
                    var key = owner.Field(flowCustoms, "Kurulum anahtarı", f.MfaSetupSecret);
                    key.ReadOnly = true;
                    confirm.code = owner.Field(flowCustoms, "Uygulamanın ürettiği 6 haneli kod", "");
                    flowCustoms.Controls.Add(owner.Btn("Kodu doğrula ve etkinleştir", confirm.Enable, true));
                    dialog.d.ShowDialog(owner);
                }
            }
            catch (Exception ex) {
                owner.ShowOperationProblem(ex.Message, "Doğrulama için yardım", false);
            }
        }

        internal sealed class SetupDialog
        {
            public Form d;
        }

        internal sealed class SetupConfirmation
        {
            public SetupDialog dialog;

            public MfaSetup setup;

            public TextBox code;

            /// <summary>
            /// Sends the trimmed code; on success it shows the returned recovery codes in a modal
            /// over the setup dialog, and only after that closes setup, drops the remote session
            /// and starts a new login.
            /// </summary>
            public
            void Enable()
            {
                try {
                    var u = setup.owner.remote.Require(new ApiRequest {
                                               Op = "mfa-enable", MfaCode = code.Text.Trim()
                    });
                    // The code box is cleared right after it has been accepted.
                    code.Clear();
                    var codes = new RecoveryCodes { confirmation = this, dialog = dialog, setup = setup };
                    using (codes.recovery = setup.owner.Editor("Tek kullanımlık kurtarma kodları"))
                    {
                        var flow = setup.owner.Flow(codes.recovery, true);
                        flow.Controls.Add(setup.owner.L("Bu kodlar yalnızca bir kez gösterilir. Telefon yoksa yalnızca biri tek seferlik kullanılır; hesap ilk başarılı girişte yeniden kodlu kayda geçer.", 11));
                        var recoveryText = new TextBox {
                            Multiline = true, ReadOnly = true, Width = 560, Height = 240, Text = String.Join(Environment.NewLine, u.RecoveryCodes)
                        };
                        flow.Controls.Add(recoveryText);
                        flow.Controls.Add(setup.owner.Btn("Kaydettim / kapat", codes.Close, true));
                        codes.recovery.ShowDialog(dialog.d);
                    }
                    dialog.d.Close();
                    // Clearing the remote connection before SecureLogin makes the user sign in
                    // again once the authenticator is on.
                    setup.owner.remote = null;
                    setup.owner.SecureLogin();
                }
                catch (Exception ex) {
                    setup.owner.ShowOperationProblem(ex.Message, "Doğrulama için yardım", false);
                }
            }

            /// <summary>
            /// Holds the recovery-codes window so its button can close it.
            /// </summary>
            internal sealed class RecoveryCodes
            {
                public SetupConfirmation confirmation;

                public SetupDialog dialog;

                public MfaSetup setup;

                public Form recovery;

                public
                void Close()
                {
                    recovery.Close();
                }
            }
        }
    }

    // Authenticator removal.
    private sealed class MfaDisable
    {
        public MfaSetup setup;

        public TextBox code;

        /// <summary>
        /// Sends the setup view's password with the trimmed code; on success the remote session is
        /// dropped and login starts again, otherwise the error is shown through the help prompt.
        /// </summary>
        public
        void Disable()
        {
            try {
                setup.owner.remote.Require(new ApiRequest {
                                   Op = "mfa-disable", Password = setup.password.Text, MfaCode = code.Text.Trim()
                });
                setup.owner.remote = null;
                setup.owner.SecureLogin();
            }
            catch (Exception ex) {
                setup.owner.ShowOperationProblem(ex.Message, "Doğrulama için yardım", false);
            }
        }
    }

    // Multi-level recipe plan link.
    private sealed class PlanLink
    {
        public App owner;

        public string id;

        /// <summary>
        /// Opens the multi-level plan for the stored id.
        /// </summary>
        public
        void Show()
        {
            owner.ShowMultiLevelPlan(id);
        }
    }

    // Multi-level material plan view actions.
    private sealed class PlanMaterialsView
    {
        public DataGridView g;

        public DataGridView stock;

        public App owner;

        public MultiLevelMaterialPlan report;

        /// <summary>
        /// Reopens the plan for the job of the report being shown.
        /// </summary>
        public
        void ShowPlan()
        {
            owner.ShowMultiLevelPlan(report.Job);
        }

        public
        void ExportMaterials()
        {
            owner.ExportGrid(g, "cok-seviyeli-malzeme");
        }

        public
        void ExportStock()
        {
            owner.ExportGrid(stock, "malzeme-stok-rezerv");
        }

        /// <summary>
        /// Opens the purchase editor for this report.
        /// </summary>
        public
        void OpenPurchase()
        {
            owner.MaterialPurchaseEditor(report);
        }
    }

    private sealed class ShownPlan
    {
        public App owner;

        public MultiLevelMaterialPlan shown;
    }

    private sealed class PurchasePlan
    {
        public MultiLevelMaterialPlan current;
    }

    private sealed class PurchaseDialog
    {
        public Form dialog;
    }

    // Material purchase draft creation.
    private sealed class PurchaseDraft
    {
        public PurchaseDialog form;

        public PurchasePlan plan;

        public ShownPlan view;

        public TextBox number;

        public ComboBox supplier;

        /// <summary>
        /// Runs draft creation inside Commit; on success it closes the dialog, refreshes the plan
        /// list and opens the details of the new request by its id.
        /// </summary>
        public
        void CreateDraft()
        {
            var creation = new DraftCreation { draft = this, form = form, plan = plan, view = view, created = null };
            if (view.owner.Commit(creation.Create))
            {
                form.dialog.Close();
                view.owner.PlanList();
                view.owner.PlanDetails(creation.created);
            }
        }

        internal sealed class DraftCreation
        {
            public PurchaseDraft draft;

            public PurchaseDialog form;

            public PurchasePlan plan;

            public ShownPlan view;

            public string created;

            /// <summary>
            /// Passes the current plan's fingerprint with the shown job, selected supplier key and
            /// trimmed number; created is set only when the request is created.
            /// </summary>
            public
            void Create()
            {
                created = view.owner.data.CreateMaterialPurchaseRequest(view.shown.Job, view.owner.Key(draft.supplier), draft.number.Text.Trim(), plan.current.Fingerprint).Id;
            }
        }
    }

    private sealed class HelpDialog
    {
        public Form dialog;

        public
        void Close()
        {
            dialog.Close();
        }
    }

    // Help glossary topic list.
    private sealed class HelpTopics
    {
        public HelpDialog dialog;

        public TextBox search;

        public ListBox topics;

        public TextBox details;

        public Action refresh;

        public App owner;

        /// <summary>
        /// Gives each topic a height that fits its wrapped text plus 22 pixels, never below 48; 20
        /// pixels of text gives 42 and becomes 48, while 40 gives 62. The wrap width is at least
        /// 100 pixels.
        /// </summary>
        public
        void MeasureTopic(object s, MeasureItemEventArgs e)
        {
            // Out-of-range indexes, such as -1 on an empty list, are skipped.
            if (e.Index < 0 || e.Index >= topics.Items.Count)
                return;
            var value = topics.GetItemText(topics.Items[e.Index]);
            e.ItemHeight = Math.Max(48, TextRenderer.MeasureText(value, topics.Font, new Size(Math.Max(100, topics.Width - 30), Int32.MaxValue), TextFormatFlags.WordBreak).Height + 22);
        }

        /// <summary>
        /// Draws a topic with the same selected look as the navigation tree, text inset 12 by 8
        /// pixels, and a light rule along the bottom edge.
        /// </summary>
        public
        void DrawTopic(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= topics.Items.Count)
                return;
            var hot = (e.State & DrawItemState.Selected) != DrawItemState.None;
            using (SolidBrush back = new SolidBrush(hot ? Color.FromArgb(237, 241, 252) : Color.White))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (hot)
                using (SolidBrush accent = new SolidBrush(owner.teal))
                    e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
            var textBounds = Rectangle.Inflate(e.Bounds, -12, -8);
            TextRenderer.DrawText(e.Graphics, topics.GetItemText(topics.Items[e.Index]), topics.Font, textBounds, hot ? owner.teal : owner.ink, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            using (Pen rule = new Pen(Color.FromArgb(237, 240, 246)))
                e.Graphics.DrawLine(rule, e.Bounds.Left + 12, e.Bounds.Bottom - 1, e.Bounds.Right - 12, e.Bounds.Bottom - 1);
        }

        /// <summary>
        /// Falls back to the "Başlangıç" section when no topic is selected.
        /// </summary>
        public
        void OpenGuide()
        {
            var topic = topics.SelectedItem as GuidanceTopic;

            owner.OpenCustomerGuide(topic == null ? "Başlangıç" : topic.Section);
        }

        /// <summary>
        /// Rebinds the list to the search results; when nothing matches, the details box shows
        /// guidance instead.
        /// </summary>
        public
        void Refresh()
        {
            topics.DataSource = OfflineGuidance.Search(search.Text);
            if (topics.Items.Count == 0)
                details.Text = "Bu arama için hazırlanmış rehber bulunamadı. Kısa bir sözcükle yeniden arayın veya ayrıntılı kılavuzu açın. Kayıtları deneme amacıyla değiştirmeyin.";
        }

        /// <summary>
        /// Updates the details only when a topic is selected.
        /// </summary>
        public
        void OnTopicSelected(object s, EventArgs e)
        {
            var topic = topics.SelectedItem as GuidanceTopic;

            if (topic != null)
                details.Text = OfflineGuidance.Explain(topic);
        }

        public
        void OnSearchChanged(object s, EventArgs e)
        {
            refresh.Invoke();
        }
    }

    // Offline sale queue page actions.
    private sealed partial class OfflineQueueScope
    {
        public OfflineQueueStore queue;

        public List<OfflineQueueRecord> rows;

        public DataGridView g;

        public Button one;

        public Button all;

        public Func<bool, Task> sync;

        public App owner;

        // Offline queue detail page.
        public
        void ShowDetails()
        {
            // Builds a detail page for the selected queue record; nothing happens with no current
            // row.
            if (g.CurrentRow == null)
                return;
            // Finds the queued record whose sale id equals column 0 of the current row.
            var r = queue.List().First(x => x.Sale.Id == (string)g.CurrentRow.Cells[0].Value);
            // Substring(4, 8) takes eight characters starting at index 4, so the id must have at
            // least 12 characters.
            var f = owner.Page("Kuyruk / " + r.Sale.Id.Substring(4, 8));

            f.Controls.Add(owner.L(r.State + " · " + r.Sale.CapturedUtc.ToLocalTime() + " · " + r.Sale.Total.ToString("N2") + " TL", 14));
            f.Controls.Add(owner.L(r.Error ?? "", 10));

            var t = owner.Table(new[] {       "Stok", "Ürün", "Miktar", "Birim fiyat", "KDV %", "Dahil?"}, 300);

            foreach (var l in r.Sale.Lines)
            {
                var match = new QueuedLineMatch();
                match.queueScope = this;
                match.line = l;
                // When no item card matches, the line shows its item id as the name.
                var m = owner.data.Items.FirstOrDefault(match.Matches);

                t.Rows.Add(l.Item, m == null ? l.Item : m.Name, l.Qty, l.Price, l.VatRate, l.TaxIncluded);
            }

            f.Controls.Add(t);
            f.Controls.Add(owner.Btn("Kuyruğa dön", owner.OfflineQueuePage));
        }

        /// <summary>
        /// After a Yes answer, cancels the selected queue record and rebuilds the queue page;
        /// errors from the store are shown in a message box.
        /// </summary>
        public
        void CancelSelected()
        {
            if (g.CurrentRow == null)
                return;
            var id = (string)g.CurrentRow.Cells[0].Value;

            if (MessageBox.Show("Bu yalnız bekleyen/inceleme isteyen yerel sepetten vazgeçer. Fiziksel alınmış nakdi geri vermez. Eşitlenmiş veya sonucu belirsiz satış burada iptal edilemez.", "Kuyruk kaydı", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            try
            {
                queue.Cancel(id);
                owner.OfflineQueuePage();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

        public
        void Export()
        {
            owner.ExportGrid(g, "cevrimdisi-kuyruk");
        }

        /// <summary>
        /// A record counts as open in any state other than the two listed.
        /// </summary>
        private static bool IsOpen(OfflineQueueRecord x) => x.State != "Eşitlendi" && x.State != "Vazgeçildi";

        private static DateTime CapturedAt(OfflineQueueRecord x) => x.Sale.CapturedUtc;

        private static string SaleId(OfflineQueueRecord x) => x.Sale.Id;

        /// <summary>
        /// Compares a record's sale id with column 0 of the current row, so it needs a current row.
        /// </summary>
        public bool IsSelected(OfflineQueueRecord x) => x.Sale.Id == (string)g.CurrentRow.Cells[0].Value;
    }
}
