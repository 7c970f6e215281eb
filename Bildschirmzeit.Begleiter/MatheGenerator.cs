namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Rechenaufgaben nach Klassenstufe, die Antwort ist immer eine ganze Zahl ab 0 (Zifferntasten).
/// Stufe 0: Plus bis 10, 1: Minus bis 10, 2: Plus/Minus bis 20 und Ergänzen, 3: Plus/Minus bis 100,
/// 4: Einmaleins, 5: Geteilt und Sachaufgaben, 6: bis 1000 und Mal mit Zehnern, 7: bis 10000.
/// </summary>
internal class MatheGenerator
{
    private readonly LernStufen stufen;
    private readonly Random zufall = new();
    private string? letzte;

    private static readonly string[] Namen = ["Anna", "Ben", "Lea", "Tom", "Mia", "Paul", "Emma", "Finn"];
    private static readonly (string Ding, string MitJe, string Behaelter)[] Dinge =
    [
        ("Äpfel", "Äpfeln", "Tüten"), ("Murmeln", "Murmeln", "Säckchen"), ("Stifte", "Stiften", "Schachteln"),
        ("Kekse", "Keksen", "Dosen"), ("Bälle", "Bällen", "Kisten")
    ];

    public MatheGenerator(int klasse) => stufen = new LernStufen("mathe", klasse,
        (0, 0, 2), (3, 2, 5), (4, 3, 6), (6, 5, 7));

    public void Rueckmeldung(bool richtig) => stufen.Rueckmeldung(richtig);

    public Aufgabe Naechste()
    {
        Aufgabe aufgabe;
        do aufgabe = Erzeugen(stufen.Fuer(zufall));
        while (aufgabe.Text == letzte);
        letzte = aufgabe.Text;
        return aufgabe;
    }

    private int Z(int von, int bis) => zufall.Next(von, bis + 1);

    private Aufgabe Erzeugen(int stufe) => stufe switch
    {
        0 => Plus(10),
        1 => Minus(10),
        2 => Eins(() => Plus(20), () => Minus(20), () => Ergaenzen(20)),
        3 => Eins(() => Plus(100), () => Minus(100), () => Ergaenzen(100)),
        4 => Mal(10, 10),
        5 => Eins(() => Mal(10, 10), Geteilt, Sachaufgabe),
        6 => Eins(() => Plus(1000), () => Minus(1000), () => Mal(10, 10, 10), Geteilt, Sachaufgabe),
        _ => Eins(() => Plus(10000), () => Minus(10000), () => Mal(99, 9), () => Mal(10, 10, 100), Sachaufgabe)
    };

    private Aufgabe Eins(params Func<Aufgabe>[] arten) => arten[zufall.Next(arten.Length)]();

    private Aufgabe Plus(int bis)
    {
        var a = Z(0, bis);
        var b = Z(0, bis - a);
        return new($"{a} + {b}", a + b, $"Plus bis {bis}");
    }

    private Aufgabe Minus(int bis)
    {
        var a = Z(0, bis);
        var b = Z(0, a);
        return new($"{a} − {b}", a - b, $"Minus bis {bis}");
    }

    private Aufgabe Ergaenzen(int bis)
    {
        var a = Z(0, bis);
        var summe = Z(a, bis);
        return new($"{a} + ? = {summe}", summe - a, $"Ergänzen bis {bis}");
    }

    // faktor: Zehner/Hunderter dazu (30 · 4)
    private Aufgabe Mal(int bisA, int bisB, int faktor = 1)
    {
        var a = Z(1, bisA) * faktor;
        var b = Z(1, bisB);
        return new($"{a} · {b}", a * b, faktor == 1 && bisA <= 10 ? "Einmaleins" : "Mal großer Zahlen");
    }

    private Aufgabe Geteilt()
    {
        var b = Z(1, 10);
        var ergebnis = Z(1, 10);
        return new($"{b * ergebnis} : {b}", ergebnis, "Geteilt");
    }

    private Aufgabe Sachaufgabe()
    {
        var name = Namen[zufall.Next(Namen.Length)];
        var (ding, mitJe, behaelter) = Dinge[zufall.Next(Dinge.Length)];
        var a = Z(2, 9);
        var b = Z(2, 9);
        return zufall.Next(3) switch
        {
            0 => new($"{name} hat {a} {behaelter} mit je {b} {mitJe}. Wie viele {ding} sind das?", a * b, "Sachaufgaben"),
            1 => new($"{name} verteilt {a * b} {ding} gerecht an {a} Kinder. Wie viele {ding} bekommt jedes Kind?",
                b, "Sachaufgaben"),
            _ => new($"{name} hat {a * 10 + b} {ding} und gibt {a * 5} davon ab. Wie viele {ding} bleiben übrig?",
                a * 5 + b, "Sachaufgaben")
        };
    }
}
