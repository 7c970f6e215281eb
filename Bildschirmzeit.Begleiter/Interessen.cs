/*
 * Decides whether a text touches any of a child's interests: each interest key maps to word
 * fragments, and a text matches when it contains one of them.
 */
namespace Bildschirmzeit.Begleiter;

internal static class Interessen
{
	private static readonly Dictionary<string, string[]> Stichwoerter = new()
	{
		["tiere"] = ["Hund", "Katze", "Zoo", "Bauernhof", "Igel", "Kuh", "Tier", "Pony", "Pferd"],
		["pferde"] = ["Pferd", "Pony", "Reit"],
		["sport"] = ["Fußball", "Ball", "Sport", "Fahrrad", "schwimm"],
		["natur"] = ["Garten", "Blume", "Baum", "Wald", "Regen", "Schnee", "Igel"],
		["weltraum"] = ["Rakete", "Mond", "Stern", "Planet", "Weltraum"],
		["dinos"] = ["Dino"],
		["technik"] = ["Roboter", "Experiment", "Technik", "gebaut"],
		["buecher"] = ["Buch", "Bibliothek", "Geschichte", "liest"],
		["kochen"] = ["Kuchen", "backt", "backen", "Geburtstag", "Obst"],
		["musik"] = ["Musik", "Lied", "singt", "singen"],
		["malen"] = ["malt", "malen", "Bild", "bastel", "Drachen"],
		["fahrzeuge"] = ["Auto", "Zug", "Bus", "Fahrrad", "Traktor", "Rakete"]
	};

	/// <summary>
	/// Keys not in the table are skipped, and an empty interest list gives false. The test is a
	/// case-insensitive substring search, so "schwimm" also matches "Schwimmbad" and "Reit" matches
	/// "Reiten".
	/// </summary>
	public static bool Passt(string[] interessen, string text) =>
		interessen.Any(i => Stichwoerter.TryGetValue(i, out var wort) &&
			wort.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)));
}
