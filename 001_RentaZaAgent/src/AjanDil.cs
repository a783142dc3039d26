using System.Globalization;

namespace RentaZa.Agent;

/// <summary>Ajan pencerelerinin metinleri (Türkçe ve İngilizce). Dil config.Language'dan; boşsa sistem dili.</summary>
public static class AjanDil
{
    /// <summary>"tr", "en" ya da "" (sistem dili).</summary>
    public static string Dil { get; set; } = "";

    private static bool Turkce => Dil.Length > 0
        ? string.Equals(Dil, "tr", StringComparison.OrdinalIgnoreCase)
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";

    public static string T(string key, params object[] args)
    {
        var tablo = Turkce ? Tr : En;
        if (!tablo.TryGetValue(key, out var metin)) return key;
        return args.Length > 0 ? string.Format(metin, args) : metin;
    }

    private static readonly Dictionary<string, string> Tr = new()
    {
        ["Chat_Title"] = "RentaZa Sohbet",
        ["Privacy_Connected"] = "{0} bağlı",
        ["Chat_Header"] = "Uzak bağlantı sohbeti",
        ["Chat_Send"] = "Gönder",
        ["Chat_Peer"] = "Karşı taraf",
        ["Elev_Title"] = "RentaZa — Yönetici yetkisi",
        ["Elev_Header"] = "Uzak kullanıcı bir pencereyi kullanamıyor",
        ["Elev_HeaderManual"] = "Uzak kullanıcı yönetici yetkisi istiyor",
        ["Elev_WindowGeneric"] = "Öndeki pencere yönetici yetkisiyle çalışıyor.",
        ["Elev_WindowNamed"] = "\"{0}\" yönetici yetkisiyle çalışıyor.",
        ["Elev_Body"] = "{0}\n\nBağlı kullanıcının bu pencereyi kullanabilmesi için RentaZa'ya yönetici yetkisi verilsin mi?",
        ["Elev_BodyManual"] = "Bağlı kullanıcı, yönetici yetkisi gereken pencereleri kullanabilmek için RentaZa'ya yönetici yetkisi verilmesini istiyor.\n\nİzin veriyor musunuz?",
        ["Elev_Yes"] = "Evet, yetki ver",
        ["Elev_No"] = "Hayır",
        ["Onay_Title"] = "RentaZa — Bağlantı isteği",
        ["Onay_Body"] = "{0} bu bilgisayara bağlanmak istiyor.",
        ["Onay_Accept"] = "Kabul et",
        ["Onay_Reject"] = "Reddet",
        ["Ft_Title"] = "RentaZa Dosya Aktarımı",
        ["Ft_Header"] = "Dosya aktarımları",
        ["Ft_Sub_Idle"] = "Bekleyen aktarım yok",
        ["Ft_Batch"] = "{0} / {1} dosya · {2} / {3}",
        ["Ft_BatchDone"] = "{0} dosya tamamlandı · {1}",
        ["Ft_Cancel"] = "İptal",
        ["Ft_Cancelling"] = "İptal ediliyor…",
        ["Ft_Pause"] = "Beklet",
        ["Ft_Resume"] = "Devam et",
        ["Ft_Paused"] = "Bekletildi",
        ["Ft_Done"] = "Tamamlandı",
        ["Ft_Failed"] = "Başarısız",
        ["Ft_Remaining"] = "{0} kaldı",
        ["Ft_Minimize"] = "Küçült",
        ["Ft_ShowList"] = "Listeyi göster",
    };

    private static readonly Dictionary<string, string> En = new()
    {
        ["Chat_Title"] = "RentaZa Chat",
        ["Privacy_Connected"] = "{0} is connected",
        ["Chat_Header"] = "Remote session chat",
        ["Chat_Send"] = "Send",
        ["Chat_Peer"] = "Remote user",
        ["Elev_Title"] = "RentaZa — Administrator rights",
        ["Elev_Header"] = "The remote user cannot use a window",
        ["Elev_HeaderManual"] = "The remote user asks for administrator rights",
        ["Elev_WindowGeneric"] = "The window in front runs with administrator rights.",
        ["Elev_WindowNamed"] = "\"{0}\" runs with administrator rights.",
        ["Elev_Body"] = "{0}\n\nGive RentaZa administrator rights so the connected user can use this window?",
        ["Elev_BodyManual"] = "The connected user asks that RentaZa be given administrator rights to use windows that need them.\n\nDo you allow it?",
        ["Elev_Yes"] = "Yes, allow",
        ["Elev_No"] = "No",
        ["Onay_Title"] = "RentaZa — Connection request",
        ["Onay_Body"] = "{0} wants to connect to this computer.",
        ["Onay_Accept"] = "Accept",
        ["Onay_Reject"] = "Reject",
        ["Ft_Title"] = "RentaZa File Transfer",
        ["Ft_Header"] = "File transfers",
        ["Ft_Sub_Idle"] = "No transfers waiting",
        ["Ft_Batch"] = "{0} of {1} files · {2} / {3}",
        ["Ft_BatchDone"] = "{0} files done · {1}",
        ["Ft_Cancel"] = "Cancel",
        ["Ft_Cancelling"] = "Cancelling…",
        ["Ft_Pause"] = "Pause",
        ["Ft_Resume"] = "Resume",
        ["Ft_Paused"] = "Paused",
        ["Ft_Done"] = "Done",
        ["Ft_Failed"] = "Failed",
        ["Ft_Remaining"] = "{0} left",
        ["Ft_Minimize"] = "Minimize",
        ["Ft_ShowList"] = "Show list",
    };
}
