using System.Windows.Forms;

namespace SysaNix
{
    public partial class WorkspacePage
    {
        /// <summary>Closes the page through its tab strip, so the strip's close rules (pinned pages, BeforeClose) apply.</summary>
        public bool Close()
        {
            var tabs = Parent as WorkspaceTabs;
            if (tabs != null) return tabs.ClosePage(this);
            if (Parent is TabControl) { Parent.Controls.Remove(this); Dispose(); return true; }
            return false;
        }
    }
}
