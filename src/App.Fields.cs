/*
 * Declares the App form's shared state fields and its native Win32/DWM imports, and adds a helper
 * that builds a temporary-access expiry editor. The helper adds a checkbox, a date-time picker and
 * a spacer to a caller's panel. It returns a function that reads the chosen expiry as UTC, or
 * null, when the caller later invokes it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class App : Form
{
    private TabPage cashierShortcutPage;
    private bool compactLogin;
    private Size rememberedWorkspace;
    private bool workspaceWasMaximized;
    private CustomerDisplayWindow customerDisplay;
    private bool dailySummaryVisible;
    private Action deferredAction;
    private Timer licenseTimer;
    private BusinessData data;
    private Timer navAnimation;
    private TableLayoutPanel frame;
    private Panel navPanel;
    private FlowLayoutPanel rail;
    private Button toggle;
    private TreeView moduleTree;
    private TabControl tabs;
    private TreeView tree;
    private ToolStrip tools;
    private DataGridView grid;
    private NumericUpDown discount;
    private Label sum;
    private bool quickRetailBusy;
    private bool rememberedResumeQueued;
    private string lastRetailReceiptBatch;
    private Action<string, App.PrintProfile> retailReceiptPrintSink;
    private EventHandler saleNavigationListener;
    private TabPage saleNavigationOwner;
    private TabControl saleNavigationTabs;
    private bool compactNavigationMode;
    private bool navigationBeforeCompact;
    private decimal retainedDiscount;
    private Label saleTaxBreakdown;
    private BusinessClient remote;
    private bool networkBusy;
    private PreferenceStore preferenceStore;
    private string preferenceScope;
    private FlowLayoutPanel visualNavigation;
    private TextBox visualMenuSearch;
    private int workspaceVisualDepth;
    private int workspacePageDepth;
    private bool workspacePaintSuppressed;
    private long workspaceViewRevision;

    /// <summary>
    /// Win32 SendMessage sends a message to a window handle and waits for the window to process it
    /// before returning.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
    private static extern bool RedrawWindow(IntPtr window, IntPtr update, IntPtr region, uint flags);

    /// <summary>
    /// DwmSetWindowAttribute takes the attribute value by reference and its size in bytes; it
    /// returns an HRESULT, so zero means success.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Call the returned function only after the user has edited the panel, because it reads the
    /// live control state captured by the closure.
    /// </summary>
    private Func<DateTime?> AccessExpiryFields(FlowLayoutPanel panel, UserInfo target)
    {
        CheckBox enabled = new CheckBox();
        enabled.Text = "Geçici erişim: seçilen tarihte ve saatte kapansın";
        enabled.AutoSize = true;
        // A null target, or one without AccessUntilUtc, starts unchecked.
        enabled.Checked = target != null && target.AccessUntilUtc.HasValue;
        panel.Controls.Add(enabled);

        TurkishDateTimePicker date = new TurkishDateTimePicker();
        date.Width = 280;
        date.Format = DateTimePickerFormat.Custom;
        date.CustomFormat = "dd.MM.yyyy HH:mm";
        date.ShowUpDown = true;
        // The stored expiry is UTC, so it is shown in local time; otherwise the picker defaults to
        // two hours ahead, so 14:00 becomes 16:00.
        date.Value = target != null && target.AccessUntilUtc.HasValue
            ? target.AccessUntilUtc.Value.ToLocalTime()
            : DateTime.Now.AddHours(2d);
        date.Enabled = enabled.Checked;
        panel.Controls.Add(date);

        // Keeps the picker editable only while the checkbox is ticked.
        enabled.CheckedChanged += (sender, e) => date.Enabled = enabled.Checked;
        panel.Controls.Add(L("", 10));
        // When unchecked, this returns null whatever the picker shows; when checked, it converts
        // the picker's local value back to UTC for storage.
        return () => enabled.Checked ? (DateTime?)date.Value.ToUniversalTime() : null;
    }
}
