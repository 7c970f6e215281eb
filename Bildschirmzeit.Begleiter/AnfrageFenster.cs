/*
 * Shows a fixed, topmost dialog in which the user picks 15, 30 or 60 extra minutes and may type a
 * reason of up to 200 characters. The send button reads the minute count from the checked radio
 * button's Tag and passes it, with the trimmed reason, to the senden callback given to the
 * constructor, then closes. Cancelling closes without calling senden.
 */
namespace Bildschirmzeit.Begleiter;

internal sealed class AnfrageFenster : Form
{
    private static readonly Color Leise = Color.FromArgb(89, 98, 109);

    public AnfrageFenster(Action<int, string> senden)
    {
        Text = "Mehr Zeit anfragen";
        Font = Stil.Schrift(10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(380, 320);

        var titel = new Label
        {
            Text = "Wie viel Zeit brauchst du noch?",
            Font = Stil.Schrift(13, true),
            AutoSize = true,
            Location = new Point(20, 18)
        };

        var abstaende = new FlowLayoutPanel
        {
            Location = new Point(20, 56),
            Size = new Size(340, 40)
        };
        // Each radio button keeps its minute count in Tag so the click handler can read it back.
        // Thirty is preselected, so First below has a checked button to find from the start.
        var knoepfe = new[] { 15, 30, 60 }.Select(minuten => new RadioButton
        {
            Text = $"{minuten} Minuten",
            Tag = minuten,
            AutoSize = true,
            Margin = new Padding(0, 6, 16, 0),
            Checked = minuten == 30
        }).ToArray();
        abstaende.Controls.AddRange(knoepfe);

        var grundBeschriftung = new Label
        {
            Text = "Warum? (freiwillig)",
            ForeColor = Leise,
            AutoSize = true,
            Location = new Point(20, 106)
        };
        var grund = new TextBox
        {
            Multiline = true,
            MaxLength = 200,
            Location = new Point(20, 130),
            Size = new Size(340, 90),
            PlaceholderText = "z. B. Ich bin gleich fertig mit dem Referat."
        };

        var zurueck = new Button
        {
            Text = "Abbrechen",
            DialogResult = DialogResult.Cancel,
            Location = new Point(150, 250),
            Size = new Size(100, 40),
            FlatStyle = FlatStyle.System
        };
        var absenden = new Button
        {
            Text = "Anfragen",
            Location = new Point(260, 250),
            Size = new Size(100, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Stil.Petrol,
            ForeColor = Color.White
        };
        absenden.FlatAppearance.BorderSize = 0;
        // Enter presses this button through AcceptButton, and Escape the cancel button through
        // CancelButton, so those keys go through these same handlers.
        zurueck.Click += (_, _) => Close();  // ohne ShowDialog schließt DialogResult allein das Fenster nicht
        absenden.Click += (_, _) =>
        {
            // The cast unboxes the int stored in Tag; choosing "60 Minuten" sends 60.
            var minuten = (int)knoepfe.First(knopf => knopf.Checked).Tag!;
            senden(minuten, grund.Text.Trim());
            Close();
        };

        AcceptButton = absenden;
        CancelButton = zurueck;
        Controls.AddRange([titel, abstaende, grundBeschriftung, grund, zurueck, absenden]);
    }
}
