using System.Globalization;

namespace Galnenex.Agent.UI.Localization;

/// <summary>
/// The tray app's strings. The English text is the key itself, so a key without a translation,
/// such as a message that comes from the server, still reads in English.
/// </summary>
public static class Loc
{
    /// <summary>The language the strings are shown in; set once at startup by <see cref="Use"/>.</summary>
    public static UiLanguage Language { get; private set; } = UiLanguage.English;

    /// <summary>Formats numbers and times in the shown language.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Chooses the language for this process. Both cultures default to the current thread's: the
    /// display language decides what Automatic means, and the regional format is kept when it
    /// belongs to the same language (en-GB stays en-GB), otherwise the language's own is used.
    /// </summary>
    public static void Use(UiLanguage language, CultureInfo? uiCulture, CultureInfo? formatCulture)
    {
        Language = Resolve(language, uiCulture ?? CultureInfo.CurrentUICulture);
        var format = formatCulture ?? CultureInfo.CurrentCulture;
        Culture = format.TwoLetterISOLanguageName == Code(Language)
            ? format
            : CultureInfo.GetCultureInfo(Language == UiLanguage.Turkish ? "tr-TR" : "en-US");
    }

    /// <summary>The language actually shown for a choice: Automatic becomes English or Turkish.</summary>
    public static UiLanguage Resolve(UiLanguage language, CultureInfo uiCulture) => language switch
    {
        UiLanguage.Automatic => uiCulture.TwoLetterISOLanguageName == "tr" ? UiLanguage.Turkish : UiLanguage.English,
        _ => language,
    };

    /// <summary>
    /// The text for a key in the shown language, with each <c>{name}</c> replaced by its value
    /// formatted in <see cref="Culture"/>.
    /// </summary>
    public static string T(string key, params (string Name, object Value)[] arguments)
    {
        var text = Language == UiLanguage.Turkish && Turkish.TryGetValue(key, out var translated) ? translated : key;
        foreach (var (name, value) in arguments)
        {
            text = text.Replace("{" + name + "}", Convert.ToString(value, Culture), StringComparison.Ordinal);
        }

        return text;
    }

    private static string Code(UiLanguage language) => language == UiLanguage.Turkish ? "tr" : "en";

    private static readonly Dictionary<string, string> Turkish = new(StringComparer.Ordinal)
    {
        ["1 step"] = "1 adım",
        ["All commands finished"] = "Tüm komutlar tamamlandı",
        ["Ask your administrator. It is stored encrypted for your Windows account."] = "Yöneticinize sorun. Windows hesabınız için şifrelenerek saklanır.",
        ["Ask your administrator. It is stored encrypted on this machine."] = "Yöneticinize sorun. Bu makinede şifrelenerek saklanır.",
        ["Automatic (Windows language)"] = "Otomatik (Windows dili)",
        ["Cancel"] = "İptal",
        ["Cancel capture"] = "Yakalamayı iptal et",
        ["Cancel the capture?"] = "Yakalama iptal edilsin mi?",
        ["Completed"] = "Tamamlandı",
        ["Connected"] = "Bağlandı",
        ["Connected to {server}, but an administrator has to approve this agent (Administration → Agents in the web app) before it runs tasks."] =
            "{server} sunucusuna bağlanıldı; ancak bu ajanın görev çalıştırabilmesi için bir yöneticinin onu onaylaması gerekiyor (web uygulamasında Administration → Agents).",
        ["Connecting…"] = "Bağlanıyor…",
        ["Disconnected"] = "Bağlantı kesildi",
        ["Disconnected · retrying {when}"] = "Bağlantı kesildi · {when} yeniden denenecek",
        ["Enter an agent name (at most 100 characters)"] = "Bir ajan adı girin (en fazla 100 karakter)",
        ["Enter the registration token"] = "Kayıt belirtecini girin",
        ["Enter the server address, e.g. {example}"] = "Sunucu adresini girin, ör. {example}",
        ["Exit"] = "Çıkış",
        ["Failed"] = "Başarısız",
        ["Keep capturing"] = "Yakalamaya devam et",
        ["Line {line} of {total}"] = "Satır {line} / {total}",
        ["Logs"] = "Günlükler",
        ["Melvedex: click the point for the mouse action"] = "Melvedex: fare eylemi için noktaya tıklayın",
        ["No"] = "Hayır",
        ["Not configured"] = "Yapılandırılmadı",
        ["Nothing has been captured yet. Are you sure you want to cancel the capture?"] = "Henüz hiçbir şey yakalanmadı. Yakalamayı iptal etmek istediğinizden emin misiniz?",
        ["OK"] = "Tamam",
        ["Only an administrator can change this machine's settings."] = "Bu makinenin ayarlarını yalnızca bir yönetici değiştirebilir.",
        ["Open"] = "Aç",
        ["Paste the server's AGENT_REGISTRATION_TOKEN"] = "Sunucunun AGENT_REGISTRATION_TOKEN değerini yapıştırın",
        ["Pause"] = "Duraklat",
        ["Paused"] = "Duraklatıldı",
        ["Ready to run tasks from {server}"] = "{server} sunucusundan görev çalıştırmaya hazır",
        ["Reconnecting… (attempt {attempt})"] = "Yeniden bağlanıyor… (deneme {attempt})",
        ["Recording"] = "Kaydediliyor",
        ["Refused by the server"] = "Sunucu tarafından reddedildi",
        ["Run"] = "Devam et",
        ["Running"] = "Çalışıyor",
        ["Saved (leave empty to keep it)"] = "Kayıtlı (korumak için boş bırakın)",
        ["Settings"] = "Ayarlar",
        ["Starting…"] = "Başlatılıyor…",
        ["Stop"] = "Durdur",
        ["Stopped"] = "Durduruldu",
        ["The language could not be saved: {reason}"] = "Dil kaydedilemedi: {reason}",
        ["The task was stopped"] = "Görev durduruldu",
        ["These settings apply to every user of this machine. It is set up as an unattended robot: Windows signs in automatically and the agent is always kept running."] =
            "Bu ayarlar bu makinenin tüm kullanıcıları için geçerlidir. Makine gözetimsiz robot olarak kurulu: Windows kendiliğinden oturum açar ve ajan hep çalışır tutulur.",
        ["These settings apply to every user of this machine. The Melvedex Agent service starts the agent when someone signs in."] =
            "Bu ayarlar bu makinenin tüm kullanıcıları için geçerlidir. Biri oturum açtığında ajanı Melvedex Agent hizmeti başlatır.",
        ["Trying again {when}."] = "{when} yeniden denenecek.",
        ["Waiting for approval"] = "Onay bekleniyor",
        ["Yes"] = "Evet",
        ["in {seconds} s"] = "{seconds} sn sonra",
        ["now"] = "şimdi",
        ["{count} steps"] = "{count} adım",
        ["{minutes} min {seconds} s"] = "{minutes} dk {seconds} sn",
        ["{minutes}:{seconds} min"] = "{minutes}:{seconds} dk",
        ["{seconds} s"] = "{seconds} sn",
        ["{total} lines"] = "{total} satır",
    };
}
