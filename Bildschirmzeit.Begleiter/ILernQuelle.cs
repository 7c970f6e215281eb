namespace Bildschirmzeit.Begleiter;

/// <summary>Eine Quelle von Lernaufgaben für das Lernfenster: gibt die nächste Aufgabe und
/// erfährt, ob sie richtig beantwortet wurde (damit sich die Stufe anpasst).</summary>
internal interface ILernQuelle
{
    LeseAufgabe Naechste();
    void Rueckmeldung(bool richtig);
}
