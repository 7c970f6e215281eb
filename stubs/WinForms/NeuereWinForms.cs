// Ersatz für zwei Windows-Forms-Glieder, die es erst ab .NET Core 3.0 gibt und die der Begleiter auf net48 aufruft:
// Application.SetHighDpiMode (mit HighDpiMode) und TextBox.PlaceholderText. Nur die Glieder, die das Projekt aufruft.
using System.Drawing;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public enum HighDpiMode { SystemAware }

internal static class NeuereWinForms
{
    private static readonly ConditionalWeakTable<TextBox, Label> Platzhalter = new();

    extension(Application)
    {
        /// <summary>net48 nimmt die DPI-Art nur aus Manifest oder Konfiguration, Mono kennt keine: nichts gesetzt.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox feld)
    {
        /// <summary>Grauer Hinweis im leeren Feld; er verschwindet, sobald etwas darin steht.</summary>
        public string PlaceholderText
        {
            get => Platzhalter.TryGetValue(feld, out var l) ? l.Text : "";
            set
            {
                if (!Platzhalter.TryGetValue(feld, out var hinweis))
                {
                    hinweis = new Label { ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(2, 2), AutoSize = true };
                    hinweis.Click += (_, _) => feld.Focus();
                    feld.TextChanged += (_, _) => hinweis.Visible = feld.TextLength == 0;
                    feld.Controls.Add(hinweis);
                    Platzhalter.Add(feld, hinweis);
                }
                hinweis.Text = value;
            }
        }
    }
}
