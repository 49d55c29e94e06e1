/*
 * Holds a fixed, in-memory list of help topics, each with an id, a section, a title, match words
 * and numbered steps. Search filters that list by a guide code or by words typed by the user.
 * Explain turns one topic into display text. Topics is built once, through the T helper, when the
 * class is first used. Nothing changes it after that, so every call sees the same topics in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The step-by-step guide that works without internet: its topics, found by a guide code, by the
/// beginnings of the words of a title or section, or by the words of an error message.
/// </summary>
public static class OfflineGuidance
{
    /// <summary>
    /// Builds one topic from a comma-separated match list. The list is split on commas, pieces
    /// between two adjacent commas are dropped, and every kept piece is trimmed. For example, "yıl
    /// sonu, zekât, zekat" becomes "yıl sonu", "zekât" and "zekat"; the space inside "yıl sonu"
    /// stays.
    /// </summary>
    static GuidanceTopic T(string id, string section, string title, string matches, params string[] steps)
    {
        return new GuidanceTopic { Id = id, Section = section, Title = title, Matches = matches.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray(), Steps = steps };
    }

    /// <summary>
    /// Search returns topics in the order of this array, so the order here is the order the user
    /// sees. The id strings are what an exact guide-code search compares against.
    /// </summary>
    static readonly GuidanceTopic[] Topics =
    {
        T("BASLANGIC-01", "Başlangıç", "İlk satışa giden yol", "başlangıç, ilk, kurulum, satış",
            "Yönetim > İşletme ve hesap tanımları'nda işletme adını, kasa, banka ve POS hesaplarını kontrol edin.",
            "Stok ve ürünler'de Yeni ürün ile ürünü ad, barkod, fiyat ve KDV oranıyla kaydedin.",
            "Cari hesaplar'da müşteriyi ekleyin; peşin satışta müşteri seçmeden devam edebilirsiniz.",
            "Barkodlu satış'ta barkodu okutun, sepeti kontrol edin ve ödemeyi (nakit, kart veya veresiye) kaydedin."),
        T("MENU-01", "Başlangıç", "Menü ve ekranlar arasında gezinme", "menü, gezinme, arama, sekme",
            "Soldaki çalışma alanından ekranı seçin; gruplar tıklanınca açılır.",
            "Üst çubuktaki 'Menü veya işlem ara' kutusuna ekran adının başını yazın; eşleşen düğmeler kalır.",
            "Açılan her ekran bir sekmede kalır; 'Yenile' açık sekmeyi güncel verilerle yeniden açar, 'Sekmeyi kapat' kapatır."),
        T("SATIS-01", "Satış", "Barkodlu satış ve ödeme", "barkod, sepet, ödeme, tahsilat, kart, nakit",
            "Barkodu okutun veya ürün adını yazıp Enter'a basın; aynı ürün yeniden okutulunca miktar artar.",
            "Miktarı ve satır fiyatını sepette kontrol edin.",
            "Ödemede nakit ve kart tutarlarını girin; eksik kalan tutar yalnız seçilen müşteriye veresiye yazılır.",
            "Kaydettikten sonra stok düşer, tahsilat kasaya veya POS hesabına işlenir."),
        T("STOK-01", "Hata", "Stok yetersiz", "stok, yetersiz, miktar",
            "Stok ve ürünler'de ürünün depodaki miktarını kontrol edin.",
            "Eksik mal için Satın alma belgeleri ile alış kaydı girin veya yönetici sayımla stoku düzeltsin.",
            "Miktarı stok kadar azaltıp işlemi yeniden deneyin."),
        T("YETKI-01", "Güvenlik", "Bu işlem için yetkiniz yok", "yetki, yönetici, izin, rol",
            "İşlem kullanıcınızın rolüne kapalı; kayıtlar değiştirilmedi.",
            "Yöneticinizden işlemi yapmasını veya rolünüzü değiştirmesini isteyin."),
        T("DONEM-01", "Hata", "Dönem kilitli", "dönem, kilit, kilitli",
            "Kilitli tarihe kayıt ve iptal yapılamaz.",
            "İşlemi açık bir tarihle girin ya da yönetici Dönem kilidi ekranında gerekçe yazarak son kilidi açsın."),
        T("BEKLEYEN-01", "Dikkat", "Sonucu belirsiz (bekleyen) işlem", "bekleyen, belirsiz, doğrula, sunucu, bağlantı",
            "Aynı işlemi yeniden girmeyin.",
            "Araç çubuğundan 'İşlemi doğrula'yı açın; sunucu işlemin kaydedilip kaydedilmediğini söyler.",
            "Kaydedilmediyse işlemi güncel verilerle yeniden hazırlayın."),
        T("KDV-01", "Finans", "KDV hesaplama", "kdv, vergi, matrah, oran",
            "Finans ve muhasebe > KDV hesaplama'yı açın.",
            "Tutarı, ürüne uygun KDV oranını ve varsa indirim yüzdesini yazın; tutar türünü (KDV hariç / KDV dahil) seçin.",
            "Ara toplam, indirim, KDV ve genel toplam yazdıkça yeniden hesaplanır."),
        T("YAZICI-01", "Cihaz", "Yazıcı ve kâğıt seçimi", "yazıcı, kağıt, kâğıt, fiş, etiket, termal, cihaz",
            "Yönetim > Cihaz ayarları'nı açın.",
            "Belge türünü, yazıcıyı, kâğıdı ve yönü seçin; özel ölçüde eni ve boyu mm olarak girin.",
            "Seçim bu bilgisayarda ve kullanıcı hesabınızda saklanır; program yeniden açıldığında aynı kalır."),
        T("YEDEK-01", "Güvenlik", "Yedekleme ve geri yükleme", "yedek, yedekleme, geri, yükleme",
            "Yönetim > Otomatik yedek ile yedeğin yerini ve sayısını ayarlayın.",
            "Geri yüklemeden önce özet ekranındaki kart ve hareket sayılarını karşılaştırın.",
            "Geri yükleme yönetici yetkisi ister; geri yüklenen veri mevcut kayıtların yerine geçer."),
        T("AKTARIM-01", "Aktarım", "Excel / CSV ile kart aktarımı", "excel, csv, aktarım, şablon, içe",
            "Boş şablonu kaydedip başlıkları koruyarak satırları doldurun (UTF-8, noktalı virgül).",
            "Dosyayı seçin, sayı biçimini (150,50 veya 150.50) belirleyin.",
            "Özet ekranında eklenecek kartları kontrol edip onaylayın; mevcut kartlar değiştirilmez."),
        T("TERAZI-01", "Cihaz", "Canlı terazi bağlantısı", "terazi, com, tcp, tartım, ağırlık",
            "Terazi barkod ayarları > Canlı terazi bağlantısı'nı açın.",
            "USB/seri terazide COM, ağ terazisinde TCP seçin; baud, veri biti, parite ve dur biti terazininkiyle aynı olmalı.",
            "Veri profili terazinin çıkışına uymalı (ST, SICS veya Otomatik).",
            "Bağlan'a basın; ağırlık 'kararlı' görünmeden satıra uygulanmaz."),
        T("KAPASITE-01", "Üretim", "Üretim kapasite planı", "kapasite, iş merkezi, takvim, senaryo",
            "İş emirlerini seçip tahmini dakikalarını girin.",
            "Günlük dakika, hafta sonu ve takvim istisnalarını ayarlayın.",
            "Senaryoyu kaydedip daha sonra aynı işletmede açabilirsiniz; senaryo iş emri kaydı değildir."),
        T("PORTAL-01", "Servis", "Müşteri servis takip portalı", "portal, takip, bağlantı, müşteri, servis",
            "Portal ayarını yönetici, sunucuya bağlı oturumda yapar.",
            "Portal adresini ve özel yönetim anahtarını girin; ilk kurulumda parolanız ve varsa MFA kodu gerekir.",
            "Servis kaydından müşteriye süreli takip bağlantısı ve PIN oluşturun."),
        T("YILSONU-01", "Finans", "Yıl sonu ve zekât hesabı", "yıl sonu, zekât, zekat",
            "Raporlar veya Günlük işletme özeti'nden Yıl sonu ve zekât'ı açın.",
            "Nakit, banka, alacak ve stok değerlerini kontrol edin; elle eklenen kalemleri işaretleyin.",
            "Hesap bilgi amaçlıdır; kayıtları değiştirmez."),
    };

    /// <summary>All topics for an empty text; else those whose code is the text or whose words all begin with the text's words.</summary>
    public static List<GuidanceTopic> Search(string text)
    {
        // A null text is treated as empty, and surrounding spaces are removed, so a text of only
        // spaces lists every topic.
        text = (text ?? "").Trim();
        // ToList returns a new list on each call, so a caller can sort or remove items without
        // changing the array. The topic objects themselves are still shared.
        if (text.Length == 0) return Topics.ToList();
        // An exact id match is tested separately and ignores case, so typing "kdv-01" finds KDV-01
        // whatever PrefixSearch does with the hyphen. Otherwise the text is checked against one
        // string that joins the id, title, section and match words with spaces, so the typed words
        // can come from any of these fields. A null Matches counts as no match words.
        return Topics.Where(t => string.Equals(t.Id, text, StringComparison.OrdinalIgnoreCase)
            || PrefixSearch.Matches(t.Id + " " + t.Title + " " + t.Section + " " + string.Join(" ", t.Matches ?? new string[0]), text)).ToList();
    }

    /// <summary>The title, then the steps numbered.</summary>
    public static string Explain(GuidanceTopic topic)
    {
        // The output is the title, then each step on its own paragraph, numbered from 1. For two
        // steps A and B it is "Title\r\n\r\n1. A\r\n\r\n2. B", with no trailing newline.
        var b = new StringBuilder();
        b.Append(topic.Title);
        // A topic with null Steps yields just its title.
        var steps = topic.Steps ?? new string[0];
        for (int i = 0; i < steps.Length; i++) b.Append("\r\n\r\n").Append(i + 1).Append(". ").Append(steps[i]);
        return b.ToString();
    }
}
