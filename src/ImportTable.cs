using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>One row of an imported file: its cells in order (Length and Count both give their number).</summary>
public class ImportRow : List<string>
{
    public ImportRow() { }
    public ImportRow(IEnumerable<string> cells) : base(cells) { }
    public int Length { get { return Count; } }
}

/// <summary>
/// A CSV / text file read for import: Rows[0] is the header line, the others the data rows. The
/// separator is the one of ';', ',' and tab that the header line uses most. Broken is set when a
/// quoted cell is not closed.
/// </summary>
public class ImportTable
{
    public List<ImportRow> Rows = new List<ImportRow>();
    /// <summary>Numbers are written 150.50 (Excel / international) instead of 150,50.</summary>
    public bool American;
    public bool Broken;
    [Newtonsoft.Json.JsonIgnore] public List<string> Header { get { return Rows.Count == 0 ? new List<string>() : Rows[0]; } }
    [Newtonsoft.Json.JsonIgnore] public string[] Headers { get { return Header.ToArray(); } }
    [Newtonsoft.Json.JsonIgnore] public int Columns { get { return Header.Count; } }

    /// <summary>Asks for a file and reads it; null when the user cancels.</summary>
    public static ImportTable Open()
    {
        using (var d = new OpenFileDialog { Filter = "CSV / metin|*.csv;*.txt" })
            return d.ShowDialog() == DialogResult.OK ? Read(d.FileName) : null;
    }
    /// <summary>Reads the file; with a separator given, that one is used instead of the header's.</summary>
    public static ImportTable Read(string path, char? separator = null)
    {
        if (new FileInfo(path).Length > 20L * 1024 * 1024) throw new InvalidDataException("Dosya 20 MB sınırını aşıyor.");
        return Parse(Decode(File.ReadAllBytes(path)), separator);
    }
    /// <summary>UTF-8 (with or without BOM); a file that is not valid UTF-8 is read as Turkish Windows text.</summary>
    static string Decode(byte[] bytes)
    {
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1254).GetString(bytes); }
    }
    public static ImportTable Parse(string text, char? separator = null)
    {
        var table = new ImportTable();
        text = text ?? "";
        string first = text.Split('\n')[0];
        char sep = separator ?? new[] { ';', ',', '\t' }.OrderByDescending(c => first.Count(x => x == c)).First();
        var row = new ImportRow(); var cell = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else quoted = false; }
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == sep) { row.Add(cell.ToString().Trim()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString().Trim()); cell.Clear();
                if (row.Any(x => x.Length > 0)) table.Rows.Add(row);
                row = new ImportRow();
            }
            else cell.Append(c);
        }
        if (quoted) table.Broken = true;
        row.Add(cell.ToString().Trim());
        if (row.Any(x => x.Length > 0)) table.Rows.Add(row);
        if (table.Rows.Count == 0) throw new InvalidDataException("Dosyada okunacak satır yok.");
        return table;
    }
}

