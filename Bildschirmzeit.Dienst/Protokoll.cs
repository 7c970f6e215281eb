/*
 * Writes log lines from every category to one text file per day in the data folder, all through a
 * shared writer guarded by a lock. When the date changes, the writer is reopened and log files
 * last written more than seven days ago are deleted. Write errors are ignored.
 */
namespace Bildschirmzeit.Dienst;

using Microsoft.Extensions.Logging;

// Simpler Datei-Protokoll, weil Windows-Dienst.
sealed class DateiProtokoll : ILoggerProvider
{
    DateOnly tag;
    StreamWriter? schreiber;
    readonly object sperre = new();

    public ILogger CreateLogger(string kategorie)
    {
        // Keeps only the last segment of the category, e.g. "Bildschirmzeit.Dienst.Waechter" gives
        // "Waechter"; with no dot, LastIndexOf returns -1, so it starts at 0 and keeps the whole
        // name.
        int punkt = kategorie.LastIndexOf('.') + 1;
        return new Schreiber(this, kategorie[punkt..]);
    }

    void Schreiben(string zeile)
    {
        lock (sperre)
        {
            try
            {
                var heute = DateOnly.FromDateTime(DateTime.Now);
                // True on the first write and after midnight, which switches to the new day's
                // file.
                if (schreiber == null || heute != tag)
                {
                    schreiber?.Dispose();
                    tag = heute;
                    schreiber = new StreamWriter(Datenordner.Datei($"protokoll-{heute:yyyy-MM-dd}.txt"),
                        append: true, encoding: new System.Text.UTF8Encoding(true))
                    { AutoFlush = true };

                    // Cleanup runs only when the file is switched; the file just opened is recent,
                    // so it survives.
                    foreach (string f in Directory.GetFiles(Datenordner.Pfad, "protokoll-*.txt")
                        .Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)))
                        File.Delete(f);
                }
                schreiber.WriteLine(zeile);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Protokollieren kaputt → egal */ }
        }
    }

    public void Dispose()
    {
        lock (sperre)
            schreiber?.Dispose();
    }

    sealed class Schreiber(DateiProtokoll ziel, string kategorie) : ILogger
    {
        public IDisposable? BeginScope<T>(T zustand) => null;
        /// <summary>
        /// Debug and Trace messages are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel stufe) => stufe >= LogLevel.Information;

        public void Log<T>(LogLevel stufe, EventId id, T zustand, Exception? fehler, Func<T, Exception?, string> text)
        {
            if (!IsEnabled(stufe)) return;
            string tag = stufe switch
            {
                LogLevel.Critical or LogLevel.Error => "FEHLER",
                LogLevel.Warning => "WARN",
                _ => "info",
            };
            ziel.Schreiben($"{DateTime.Now:HH:mm:ss} {tag} {kategorie}: {text(zustand, fehler)}{(fehler == null ? "" : " – " + fehler.Message)}");
        }
    }
}
