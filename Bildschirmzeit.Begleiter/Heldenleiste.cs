using System.Net;
using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Begleiter;

/// <summary>Der Held des Kindes: Bild, Stufe (je 100 verdiente Sterne eine), Titel und die Leiste mit den Erfolgen.</summary>
internal static class Heldenleiste
{
    /// <summary>Die wählbaren Helden: Id, Name, Bild und ob es das Bild in sechs Hautfarben gibt.</summary>
    public static readonly (string Id, string Name, string Bild, bool Haut)[] Helden =
    [
        ("superheldin", "Superheldin", "🦸‍♀️", true), ("superheld", "Superheld", "🦸‍♂️", true), ("zauberer", "Zauberer", "🧙", true),
        ("fee", "Fee", "🧚‍♀️", true), ("ninja", "Ninja", "🥷", true), ("einhorn", "Einhorn", "🦄", false),
    ];

    private static readonly string[] Titel = ["Entdecker", "Sammler", "Baumeister", "Abenteurer", "Held", "Meister", "Legende"];

    public static int Stufe(int verdient) => Math.Max(0, verdient) / 100 + 1;

    public static string TitelFuer(int stufe) => Titel[Math.Min(Math.Max(stufe, 1), Titel.Length) - 1];

    /// <summary>Das Heldenbild in Hautfarbe 0 (keine) bis 5: der Farbton kommt hinter das erste Zeichen.</summary>
    public static string HeldBild(string bild, int haut)
    {
        if (haut is < 1 or > 5) return bild;
        var laenge = char.IsSurrogate(bild, 0) ? 2 : 1;
        var rest = bild.Substring(laenge);
        return bild.Substring(0, laenge) + char.ConvertFromUtf32(0x1F3FA + haut) + (rest.StartsWith("\uFE0F") ? rest.Substring(1) : rest);
    }

    /// <summary>Wie viele Themen ganz gebaut sind.</summary>
    public static int Trophaeen(WeltStand stand) =>
        WeltKatalog.Themen.Count(t => (stand.Gebaut.GetValueOrDefault(t.Id)?.Count ?? 0) >= t.Teile.Length);

    /// <summary>Das runde Profilbild: gewählter Held ("held:id:haut"), sonst Foto, sonst der Anfangsbuchstabe.</summary>
    public static string Avatar(string name, string? avatar, string? farbe, string? profilbild, int groesse, bool waehlbar)
    {
        var teile = (avatar ?? "").Split(':');
        var held = teile is ["held", var id, ..] ? Helden.FirstOrDefault(h => h.Id == id) : default;
        var innen = held.Bild is not null
            ? $"<span class=heldbild style='font-size:{groesse * 6 / 10}px'>{(held.Haut && teile.Length > 2 && int.TryParse(teile[2], out var haut) ? HeldBild(held.Bild, haut) : held.Bild)}</span>"
            : !string.IsNullOrEmpty(profilbild) ? $"<img src='{Html(profilbild!)}' alt=''>"
            : $"<span style='font-size:{groesse * 45 / 100}px'>{Html(name.Length > 0 ? name.Substring(0, 1).ToUpper() : "?")}</span>";
        return $"<div class='avatar{(waehlbar ? " waehlbar" : "")}'{(waehlbar ? " onclick=\"post('held')\" title='Held wählen'" : "")} "
             + $"style='width:{groesse}px;height:{groesse}px;background:{Html(farbe ?? "#0E6377")}'>{innen}</div>";
    }

    /// <summary>Die Leiste oben: Held, Stufe mit Balken bis zur nächsten und die Erfolge.</summary>
    public static string Leiste(WeltStand stand, string name, bool waehlbar)
    {
        var p = stand.Profil;
        var stufe = Stufe(stand.Verdient);
        var prozent = Math.Max(0, stand.Verdient) % 100;
        return $"""
            <div class=held>
              {Avatar(p?.Name ?? name, p?.Avatar, p?.Farbe, p?.Profilbild, 56, waehlbar)}
              <div class=hinfo><div class=hname>{Html(p?.Name ?? name)}</div>
                <div class=hstufe>🏅 Stufe {stufe} · {TitelFuer(stufe)}</div>
                <div class=hbalken><div style="width:{prozent}%"></div></div>
                <div class=hklein>Noch ★ {100 - prozent} bis Stufe {stufe + 1}</div></div>
              <div class=erfolge>
                <div class=erfolg><b>★ {stand.Sterne}</b><span>Sterne</span></div>
                <div class=erfolg><b>🏆 {Trophaeen(stand)}</b><span>Trophäen</span></div>
                <div class=erfolg><b>📚 {stand.Module}</b><span>Lernrunden</span></div>
                <div class=erfolg><b>✅ {stand.Aufgaben}</b><span>Aufgaben</span></div>
              </div>
            </div>
            """;
    }

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    public const string Css = """
        .avatar{flex:none;border-radius:50%;display:flex;align-items:center;justify-content:center;color:#fff;font-weight:700;overflow:hidden;box-shadow:0 0 0 3px #fff,0 6px 16px -6px rgba(0,0,0,.35)}
        .avatar img{width:100%;height:100%;object-fit:cover}
        .avatar .heldbild{line-height:1;margin-top:.08em}
        .held{display:flex;align-items:center;gap:16px;background:linear-gradient(120deg,#0E6377,#0A4553);color:#fff;border-radius:22px;padding:14px 18px}
        .hinfo{min-width:150px}
        .hname{font-size:20px;font-weight:800;letter-spacing:-.3px}
        .hstufe{font-size:14px;color:#FFE08A;font-weight:700}
        .hbalken{height:8px;border-radius:4px;background:rgba(255,255,255,.18);margin:6px 0 3px;overflow:hidden;width:160px}
        .hbalken div{height:100%;border-radius:4px;background:linear-gradient(90deg,#FFC83D,#ffe28a)}
        .hklein{font-size:13px;color:rgba(255,255,255,.85)}
        .erfolge{display:flex;gap:8px;margin-left:auto;flex-wrap:wrap;justify-content:flex-end}
        .erfolg{background:rgba(255,255,255,.1);border:1px solid rgba(255,255,255,.14);border-radius:14px;padding:6px 12px;text-align:center;min-width:76px}
        .erfolg b{display:block;font-size:16px;white-space:nowrap}
        .erfolg span{font-size:13px;color:rgba(255,255,255,.85)}
        """;
}
