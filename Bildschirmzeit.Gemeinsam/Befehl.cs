using System.Collections.Generic;

namespace Bildschirmzeit.Gemeinsam;

/// <summary>
/// Ein Befehl an das Gerät.
/// </summary>
public record Befehl(
    BefehlsArt Art,
    string? Titel = null,
    string? Text = null,
    bool AnfrageKnopf = false,
    LernStand? Lernen = null,
    int? RestSekunden = null,
    List<AufgabeInfo>? Aufgaben = null,
    WeltStand? Welt = null,
    List<ErinnerungInfo>? Erinnerungen = null);
