/*
 * Workspace UI for WinForms. It has a self-painted navigation button, a rounded panel, a tab
 * control whose tabs close unless pinned, and a tab page that detects unsaved edits. WorkspaceTabs
 * closes tabs by the close glyph, a middle click, the context menu, Ctrl+W or Ctrl+F4. Closing
 * goes through the BeforeClose veto and then raises the AfterClose and AfterLastClosed
 * notifications. Each tab switch is bracketed by BeforePageSwitch and a deferred AfterPageSwitch.
 * WorkspacePage watches every descendant control, takes a baseline value when a control is first
 * entered and compares it with the current value to report draft changes.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace SysaNix
{
    internal class VisualNavButton : MotionButton
    {
        public string Caption;
        public string Symbol;
        /// <summary>
        /// Selected is a plain field, so setting it does not repaint; the caller must Invalidate
        /// for the change to show.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Hover state, set on MouseEnter and cleared on MouseLeave; each change invalidates so the
        /// highlight follows the pointer.
        /// </summary>
        bool over;

        public VisualNavButton()
        {
            Text = "";
            AutoSize = false;
            MinimumSize = Size.Empty;
            Font = new Font("Segoe UI", 10f);
            Margin = new Padding(7, 2, 7, 2);
            Height = 38;
            MouseEnter += delegate { over = true; Invalidate(); };
            MouseLeave += delegate { over = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole face is drawn here: a white clear, an optional highlight inset 2 px on
            // each side, then the symbol column at x 12 and the caption from x 42.
            e.Graphics.Clear(Color.White);
            if (Selected || over)
            {
                // When a button is both selected and hovered, the selected tint wins.
                using (SolidBrush back = new SolidBrush(Selected ? Color.FromArgb(237, 241, 252) : Color.FromArgb(245, 247, 252)))
                    e.Graphics.FillRectangle(back, 2, 2, Width - 4, Height - 4);
            }
            Color fore = Selected ? Color.FromArgb(64, 92, 172) : Color.FromArgb(84, 101, 132);
            using (Font symbolFont = new Font("Segoe UI Symbol", 12f))
                TextRenderer.DrawText(e.Graphics, Symbol ?? "", symbolFont, new Rectangle(12, 0, 24, Height), fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Caption width is Width minus 42 px of left offset and 10 px of right margin, floored
            // at 10; for example Width 200 gives 148 px, while Width 40 gives 10 instead of -12.
            TextRenderer.DrawText(e.Graphics, Caption ?? "", Font, new Rectangle(42, 0, Math.Max(10, Width - 52), Height), fore, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    internal class WorkspaceSurface : Panel
    {
        public WorkspaceSurface()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Corners outside the rounded path keep the parent's color; without a parent a fixed
            // light gray is used.
            e.Graphics.Clear(Parent == null ? Color.FromArgb(248, 248, 247) : Parent.BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Subtracting 1 keeps the border pen inside the client area, and Math.Max(1) stops a
            // collapsed panel from giving a zero-size rectangle.
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            // The value is the arc bounding-box size passed to AddArc, capped at 18 and at the
            // shorter side; for example a 300x10 panel gives a 299x9 rectangle and a size of 9.
            int radius = Math.Min(18, Math.Min(r.Width, r.Height));
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Four corner arcs run clockwise from the top-left, starting at 180, 270, 0 and 90
                // degrees; CloseFigure joins them with straight edges.
                path.AddArc(r.X, r.Y, radius, radius, 180, 90);
                path.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
                path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();
                using (SolidBrush brush = new SolidBrush(BackColor)) e.Graphics.FillPath(brush, path);
                using (Pen pen = new Pen(Color.FromArgb(226, 230, 239))) e.Graphics.DrawPath(pen, path);
            }
        }
    }

    public class WorkspaceTabs : TabControl
    {
        public Action BeforePageSwitch;
        public Action AfterPageSwitch;
        /// <summary>
        /// True from BeforePageSwitch until AfterPageSwitch runs. It stops a repeated Selecting
        /// from raising Before twice and makes After fire only once for each Before.
        /// </summary>
        bool selectionUpdatePending;

        // Pinned tabs cannot be closed.
        public static bool Pinned(TabPage page)
        {
            // Matching is by exact Text only, so any page whose caption equals one of these
            // strings is pinned.
            return page.Text == "Başlangıç" || page.Text == "Çalışma masası";
        }

        // Owner callback that can veto closing a tab.
        public Func<TabPage, bool> BeforeClose;
        /// <summary>
        /// Receives the page after it has been removed and disposed.
        /// </summary>
        public Action<TabPage> AfterClose;
        public Action AfterLastClosed;
        /// <summary>
        /// The tab under the last mouse-up, used by the context menu and by middle-click; null when
        /// the release was not over any tab.
        /// </summary>
        TabPage contextPage;

        public WorkspaceTabs()
        {
            // Owner-draw routes all tab painting through OnDrawItem.
            DrawMode = TabDrawMode.OwnerDrawFixed;
            ShowToolTips = true;
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripItem close = menu.Items.Add("Sekmeyi kapat (Ctrl+W)");
            close.Click += delegate { ClosePage(contextPage ?? SelectedTab); };
            // The item is enabled only when the last mouse-up landed on a tab that is not pinned.
            menu.Opening += delegate { close.Enabled = contextPage != null && !Pinned(contextPage); };
            ContextMenuStrip = menu;
            Disposed += delegate { menu.Dispose(); };
        }

        /// <summary>
        /// Lets the owner raise a pending AfterPageSwitch now instead of waiting for the posted
        /// call; does nothing when no switch is pending.
        /// </summary>
        public void CompletePendingSelection()
        {
            CompletePageSwitch();
        }

        void CompletePageSwitch()
        {
            // The posted call and any direct call both come through here, and only the first one
            // raises AfterPageSwitch.
            if (!selectionUpdatePending)
                return;
            selectionUpdatePending = false;
            if (AfterPageSwitch != null)
                AfterPageSwitch();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
        }

        protected override void OnSelecting(TabControlCancelEventArgs e)
        {
            // Only the first Selecting of a switch starts the bracket. Without a window handle
            // BeginInvoke could not post, so no bracket is started then.
            if (!selectionUpdatePending && IsHandleCreated && BeforePageSwitch != null)
            {
                BeforePageSwitch();
                selectionUpdatePending = true;
                // AfterPageSwitch is posted to the message queue so it runs after the selection
                // change finishes. If posting throws, the switch completes at once so Before never
                // stays unpaired.
                try { BeginInvoke(new Action(CompletePageSwitch)); }
                catch (InvalidOperationException) { CompletePageSwitch(); }
            }
            // If the base handler or a subscriber throws, AfterPageSwitch still runs before the
            // exception is rethrown.
            try { base.OnSelecting(e); }
            catch
            {
                CompletePageSwitch();
                throw;
            }
            // A cancelled selection also ends the bracket, so Before and After stay paired even
            // when no switch happened.
            if (e.Cancel) CompletePageSwitch();
        }

        protected override void Dispose(bool disposing)
        {
            // A pending AfterPageSwitch is raised during disposal so a Before raised just before
            // it still gets its After.
            if (disposing) CompletePageSwitch();
            base.Dispose(disposing);
        }

        public Rectangle CloseBounds(TabPage page)
        {
            // Null, pinned or foreign pages get Rectangle.Empty, which contains no point, so
            // CloseAt passes over them.
            if (page == null || Pinned(page) || !TabPages.Contains(page)) return Rectangle.Empty;
            var r = GetTabRect(TabPages.IndexOf(page));
            // A 22x22 box ending 3 px inside the tab's right edge and centred vertically, but
            // never closer than 2 px to the top; a 30 px tab puts it 4 px down.
            return new Rectangle(r.Right - 25, r.Top + Math.Max(2, (r.Height - 22) / 2), 22, 22);
        }

        public bool ClosePage(TabPage page)
        {
            // Returns false with no side effects for null, pinned or foreign pages and when
            // BeforeClose vetoes.
            if (page == null || Pinned(page) || !TabPages.Contains(page)) return false;
            if (BeforeClose != null && !BeforeClose(page)) return false;
            TabPage previousSelected = SelectedTab;
            // The index is taken before removal so a neighbour at the same position can be
            // selected afterwards.
            int index = TabPages.IndexOf(page);
            TabPages.Remove(page);
            // Disposal happens before AfterClose, so handlers on the page and its children have
            // already run when the owner is notified.
            page.Dispose();
            Update();
            if (AfterClose != null) AfterClose(page);
            // Another tab that was selected stays selected. Closing the selected tab selects the
            // tab that now holds its index, or else the last tab: closing index 3 of 4 selects
            // Math.Min(3, 2) = 2.
            if (!ReferenceEquals(previousSelected, page) && previousSelected != null && TabPages.Contains(previousSelected))
                SelectedTab = previousSelected;
            else if (TabCount > 0) SelectedIndex = Math.Min(index, TabCount - 1);
            if (TabCount == 0 && AfterLastClosed != null) AfterLastClosed();
            Invalidate();
            return true;
        }

        public bool CloseAt(Point point)
        {
            foreach (TabPage page in TabPages) if (CloseBounds(page).Contains(point)) return ClosePage(page);
            return false;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Recomputed on every mouse-up, whatever the button; it becomes null when the release
            // is not over any tab.
            contextPage = TabPages.Cast<TabPage>().FirstOrDefault(p => GetTabRect(TabPages.IndexOf(p)).Contains(e.Location));
            // A left click closes a tab only inside its close box, while a middle click closes it
            // anywhere on the tab.
            if (e.Button == MouseButtons.Left) CloseAt(e.Location);
            else if (e.Button == MouseButtons.Middle) ClosePage(contextPage);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Both shortcuts are consumed even when the selected tab is pinned and ClosePage
            // refuses.
            if (keyData == (Keys.W | Keys.Control) || keyData == (Keys.F4 | Keys.Control))
            {
                ClosePage(SelectedTab);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= TabCount) return;
            TabPage page = TabPages[e.Index];
            bool on = SelectedIndex == e.Index;
            using (SolidBrush b = new SolidBrush(on ? Color.FromArgb(248, 248, 247) : Color.FromArgb(241, 243, 247)))
                e.Graphics.FillRectangle(b, e.Bounds);
            Rectangle textRect = e.Bounds;
            textRect.Inflate(-8, -2);
            // Reserves the 25 px taken by the close box so long captions get an ellipsis before
            // reaching the glyph.
            if (!Pinned(page)) textRect.Width -= 25;
            TextRenderer.DrawText(e.Graphics, page.Text, Font, textRect, on ? Color.FromArgb(64, 92, 172) : Color.FromArgb(112, 126, 151), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (!Pinned(page))
            {
                Rectangle close = CloseBounds(page);
                using (Pen glyph = new Pen(Color.FromArgb(64, 76, 97), 1.6f))
                {
                    // The cross is inset 7 px on each side of the 22 px box, so each stroke spans
                    // 8 px.
                    e.Graphics.DrawLine(glyph, close.Left + 7, close.Top + 7, close.Right - 7, close.Bottom - 7);
                    e.Graphics.DrawLine(glyph, close.Right - 7, close.Top + 7, close.Left + 7, close.Bottom - 7);
                }
            }
            if (on)
            {
                using (Pen line = new Pen(Color.FromArgb(64, 92, 172), 2))
                    e.Graphics.DrawLine(line, e.Bounds.Left + 8, e.Bounds.Bottom - 2, e.Bounds.Right - 8, e.Bounds.Bottom - 2);
            }
            if (Focused && on) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -3, -3));
        }
    }

    public partial class WorkspacePage : TabPage
    {
        /// <summary>
        /// Excludes a control from draft tracking. The TryGetValue check makes a repeat call
        /// harmless, since Add would throw on a key that is already present.
        /// </summary>
        public static void Ignore(Control control)
        {
            object ignoredValue;
            if (!ignored.TryGetValue(control, out ignoredValue))
                ignored.Add(control, new object());
        }
        /// <summary>
        /// The table is static and holds its keys weakly, so marking a control does not keep it
        /// alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> ignored = new System.Runtime.CompilerServices.ConditionalWeakTable<Control, object>();
        /// <summary>
        /// Baseline value per control, taken on its first Enter or grid edit; controls never
        /// entered have no entry and never count as changed.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Control, string> original = new System.Collections.Generic.Dictionary<Control, string>();
        /// <summary>
        /// Guards against subscribing the same control's events twice.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Control> tracked = new System.Collections.Generic.HashSet<Control>();

        public WorkspacePage(string caption) : base(caption)
        {
            Watch(this);
            ToolTipText = WorkspaceTabs.Pinned(this) ? caption : caption + " — × veya Ctrl+W ile kapat";
        }

        /// <summary>
        /// Returns a comparable snapshot string, or null for controls not tracked: read-only text
        /// boxes, read-only grids and all other types. Numbers use the invariant culture and dates
        /// use ticks, so the string does not depend on display format. Grid rows join with "|" and
        /// cells with "~"; for example rows (a,1) and (b,2) give "a~1|b~2".
        /// </summary>
        static string Value(Control c)
        {
            TextBoxBase text = c as TextBoxBase; if (text != null) return text.ReadOnly ? null : text.Text;
            NumericUpDown num = c as NumericUpDown; if (num != null) return num.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            DateTimePicker date = c as DateTimePicker; if (date != null) return date.Value.Ticks.ToString();
            ComboBox combo = c as ComboBox; if (combo != null) return combo.Text;
            CheckBox check = c as CheckBox; if (check != null) return check.Checked.ToString();
            // The new-row placeholder is skipped, so merely showing it does not alter the
            // snapshot.
            DataGridView grid = c as DataGridView; if (grid != null && !grid.ReadOnly) return string.Join("|", grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("~", r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.Value)))));
            return null;
        }

        void Watch(Control c)
        {
            if (!tracked.Add(c)) return;
            // Controls added later are watched as they arrive, including their subtrees.
            c.ControlAdded += (s, e) => Watch(e.Control);
            // Only the first Enter sets the baseline, so focusing a control again keeps the value
            // it had when first entered.
            c.Enter += delegate { object ignoredValue; if (!ignored.TryGetValue(c, out ignoredValue) && Value(c) != null && !original.ContainsKey(c)) original[c] = Value(c); }; DataGridView grid = c as DataGridView;
            // Grids also take a baseline when a cell edit begins, if Enter has not already set
            // one.
            if (grid != null) grid.CellBeginEdit += delegate { if (!original.ContainsKey(c)) original[c] = Value(c); };
            // Entries are dropped on disposal, so closed pages and removed controls leave nothing
            // behind.
            c.Disposed += delegate { original.Remove(c); tracked.Remove(c); };
            foreach (Control child in c.Controls) Watch(child);
        }

        public bool HasDraftChanges
        {
            get
            {
                // A page is dirty when any live control that is not ignored has a current value
                // different from its baseline; typing a value back to what it was clears the
                // change.
                return original.Any(pair => !pair.Key.IsDisposed && !ignored.TryGetValue(pair.Key, out object ignoredValue)
                    && pair.Value != Value(pair.Key));
            }
        }

        public void AcceptChanges()
        {
            // The keys are copied first because assigning to the dictionary while enumerating its
            // Keys would invalidate the enumerator; disposed controls keep their old baseline.
            foreach (var control in original.Keys.ToArray()) if (!control.IsDisposed) original[control] = Value(control);
        }
    }
}
