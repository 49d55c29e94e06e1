using System.Windows.Forms;

/// <summary>A notice that tells the user what to do next: a title, a short heading and the explanation.</summary>
public sealed class TextPrompt
{
    readonly string title, heading, text;
    public TextPrompt(string title, string heading, string text) { this.title = title; this.heading = heading; this.text = text; }
    public DialogResult Show(IWin32Window owner) { return MessageBox.Show(owner, heading + "\n\n" + text, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
}
