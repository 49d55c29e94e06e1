using System;
using System.Windows.Forms;
/// <summary>
/// The barcode box of sale and document pages: a reader types the code and ends it with Enter or Tab,
/// which submits it instead of moving on.
/// </summary>
public class BarcodeInput : TextBox {
 public event EventHandler Submitted;
 public event EventHandler ScanCompleted;
 public BarcodeInput() { Width = 280; }
 public void Submit() { var s = Submitted; if (s != null) s(this, EventArgs.Empty); var c = ScanCompleted; if (c != null) c(this, EventArgs.Empty); }
 public void FocusCodeInput() { Focus(); SelectAll(); }
 protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Tab || base.IsInputKey(keyData); }
 protected override void OnKeyDown(KeyEventArgs e) {
  if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab && !e.Shift) { e.Handled = e.SuppressKeyPress = true; Submit(); return; }
  base.OnKeyDown(e);
 }
}
