using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

/// <summary>The members of the business data that the server, backups and the cost analysis read.</summary>
public partial class BusinessData
{
    /// <summary>The production entry types that move stock: in with Üretim girişi, out with the others.</summary>
    public static readonly IReadOnlyList<string> ProductionTypes = new[] { "Üretim girişi", "Üretim sarfı", "Üretim firesi" };

    /// <summary>The technical service cards under the name the service pages use.</summary>
    [JsonIgnore, ScriptIgnore] public List<ServiceCard> ServiceCards { get { return Services; } }

    /// <summary>Reads a business file; a file that is not there yet gives the trial area's first data.</summary>
    public static BusinessData Load(string path)
    {
        if (!File.Exists(path)) return Seed();
        var d = WireJson.Decode<BusinessData>(File.ReadAllText(path, System.Text.Encoding.UTF8));
        if (d == null) throw new InvalidDataException("İşletme kaydı okunamadı.");
        return d;
    }

    /// <summary>
    /// The unit cost that the product card states: its purchase price without VAT, or null when no
    /// purchase cost was entered on the card.
    /// </summary>
    public static decimal? ProductUnitCost(ItemCard p)
    {
        if (p == null || !p.PurchaseCostEntered) return null;
        decimal net = p.PurchaseTaxIncluded ? p.PurchasePrice / (1m + p.PurchaseVatRate / 100m) : p.PurchasePrice;
        return Math.Round(net, 4, MidpointRounding.AwayFromZero);
    }
}
