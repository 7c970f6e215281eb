namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Ein Fenster ohne Rahmen über allem (Effekte, Warnrahmen; der Toast-Ersatz bindet diese Datei mit ein):
/// nimmt niemandem den Fokus und schließt sich nach <c>ms</c> selbst (0: bleibt offen).
/// </summary>
internal class Schwebend : Form
{
    private readonly System.Windows.Forms.Timer ende;

    public Schwebend(int ms = 0)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        ende = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
        ende.Tick += (_, _) => Close();
        if (ms > 0) Shown += (_, _) => ende.Start();
    }

    protected override bool ShowWithoutActivation => true;

    // ein Popup (WS_POPUP) liegt unter X ohne Fensterverwaltung über allem, auch schmaler als ihre Mindestgröße
    protected override CreateParams CreateParams
    {
        get
        {
            var parameter = base.CreateParams;
            parameter.Style |= unchecked((int)0x80000000);
            return parameter;
        }
    }

    // Mono gibt einem gezeigten Fenster trotzdem den Fokus (WM_SETFOCUS): gleich an den Vorgänger zurück
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x0007 && FromHandle(m.WParam) is { } vorher) { vorher.Focus(); return; }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen) ende.Dispose();
        base.Dispose(entsorgen);
    }
}
