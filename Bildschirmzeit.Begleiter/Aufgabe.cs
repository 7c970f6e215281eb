using Bildschirmzeit;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Eine Aufgabe mit ihrem Text, der Nummer der richtigen Antwort und einer Kategorie.
/// </summary>
internal record Aufgabe(string Text, int Antwort, string Kategorie);
