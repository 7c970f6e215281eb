// Ersatz für Microsoft.Toolkit.Uwp.Notifications (Windows-Toasts; dessen net48-Bau braucht die Windows-SDK-Verträge):
// Show() gibt Texte und Knöpfe aus und zeigt sie einige Sekunden als kleines Fenster unten rechts; ein Klick auf
// einen Knopf löst wie unter Windows ToastNotificationManagerCompat.OnActivated mit dessen Argumenten aus.
// Nur die Glieder, die das Projekt aufruft.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Toolkit.Uwp.Notifications;

public class ToastContentBuilder
{
    private readonly List<string> texte = [];
    private readonly List<ToastButton> knoepfe = [];

    public ToastContentBuilder AddText(string text)
    {
        texte.Add(text);
        return this;
    }

    public ToastContentBuilder AddButton(ToastButton button)
    {
        knoepfe.Add(button);
        return this;
    }

    /// <summary>Druckt <c>[Hinweis] Texte | Knöpfe: Knopf (Argumente), …</c> und zeigt das Fenster.</summary>
    public void Show()
    {
        Console.WriteLine("[Hinweis] " + string.Join(" | ", texte)
            + (knoepfe.Count == 0 ? "" : " | Knöpfe: " + string.Join(", ", knoepfe.Select(k => $"{k.Inhalt} ({k.Argumente})"))));
        new ToastFenster(texte, knoepfe).Show();
    }
}

/// <summary>Der Toast als kleines Fenster unten rechts, das sich nach acht Sekunden schließt.</summary>
internal sealed class ToastFenster : Bildschirmzeit.Begleiter.Schwebend
{
    public ToastFenster(List<string> texte, List<ToastButton> knoepfe) : base(8000)
    {
        BackColor = Color.White;
        var liste = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        foreach (var text in texte)
            liste.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(330, 0) });
        foreach (var knopf in knoepfe)
        {
            var k = new Button { Text = knopf.Inhalt, AutoSize = true, TabStop = false };
            k.Click += (_, _) =>
            {
                Close();
                ToastNotificationManagerCompat.Aktivieren(knopf.Argumente.ToString());
            };
            liste.Controls.Add(k);
        }
        Controls.Add(liste);
        Size = new Size(350, 24 + 22 * texte.Count + 32 * knoepfe.Count);
        var feld = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(feld.Right - Width - 16, feld.Bottom - Height - 16);
    }
}

public class ToastButton
{
    internal string Inhalt { get; private set; } = "";
    internal ToastArguments Argumente { get; } = new();

    public ToastButton SetContent(string content)
    {
        Inhalt = content;
        return this;
    }

    public ToastButton AddArgument(string key, string value)
    {
        Argumente.Werte[key] = value;
        return this;
    }
}

/// <summary>Die Argumente eines Knopfes als <c>schluessel=wert;…</c> (; = und % als %-Folgen).</summary>
public class ToastArguments
{
    internal Dictionary<string, string> Werte { get; } = [];

    public static ToastArguments Parse(string toastArgumentsStr)
    {
        var ergebnis = new ToastArguments();
        foreach (var paar in (toastArgumentsStr ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var teile = paar.Split(['='], 2);
            ergebnis.Werte[Uri.UnescapeDataString(teile[0])] = teile.Length > 1 ? Uri.UnescapeDataString(teile[1]) : "";
        }
        return ergebnis;
    }

    public bool TryGetValue(string key, out string? value) => Werte.TryGetValue(key, out value);

    public override string ToString() => string.Join(";", Werte.Select(w =>
        Uri.EscapeDataString(w.Key) + "=" + Uri.EscapeDataString(w.Value)));
}

public class ToastNotificationActivatedEventArgsCompat : EventArgs
{
    public string Argument { get; internal set; } = "";
}

public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

public static class ToastNotificationManagerCompat
{
    public static event OnActivated? OnActivated;

    internal static void Aktivieren(string argumente) =>
        OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argumente });
}
