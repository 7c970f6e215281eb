namespace Bildschirmzeit.Begleiter;

/// <summary>Eine Aufgabe auf der Lernseite. Art "wahl" (Optionen antippen) oder "laut" (Text vorlesen);
/// Vorlesen ist der Text für die Stimme, Svg ein selbst gezeichnetes Bild (z. B. die Uhr),
/// Sprache die Sprache der Stimme (null = Deutsch). Die Seite liest die Eigenschaften unter diesen Namen.</summary>
internal record LeseAufgabe(string Art, string? Bild, string? Titel, string? Text, string Frage, string[] Optionen,
    int Richtig, string Kategorie, string Vorlesen, bool OptionenSindBilder = false, string? Erklaerung = null,
    string? Svg = null, string? Sprache = null);
