/*
 * Picks three short offline break tasks per person and day from a fixed list: two movement tasks
 * first, then one calm task. Heute seeds a Random from the day and the name, so the same name and
 * day give the same selection each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Kleine, sichere Aufgaben für die Pause. Jede ist kurz und braucht
/// nichts Besonderes. Bewusst KEINE Bildschirmspiele (Spiele-Zeit wird schon
/// begrenzt) und KEINE Online-Seiten – das Kind soll wirklich etwas *tun*.
/// </summary>
internal static class ChallengeKatalog
{
    /// <summary>Eine Aufgabe mit Bild, Name, Text und der Angabe, ob sie Bewegung ist.</summary>
    public record Challenge(string Bild, string Name, string Text, bool Bewegung)
    {
        /// <summary>
        /// Joins emoji and name with one space, e.g. "🤸 10 Hampelmänner".
        /// </summary>
        public string Titel => $"{Bild} {Name}";
    }

    /// <summary>
    /// Holds 12 movement and 12 calm entries. Heute splits them only by the Bewegung flag, so a
    /// group with fewer than two (movement) or one (calm) entries makes the result shorter.
    /// </summary>
    private static readonly Challenge[] Alle =
    {
        // Bewegung
        new("🤸", "10 Hampelmänner", "Spring 10-mal hoch und klatsch dabei über dem Kopf in die Hände.", true),
        new("🦩", "Flamingo-Stand", "Steh 30 Sekunden auf einem Bein – dann auf dem anderen.", true),
        new("🐸", "Froschsprünge", "Mach 10 Froschsprünge durchs Zimmer oder den Flur.", true),
        new("🧘", "Baum-Pose", "Stell dich wie ein Baum hin, Arme nach oben, und zähl langsam bis 20.", true),
        new("🏃", "Treppenlauf", "Lauf die Treppe 3-mal hoch und wieder runter (vorsichtig!).", true),
        new("⚽", "Ball-Jonglage", "Wirf einen Ball 20-mal hoch und fang ihn wieder.", true),
        new("💃", "Tanzpause", "Tanz ein ganzes Lied lang zu deiner Lieblingsmusik.", true),
        new("🐻", "Bärengang", "Geh auf Händen und Füßen wie ein Bär einmal durch die Wohnung.", true),
        new("🦘", "Känguru-Sprünge", "Spring 15-mal mit beiden Beinen so hoch du kannst.", true),
        new("🚶", "Rausgehen", "Geh 10 Minuten nach draußen – in den Garten, auf den Spielplatz oder um den Block.", true),
        new("🏋️", "Kniebeugen", "Mach 10 Kniebeugen – langsam und mit geradem Rücken.", true),
        new("🎯", "Zielwurf", "Wirf 5 Socken-Bälle in einen Wäschekorb. Wie viele triffst du?", true),

        // Ruhig / kreativ – auch ohne Bildschirm machbar
        new("🎨", "Mal dein Lieblingstier", "Mal ein Bild von deinem Lieblingstier und zeig es deinen Eltern.", false),
        new("🏗️", "Baumeister", "Bau einen Turm oder ein Haus aus Bausteinen, Kissen oder Büchern.", false),
        new("✂️", "Papierflieger", "Falte einen Papierflieger und lass ihn fliegen. Wie weit kommt er?", false),
        new("📖", "Geschichte erfinden", "Denk dir eine kurze Geschichte aus und erzähl sie jemandem aus deiner Familie.", false),
        new("🎵", "Lied singen", "Sing ein Lied ganz laut – oder bring jemandem ein Lied bei.", false),
        new("🌿", "Naturschatz", "Sammle draußen 3 schöne Dinge: ein Blatt, einen Stein, eine Feder …", false),
        new("💌", "Lieben Brief schreiben", "Schreib oder mal einen kleinen Brief für jemanden, den du magst.", false),
        new("🧩", "Puzzle oder Spiel", "Spiel ein Brettspiel oder mach ein Puzzle – ohne Bildschirm.", false),
        new("🍪", "Küchenhilfe", "Hilf beim Kochen oder Backen – frag vorher, was du machen darfst.", false),
        new("🎭", "Pantomime", "Stell 3 Tiere ohne Worte dar. Erraten deine Eltern sie?", false),
        new("🖍️", "Comic zeichnen", "Zeichne einen kleinen Comic mit 3 Bildern.", false),
        new("🌱", "Pflanzen-Pflege", "Gieß die Pflanzen oder pflanz einen Samen in einen Becher.", false),
    };

    /// <summary>Ordnet für eine Person drei Aufgaben für diesen Tag zu (deterministisch je Tag + Name).</summary>
    public static Challenge[] Heute(string name, DateOnly tag)
    {
        // Example: DayNumber 739000 gives 739000 * 31 = 22909000; "Ana" adds 65 + 110 + 97 = 272,
        // so the seed is 22909272. Names with the same letters in another order, like "Naa", get
        // the same seed and therefore the same tasks.
        var zufall = new Random(tag.DayNumber * 31 + name.Sum(c => c));
        // Ordering by random keys shuffles the list. OrderBy draws one key per element, then
        // Take(2) keeps the first two.
        var bewegung = Alle.Where(c => c.Bewegung).OrderBy(_ => zufall.Next()).Take(2);
        var ruhig = Alle.Where(c => !c.Bewegung).OrderBy(_ => zufall.Next()).Take(1);
        var liste = new List<Challenge>();
        // Both queries run only here, when they are enumerated. Movement is read before the calm
        // query, which fixes the order of the Next() calls. Swapping these two lines would change
        // which tasks are picked.
        liste.AddRange(bewegung);
        liste.AddRange(ruhig);
        // The array has exactly three entries: two movement tasks, then one calm task.
        return liste.ToArray();
    }
}
