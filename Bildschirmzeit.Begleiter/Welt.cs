using System;
using System.Linq;

namespace Bildschirmzeit.Begleiter;

/// <summary>Ein Bauteil, aus dem die Welt besteht.</summary>
internal record Bauteil(string Id, string Name, string Bild, int Preis, int X, int Y, string Set, double Groesse = 1);

/// <summary>Ein freispielbares Set (Stufe) – Bild + Bildschirmzeit-Minuten</summary>
internal record WeltSet(string Id, string Name, string Bild, int Minuten)
{
    /// <summary>Minuten mit einem Faktor skaliert, aufgerundet und mindestens 1.</summary>
    public int MinutenMit(double faktor) => Math.Max(1, (int)Math.Ceiling(Minuten * faktor));
}

/// <summary>Ein Welt-Thema</summary>
internal record WeltThema(string Id, string Name, string Bild, string Beschreibung,
                          string Szene, WeltSet[] Sets, Bauteil[] Teile, string Trophaee)
{
    public WeltSet SetVon(Bauteil teil) => Sets.First(s => s.Id == teil.Set);
}
