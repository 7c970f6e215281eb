using System.Collections.Generic;

namespace Bildschirmzeit.Gemeinsam;

/// <summary>
/// Eine Meldung vom Gerät; das Lernspiel auf ihm meldet sein Ergebnis
/// in <c>Lernen</c>.
/// </summary>
public record Meldung(
    MeldungsArt Art,
    int VordergrundPid = 0,
    int LeerlaufSekunden = 0,
    int Minuten = 0,
    string? Nachricht = null,
    LernErgebnis? Lernen = null,
    string? Foto = null,
    string? Thema = null,
    string? Bauteil = null,
    int Preis = 0);

/// <summary>Was ein Kind in einem Fach gelernt hat: Aufgaben, richtige Antworten und Fehler.</summary>
public record LernErgebnis(
    string Fach,
    int SekundenAktiv,
    int Aufgaben,
    int Richtig,
    Dictionary<string, int> Fehler,
    int Dauer = 0,
    int Geraten = 0);
