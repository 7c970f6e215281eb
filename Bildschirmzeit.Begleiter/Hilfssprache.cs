namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Eine Zeile in der Hilfssprache des Kindes (LernStand.Hilfssprache, z. B. "tr") unter der Rückmeldung:
/// richtig, fast richtig, zu schnell geraten, laut vorlesen. Arabisch und Persisch laufen von rechts nach links.
/// </summary>
internal static class Hilfssprache
{
    private static readonly Dictionary<string, Dictionary<string, string>> Texte = new()
    {
        ["en"] = new() { ["gut"] = "Correct! Well done.", ["fast"] = "Not quite – look at the right answer.", ["langsam"] = "Slow down and read carefully – guessing does not count.", ["laut"] = "Read the sentence out loud." },
        ["tr"] = new() { ["gut"] = "Doğru! Aferin.", ["fast"] = "Tam değil – doğru cevaba bak.", ["langsam"] = "Yavaş ol ve dikkatle oku – tahmin sayılmaz.", ["laut"] = "Cümleyi sesli oku." },
        ["ar"] = new() { ["gut"] = "صحيح! أحسنت.", ["fast"] = "ليس تمامًا – انظر إلى الإجابة الصحيحة.", ["langsam"] = "على مهلك واقرأ بانتباه – التخمين لا يُحتسب.", ["laut"] = "اقرأ الجملة بصوت عالٍ." },
        ["fa"] = new() { ["gut"] = "درست است! آفرین.", ["fast"] = "نه کاملاً – به جواب درست نگاه کن.", ["langsam"] = "آرام باش و با دقت بخوان – حدس زدن حساب نمی‌شود.", ["laut"] = "جمله را بلند بخوان." },
        ["uk"] = new() { ["gut"] = "Правильно! Молодець.", ["fast"] = "Не зовсім – подивись на правильну відповідь.", ["langsam"] = "Повільніше, читай уважно – вгадування не рахується.", ["laut"] = "Прочитай речення вголос." },
        ["ru"] = new() { ["gut"] = "Правильно! Молодец.", ["fast"] = "Не совсем – посмотри на правильный ответ.", ["langsam"] = "Не спеши, читай внимательно – угадывание не считается.", ["laut"] = "Прочитай предложение вслух." },
        ["pl"] = new() { ["gut"] = "Dobrze! Brawo.", ["fast"] = "Nie całkiem – spójrz na poprawną odpowiedź.", ["langsam"] = "Powoli, czytaj uważnie – zgadywanie się nie liczy.", ["laut"] = "Przeczytaj zdanie na głos." }
    };

    /// <summary>Welcher Hilfstext zu einer Rückmeldung passt (null = keiner).</summary>
    public static string? SchluesselFuer(string text, string? art) =>
        text.Length == 0 ? null
        : text.StartsWith("Langsam") ? "langsam"
        : text.StartsWith("Lies") ? "laut"
        : art is "gut" or "fast" ? art : null;

    public static (string Text, bool Rtl)? Text(string? sprache, string? schluessel) =>
        sprache != null && schluessel != null && Texte.TryGetValue(sprache.ToLowerInvariant(), out var texte)
        && texte.TryGetValue(schluessel, out var text)
            ? (text, sprache.ToLowerInvariant() is "ar" or "fa") : null;
}
