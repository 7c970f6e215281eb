namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Vor dem Lernen kurz vor dem Schluss: die verdiente Zeit gibt es erst morgen.
/// OK heißt: trotzdem lernen.
/// </summary>
internal sealed class SchlussHinweis : Form
{
    public SchlussHinweis(DateTime schlussAb)
    {
        Text = "Bald ist Schluss";
        Font = Stil.Schrift(11);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Stil.Hintergrund;
        ClientSize = new Size(500, 200);

        var text = new Label
        {
            Text = $"Heute ist um {schlussAb:HH:mm} Uhr Schluss.\n" +
                   "Die Spielzeit, die du jetzt verdienst, bekommst du erst morgen.\nMöchtest du trotzdem lernen?",
            ForeColor = Stil.Tinte, Location = new Point(20, 20), Size = new Size(460, 100),
        };
        var zurueck = new Button
        {
            Text = "Lieber nicht", DialogResult = DialogResult.Cancel,
            Location = new Point(210, 140), Size = new Size(120, 40),
        };
        var weiter = new Button
        {
            Text = "Trotzdem lernen", DialogResult = DialogResult.OK,
            Location = new Point(340, 140), Size = new Size(140, 40),
            FlatStyle = FlatStyle.Flat, BackColor = Stil.Petrol, ForeColor = Color.White,
        };
        weiter.FlatAppearance.BorderSize = 0;
        AcceptButton = weiter;
        CancelButton = zurueck;
        Controls.AddRange([text, zurueck, weiter]);
    }
}