/// <summary>Brings an imported table to the names that the import reads: known header words become the card field names, empty trailing cells go.</summary>
public static class DispatchTable
{
    static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true))
    {
        { "Ad", "Ad" }, { "Adı", "Ad" }, { "Ürün", "Ad" }, { "Ürün adı", "Ad" }, { "Ünvan", "Ad" }, { "Unvan", "Ad" }, { "Cari", "Ad" },
        { "Barkod", "Barkod" }, { "Fiyat", "Fiyat" }, { "Satış fiyatı", "Fiyat" }, { "Açılış stok", "Açılış stok" }, { "Stok", "Açılış stok" },
        { "KDV", "KDV" }, { "KDV %", "KDV" }, { "KDV dahil", "KDV dahil" }, { "Birim", "Birim" }, { "Kategori", "Kategori" },
        { "Tür", "Tür" }, { "Telefon", "Telefon" }, { "E-posta", "E-posta" }, { "Vergi no", "Vergi no" }, { "Adres", "Adres" }
    };
    public static ImportTable Normalize(ImportTable table)
    {
        var result = new ImportTable { American = table.American, Broken = table.Broken };
        if (table.Rows.Count == 0) return result;
        result.Rows.Add(new ImportRow(table.Header.Select(h => { string key = string.Join(" ", (h ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); return Names.TryGetValue(key, out string name) ? name : key; })));
        int width = result.Columns;
        foreach (var row in table.Rows.Skip(1))
        {
            var cells = row.ToList();
            while (cells.Count > width && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
            result.Rows.Add(new ImportRow(cells));
        }
        return result;
    }
    /// <summary>Each field name mapped to its column, -1 where the file has none.</summary>
    public static Dictionary<string, int> Map(ImportTable table, bool products)
    {
        var fields = products ? new[] { "Ad", "Barkod", "Fiyat", "Açılış stok", "KDV", "KDV dahil", "Birim", "Kategori" } : new[] { "Ad", "Tür", "Telefon", "E-posta", "Vergi no", "Adres" };
        return fields.ToDictionary(f => f, f => table.Header.FindIndex(h => string.Equals(h, f, StringComparison.OrdinalIgnoreCase)));
    }
}

/// <summary>Turns the data rows of an import into new item or party cards on a copy of the data.</summary>
public static class ImportEngine
{
    public static BusinessData Apply(BusinessData current, ImportTable table, Dictionary<string, int> map, bool products, CultureInfo culture)
    {
        var next = WireJson.Clone(current);
        var barcodes = new HashSet<string>(next.Items.Select(x => x.Barcode ?? ""), StringComparer.OrdinalIgnoreCase);
        for (int r = 1; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r]; int line = r + 1;
            Func<string, string> cell = name => map.TryGetValue(name, out int i) && i >= 0 && i < row.Count ? (row[i] ?? "").Trim() : "";
            Func<string, decimal, decimal> number = (name, empty) =>
            {
                string s = cell(name).Replace("₺", "").Replace("%", "").Replace(" ", "");
                if (s.Length == 0) return empty;
                if (!decimal.TryParse(s, NumberStyles.Number, culture, out decimal v)) throw new FormatException(line + ". satır, " + name + ": sayı okunamadı (" + cell(name) + ").");
                return v;
            };
            string cardName = cell("Ad");
            if (cardName.Length == 0 || cardName.Length > 200) throw new ArgumentException(line + ". satır: ad boş olamaz (en çok 200 karakter).");
            if (products)
            {
                string barcode = cell("Barkod");
                if (barcode.Length == 0) throw new ArgumentException(line + ". satır: barkod gerekli.");
                if (!barcodes.Add(barcode)) throw new ArgumentException(line + ". satır: " + barcode + " barkodu zaten kayıtlı veya dosyada tekrar ediyor.");
                decimal price = number("Fiyat", 0), opening = number("Açılış stok", 0), vat = number("KDV", 20);
                if (price < 0 || opening < 0 || vat < 0 || vat > 100) throw new ArgumentException(line + ". satır: fiyat ve açılış stok eksi olamaz; KDV 0 ile 100 arasında olmalı.");
                string included = cell("KDV dahil").ToLower(CultureInfo.GetCultureInfo("tr-TR"));
                string unit = cell("Birim");
                next.Items.Add(new ItemCard { Id = RecordId.ProductFromBarcode(barcode), Name = cardName, Barcode = barcode, Price = price, Opening = opening, VatRate = vat, TaxIncluded = included.Length == 0 || included == "evet" || included == "e" || included == "1" || included == "true", Unit = unit.Length == 0 ? "Adet" : unit, Category = cell("Kategori") });
            }
            else
            {
                string type = cell("Tür");
                next.Parties.Add(new PartyCard { Id = "CR-" + Guid.NewGuid().ToString("N").Substring(0, 8), Name = cardName, Type = type.Length == 0 ? "Müşteri" : type, Phone = cell("Telefon"), Email = cell("E-posta"), TaxNumber = cell("Vergi no"), Address = cell("Adres") });
            }
        }
        return next;
    }
}
