using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>A read-only window that shows nodes as a tree: a TreeNode keeps its children, any other object is shown as its text.</summary>
public sealed class ObjectTreeDialog : Form
{
    public ObjectTreeDialog(string title, IEnumerable<object> nodes)
    {
        Text = title; Size = new Size(760, 560); StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
        var tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        foreach (var n in nodes ?? new List<object>()) tree.Nodes.Add(n as TreeNode ?? new TreeNode(System.Convert.ToString(n)));
        tree.ExpandAll();
        var close = new Button { Text = "Kapat", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.Cancel };
        Controls.Add(tree); Controls.Add(close); CancelButton = close;
    }
}
