using System.Windows.Forms;
/// <summary>Reads any cell, tag or box value as text: null reads as "".</summary>
public static class ValueText {
    public static string Of(object value) { return System.Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""; }
    public static string Of(DataGridViewCell cell) { return cell == null ? "" : Of(cell.Value); }
    public static string Of(ComboBox box) { return box == null || box.SelectedItem == null ? "" : Of(box.SelectedItem); }
    /// <summary>The column's text in the grid's current row ("" with no row).</summary>
    public static string Of(DataGridView grid, int column) { return grid.CurrentRow == null ? "" : Of(grid.CurrentRow.Cells[column]); }
}
