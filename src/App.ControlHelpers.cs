/*
 * Form helpers: a recursive search for buttons and a two-way link between a zero-rate checkbox and
 * a rate spinner.
 */
using System.Windows.Forms;

partial class App : Form
{
    /// <summary>
    /// Walks depth-first and lazily, yielding each button before its descendants.
    /// </summary>
    System.Collections.Generic.IEnumerable<Button> FindButtons(Control root)
    {
        foreach (Control child in root.Controls)
        {
            Button button = child as Button;
            if (button != null) yield return button;
            foreach (var nested in FindButtons(child)) yield return nested;
        }
    }

    void FixEditableRate(CheckBox zero, NumericUpDown rate)
    {
        // Last positive rate, starting at 1, restored when the checkbox is cleared.
        decimal previous = 1m;
        // Keeps each handler from re-entering through the change event the other one raises.
        bool syncing = false;
        zero.CheckedChanged += delegate
        {
            if (syncing) return;
            syncing = true;
            try
            {
                if (zero.Checked)
                {
                    // Example: with rate 2.5, checking stores 2.5 and sets 0, and unchecking
                    // restores 2.5.
                    if (rate.Value > 0) previous = rate.Value;
                    rate.Value = 0;
                }
                else if (previous > 0) rate.Value = previous;
                else
                {
                    zero.Checked = true;
                    rate.Focus();
                }
            }
            finally { syncing = false; }
        };
        rate.ValueChanged += delegate
        {
            if (syncing) return;
            syncing = true;
            try
            {
                // Typing 0 checks the box, and any positive value unchecks it and becomes the
                // value to restore.
                zero.Checked = rate.Value == 0;
                if (rate.Value > 0) previous = rate.Value;
            }
            finally { syncing = false; }
        };
    }
}
