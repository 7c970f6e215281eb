/*
 * Produces reading tasks for one grade and adapts a difficulty level that is stored per grade in a
 * file under local application data. Naechste reads the current level to choose a task type, or
 * now and then a read-aloud task when a microphone is available. Rueckmeldung, called with the
 * child's result, moves that level up or down and saves it. Multiple-choice tasks share one
 * pattern: the correct answer comes first, distractors are appended, and Mischen shuffles them and
 * reports where the correct one ended up.
 */
namespace Bildschirmzeit.Begleiter;

internal class LeseGenerator : ILernQuelle
{
	private readonly int klasse, minStufe, maxStufe;
	private readonly bool mitMikrofon;
	/// <summary>
	/// stufe is the current level, serie counts correct answers in a row, and seitLaut counts tasks
	/// since the last read-aloud task.
	/// </summary>
	private int stufe, serie, seitLaut;
	/// <summary>
	/// Question plus text of the previous task, so the same task is not shown twice in a row.
	/// </summary>
	private string? letzteFrage;
	private readonly string[] interessen;
	/// <summary>
	/// One file per grade, so each grade keeps its own level.
	/// </summary>
	private static string StufenDatei(int klasse) => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Bildschirmzeit", $"lesen-stufe-{klasse}.txt");

	private readonly Random zufall = new();
	/// <summary>
	/// Holds the results of at most the last three answers, which the step-down rule in
	/// Rueckmeldung reads.
	/// </summary>
	private readonly Queue<bool> letzteAntworten = new();

	/// <summary>
	/// Titles of shown texts in order, shared by the short and long lists; Text reads only its
	/// tail.
	/// </summary>
	private readonly List<string> textVerlauf = [];

	private readonly List<BildWort> woerter = ServerInhalte.Mit(LeseInhalte.Woerter, ServerInhalte.Woerter, w => w.Wort);
	private readonly List<LueckenSatz> luecken = ServerInhalte.Mit(LeseInhalte.Luecken, ServerInhalte.Luecken, l => l.Satz);
	private readonly List<(string Satz, bool Wahr)> jaNein = ServerInhalte.Mit(LeseInhalte.JaNein, ServerInhalte.JaNein, s => s.Satz);
	private readonly List<LeseText> kurzTexte = ServerInhalte.Mit(LeseInhalte.KurzTexte, ServerInhalte.KurzTexte, t => t.Titel);
	private readonly List<LeseText> langTexte = ServerInhalte.Mit(LeseInhalte.LangTexte, ServerInhalte.LangTexte, t => t.Titel);

	public LeseGenerator(int klassenstufe, bool mitMikrofon, string[]? interessen = null)
	{
		this.interessen = interessen ?? [];
		// Grades outside 1..4 are clamped, e.g. 0 becomes 1 and 6 becomes 4, so klasse - 1 always
		// indexes StufenProKlasse.
		klasse = Math.Clamp(klassenstufe, 1, 4);
		(stufe, minStufe, maxStufe) = StufenProKlasse[klasse - 1];
		try
		{
			// A saved level replaces the start level but is clamped into the grade's range, e.g. a
			// saved 7 in grade 2 becomes 5. A missing or unparsable file keeps the start level.
			if (File.Exists(StufenDatei(klasse)) &&
				int.TryParse(File.ReadAllText(StufenDatei(klasse)), out var gemerkt))
				stufe = Math.Clamp(gemerkt, minStufe, maxStufe);
		}
		catch (IOException) { }
		this.mitMikrofon = mitMikrofon;
	}

	private void StufeSpeichern()
	{
		try
		{
			// The folder may not exist yet on first save.
			Directory.CreateDirectory(Path.GetDirectoryName(StufenDatei(klasse))!);
			SichereDatei.Schreiben(StufenDatei(klasse), stufe.ToString());
		}
		catch (IOException) { }
	}

	/// <summary>
	/// Start, lowest and highest level for grades 1 to 4; the ranges overlap, so neighbouring
	/// grades share levels.
	/// </summary>
	private static readonly (int Start, int Min, int Max)[] StufenProKlasse =
	[
		(1, 0, 3),
		(3, 2, 5),
		(5, 4, 7),
		(6, 5, 7)
	];

	public LeseAufgabe Naechste()
	{
		// seitLaut only grows with a microphone. From the third task on, each call has a
		// one-in-two chance of a read-aloud task, after which counting starts again.
		if (mitMikrofon && ++seitLaut >= 3 && zufall.Next(2) == 0)
		{
			seitLaut = 0;
			return Laut();
		}
		LeseAufgabe aufgabe;
		do
		{
			// About one task in six comes from one level lower, except at the grade's lowest
			// level.
			var s = stufe > minStufe && zufall.Next(6) == 0 ? stufe - 1 : stufe;
			aufgabe = Erzeugen(s);
		} while (aufgabe.Frage + aufgabe.Text == letzteFrage);
		letzteFrage = aufgabe.Frage + aufgabe.Text;
		return aufgabe;
	}

