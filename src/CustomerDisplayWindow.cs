/*
 * Builds a customer-facing snapshot of the cart and shows it on a second window.
 * CustomerBasketView.Create turns each CartLine into a caption and a gross amount computed through
 * TaxMath, and adds every gross into Total. CustomerDisplayWindow.UpdateBasket then replaces all
 * list rows and the total label from whatever view it is given, formatted with Turkish culture.
 * The window keeps no basket state of its own, so every call fully redraws it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>What the customer sees of the basket: one text a line with its amount, and the total to pay.</summary>
public sealed class CustomerBasketView
{
    public List<KeyValuePair<string, decimal>> Lines = new List<KeyValuePair<string, decimal>>();
    public decimal Discount, Total;

    public static CustomerBasketView Create(IEnumerable<CartLine> lines, Func<string, string> describe, decimal discount)
    {
        var view = new CustomerBasketView { Discount = discount };
        // A null sequence gives an empty view with Total 0.
        foreach (CartLine l in lines ?? Enumerable.Empty<CartLine>())
        {
            // Every line is passed the same discount value. Total is therefore the sum of the
            // per-line gross amounts, and Discount is carried along only for display.
            decimal gross = TaxMath.Calculate(l.Qty * l.Price, discount, l.VatRate, l.TaxIncluded).Gross;
            // The quantity format "0.###" drops trailing zeros, so 2 shows as "2" and 1.5 as "1,5"
            // in tr-TR. N2 prints a price of 1234.5 as "1.234,50".
            view.Lines.Add(new KeyValuePair<string, decimal>(describe(l.Item) + "  " + l.Qty.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR")) + " x " + l.Price.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")), gross));
            view.Total += gross;
        }
        return view;
    }
}

/// <summary>The second screen turned to the customer. It only mirrors the basket; nothing is entered here.</summary>
public sealed class CustomerDisplayWindow : Form
{
    readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, Font = new Font("Segoe UI", 18) };
    readonly Label total = new Label { Dock = DockStyle.Bottom, Height = 90, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI Semibold", 32), ForeColor = Color.White, BackColor = Color.FromArgb(30, 40, 61), Padding = new Padding(0, 0, 24, 0) };

    public CustomerDisplayWindow()
    {
        Text = "Müşteri ekranı"; Size = new Size(900, 600); BackColor = Color.White; ShowInTaskbar = false;
        list.Columns.Add("", 600); list.Columns.Add("", 220, HorizontalAlignment.Right);
        Controls.Add(list); Controls.Add(total);
        // Shows an empty view first, so the label reads "Toplam 0,00 ₺" before any basket arrives.
        UpdateBasket(new CustomerBasketView());
    }

    public void UpdateBasket(CustomerBasketView view)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Redraw is suspended while every row is cleared and re-added, which avoids flicker on
        // each update.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var line in view.Lines) list.Items.Add(new ListViewItem(new[] { line.Key, line.Value.ToString("N2", tr) + " ₺" }));
        list.EndUpdate();
        // The discount prefix appears only when Discount > 0. With "0.##", a discount of 10 shows
        // as "%10" and 12.5 as "%12,5".
        total.Text = (view.Discount > 0 ? "İndirim %" + view.Discount.ToString("0.##", tr) + " · " : "") + "Toplam " + view.Total.ToString("N2", tr) + " ₺";
    }
}
