using System;
using System.Linq;
/// <summary>Ids of new records. A product's id is "ST-" and its barcode's letters and digits, with a short random tail so two cards of one barcode stay apart.</summary>
public static class RecordId{public static string ProductFromBarcode(string barcode){string core=new string((barcode??"").Trim().Where(char.IsLetterOrDigit).ToArray());if(core.Length==0)throw new ArgumentException("Barkod gerekli.");return "ST-"+(core.Length>24?core.Substring(0,24):core)+"-"+Guid.NewGuid().ToString("N").Substring(0,4).ToUpperInvariant();}}