	public void Rueckmeldung(bool richtig)
	{
		// Keeps a sliding window of the last three answers.
		letzteAntworten.Enqueue(richtig);
		if (letzteAntworten.Count > 3) letzteAntworten.Dequeue();
		if (richtig)
		{
			// Three correct answers in a row raise the level by one; at the top level the streak
			// just keeps counting. Clearing the window keeps older mistakes from counting against
			// the new level.
			if (++serie >= 3 && stufe < maxStufe)
			{
				stufe++;
				serie = 0;
				letzteAntworten.Clear();
				StufeSpeichern();
			}
		}
		else
		{
			// A wrong answer ends the streak. Two wrong among the last three, e.g. wrong, right,
			// wrong, drop the level by one.
			serie = 0;
			if (letzteAntworten.Count(r => !r) >= 2 && stufe > minStufe)
			{
				stufe--;
				letzteAntworten.Clear();
				StufeSpeichern();
			}
		}
	}

	// ─── Stufen: vom ersten Buchstabenton bis zur Geschichte mit Verständnisfragen ───

	private LeseAufgabe Erzeugen(int s) => s switch
	{
		0 => Anlaut(),
		1 => Wahl(BildZuWort, Anlaut),
		2 => Wahl(WortZuBild, BildZuWort),
		3 => Wahl(() => Luecke(false), WortZuBild),
		4 => Wahl(() => Text(kurzTexte), StimmtDas, () => Luecke(false)),
		5 => Wahl(() => Luecke(true), StimmtDas, () => Text(kurzTexte)),
		6 => Wahl(() => Text(langTexte), () => Text(kurzTexte), StimmtDas),
		_ => Wahl(() => Text(langTexte), () => Luecke(true), () => Text(kurzTexte), StimmtDas)
	};

	/// <summary>
	/// Picks one of the given generators with equal probability.
	/// </summary>
	private LeseAufgabe Wahl(params Func<LeseAufgabe>[] arten) => arten[zufall.Next(arten.Length)]();

	private T Zufaellig<T>(IReadOnlyList<T> liste) => liste[zufall.Next(liste.Count)];

	/// <summary>
	/// Expects the correct answer as the first element; after shuffling, its new index is looked
	/// up.
	/// </summary>
	private (string[] Optionen, int Richtig) Mischen(IEnumerable<string> optionen)
	{
		var alle = optionen.ToArray();
		var richtig = alle[0];
		zufall.Shuffle(alle);
		return (alle, Array.IndexOf(alle, richtig));
	}

	// Ableser ohne Bildschirm hören die Optionen — als Frage stehen sie sonst stumm da.
	private static string MitAntworten(string[] optionen) => string.Concat(optionen.Select(o => " | " + o));

	private LeseAufgabe Anlaut()
	{
		// Only words flagged for initial sounds are asked. Distractors are three other uppercase
		// first letters taken from the whole word list.
		var wort = Zufaellig(woerter.Where(w => w.Anlaut).ToList());
		var erster = wort.Wort[..1].ToUpper();
		var andere = woerter.Select(w => w.Wort[..1].ToUpper()).Distinct().Where(b => b != erster)
			.OrderBy(_ => zufall.Next()).Take(3);
		var (optionen, richtig) = Mischen(andere.Prepend(erster));
		return new LeseAufgabe("wahl", wort.Bild, null, null, $"Womit fängt „{wort.Wort}“ an?", optionen, richtig,
			"Anfangsbuchstaben", $"Mit welchem Buchstaben fängt {wort.Wort} an?");
	}

	private LeseAufgabe BildZuWort()
	{
		var wort = Zufaellig(woerter);
		// Ähnliche Wörter sind die ehrlichsten Ablenker: Katze neben Hund, Kuh neben Pferd.
		// Fehlen sie, füllen zufällige Wörter auf.
		var andere = wort.Aehnlich.Concat(woerter.Select(w => w.Wort).OrderBy(_ => zufall.Next()))
			.Where(w => w != wort.Wort).Distinct().Take(3);
		var (optionen, richtig) = Mischen(andere.Prepend(wort.Wort));
		return new LeseAufgabe("wahl", wort.Bild, null, null, "Welches Wort passt zum Bild?",
			optionen, richtig, "Wörter lesen", "Welches Wort passt zum Bild?");
	}

	private LeseAufgabe WortZuBild()
	{
		var wort = Zufaellig(woerter);
		// Similar words in either direction come first, then random ones; mapping to pictures and
		// removing duplicates keeps two words with the same picture from showing it twice or
		// showing the correct one again.
		var andere = woerter.Where(w => w.Wort != wort.Wort && (wort.Aehnlich.Contains(w.Wort) || w.Aehnlich.Contains(wort.Wort)))
			.Concat(woerter.Where(w => w.Wort != wort.Wort).OrderBy(_ => zufall.Next()))
			.Select(w => w.Bild).Distinct().Where(b => b != wort.Bild).Take(3);
		var (optionen, richtig) = Mischen(andere.Prepend(wort.Bild));
		return new LeseAufgabe("wahl", null, null, wort.Wort, "Welches Bild passt zum Wort?",
			optionen, richtig, "Wörter lesen", "Welches Bild passt zum Wort?", true);
	}

