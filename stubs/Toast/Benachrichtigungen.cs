// Ersatz für Microsoft.Toolkit.Uwp.Notifications (Windows-Toasts; dessen net48-Bau braucht die Windows-SDK-Verträge):
// Show() gibt Texte und Knöpfe aus. Nur die Glieder, die das Projekt aufruft.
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

    /// <summary>Druckt <c>[Hinweis] Texte | Knöpfe: Knopf (Argumente), …</c>.</summary>
    public void Show() => Console.WriteLine("[Hinweis] " + string.Join(" | ", texte)
        + (knoepfe.Count == 0 ? "" : " | Knöpfe: " + string.Join(", ", knoepfe.Select(k => $"{k.Inhalt} ({k.Argumente})"))));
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
#pragma warning disable CS0067 // ohne Windows klickt niemand eine Benachrichtigung an
    public static event OnActivated? OnActivated;
#pragma warning restore CS0067
}
