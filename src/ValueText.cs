using System.Windows.Forms;
/// <summary>Reads any cell, tag or box value as text: null reads as "".</summary>
public static class Duck {
    public static string text(object value) { return System.Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""; }
    public static string text(DataGridViewCell cell) { return cell == null ? "" : text(cell.Value); }
    public static string text(ComboBox box) { return box == null || box.SelectedItem == null ? "" : text(box.SelectedItem); }
    /// <summary>The column's text in the grid's current row ("" with no row).</summary>
    public static string text(DataGridView grid, int column) { return grid.CurrentRow == null ? "" : text(grid.CurrentRow.Cells[column]); }
}
