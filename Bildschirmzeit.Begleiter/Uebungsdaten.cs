/*
 * Positional records that hold exercise content; each LeseText carries its questions as an array
 * of TextFrage records.
 */
namespace Bildschirmzeit.Begleiter;



record BildWort(string Wort, string Bild, string[] Aehnlich, bool Anlaut = true);
record LueckenSatz(string Satz, string[] Optionen, string Kategorie = "Lückensätze");
record TextFrage(string Frage, string[] Optionen);
record LeseText(string Titel, string Bild, string Text, TextFrage[] Fragen);