	private LeseAufgabe Luecke(bool grammatik)
	{
		// Grammar sentences and all other categories are asked separately. At most one distractor
		// is added: the first option of another sentence of the same category, if it is not
		// already an option.
		var satz = Zufaellig(luecken.Where(l => (l.Kategorie == "Grammatik") == grammatik).ToList());
		var ablenker = luecken.Where(l => l.Kategorie == satz.Kategorie && l != satz)
			.Select(l => l.Optionen[0]).Where(o => !satz.Optionen.Contains(o))
			.OrderBy(_ => zufall.Next()).Take(1);
		var (optionen, richtig) = Mischen(satz.Optionen.Concat(ablenker));
		// In the spoken text the gap ___ is replaced by the same separator that precedes each
		// option.
		return new LeseAufgabe("wahl", null, null, satz.Satz, "Welches Wort passt in die Lücke?",
			optionen, richtig, satz.Kategorie, satz.Satz.Replace("___", " | ") + " | Welches Wort passt in die Lücke?" + MitAntworten(optionen));
	}

	private LeseAufgabe StimmtDas()
	{
		// A coin flip decides whether the true or the false sentence is sought; one sentence of
		// that kind is correct and up to three of the other kind are distractors.
		var sucheWahren = zufall.Next(2) == 0;
		var richtig = Zufaellig(jaNein.Where(s => s.Wahr == sucheWahren).ToList()).Satz;
		var (optionen, idx) = Mischen(jaNein.Where(s => s.Wahr != sucheWahren).OrderBy(_ => zufall.Next())
			.Take(3).Select(s => s.Satz).Prepend(richtig));
		var frage = sucheWahren ? "Welcher Satz stimmt?" : "Welcher Satz stimmt nicht?";
		return new LeseAufgabe("wahl", null, null, null, frage, optionen, idx, "Sätze verstehen",
			frage + MitAntworten(optionen));
	}

	private LeseAufgabe Text(List<LeseText> texte)
	{
		// Die zuletzt gezeigten Titel bis auf einen bleiben außen vor: Ein Text kommt erst
		// wieder dran, wenn die anderen an der Reihe waren.
		var kuerzlich = textVerlauf.TakeLast(texte.Count - 1).ToHashSet();
		var neu = texte.Where(t => !kuerzlich.Contains(t.Titel)).ToList();
		var zumKind = neu.Where(t => Interessen.Passt(interessen, t.Titel + " " + t.Text)).ToList();
		// Meistens Stoff, der näher am Kind dran ist — aber nicht immer.
		var text = zumKind.Count > 0 && zufall.Next(3) < 2
			? Zufaellig(zumKind)
			: Zufaellig(neu);
		textVerlauf.Add(text.Titel);
		var frage = Zufaellig(text.Fragen);
		// The one distractor is preferably the answer to another question on the same text,
		// otherwise a random answer from the list's texts, never one already offered.
		var ablenker = text.Fragen.Where(f => f != frage).Select(f => f.Optionen[0])
			.Concat(texte.SelectMany(t => t.Fragen).Select(f => f.Optionen[0]).OrderBy(_ => zufall.Next()))
			.Where(o => !frage.Optionen.Contains(o)).Take(1);
		var (optionen, richtig) = Mischen(frage.Optionen.Concat(ablenker));
		return new LeseAufgabe("wahl", text.Bild, text.Titel, text.Text, frage.Frage,
			optionen, richtig, "Texte verstehen", $"{text.Titel}. {text.Text}{" | "}{frage.Frage}" + MitAntworten(optionen));
	}

	private LeseAufgabe Laut()
	{
		string[] schwer = [.. LeseInhalte.VorleseSaetzeSchwer, .. ServerInhalte.VorleseSaetzeSchwer];
		// The level selects a slice of the built-in sentences: up to 2 the first eight, at 3 the
		// fifth to twelfth, at 4 from the ninth on, at 5 from the thirteenth on plus the hard
		// ones, above that only hard ones.
		string[] saetze = stufe <= 2 ? [.. LeseInhalte.VorleseSaetze.Take(8), .. ServerInhalte.VorleseSaetze] :
			stufe <= 3 ? [.. LeseInhalte.VorleseSaetze.Skip(4).Take(8), .. ServerInhalte.VorleseSaetze] :
			stufe <= 4 ? [.. LeseInhalte.VorleseSaetze.Skip(8), .. ServerInhalte.VorleseSaetze] :
			stufe <= 5 ? [.. LeseInhalte.VorleseSaetze.Skip(12), .. ServerInhalte.VorleseSaetze, .. schwer] :
			schwer;
		// Hidden sentences are left out unless that would leave none, then the whole list is used.
		var satz = Zufaellig(saetze.Where(s => !ServerInhalte.Ausgeblendet.Contains(s)).ToArray() is { Length: > 0 } frei
			? frei : saetze);
		// Read-aloud tasks carry no options; the sentence itself is both the text and what is
		// spoken.
		return new LeseAufgabe("laut", null, null, satz, "Lies den Satz laut vor!",
			[], 0, "Laut lesen", satz, false);
	}
}
