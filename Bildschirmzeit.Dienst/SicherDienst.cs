/*
 * Runs a service's work through Laufen; if that throws while no shutdown is requested, it appends
 * the exception to absturz.txt and ends the process with exit code 1.
 */
namespace Bildschirmzeit.Dienst;

using Microsoft.Extensions.Hosting;

abstract class SicherDienst : BackgroundService
{
    protected abstract Task Laufen(CancellationToken stop);

    protected sealed override async Task ExecuteAsync(CancellationToken stop)
    {
        try
        {
            // An exception thrown after stop is cancelled fails the filter and passes on to the
            // host.
            await Laufen(stop);
        }
        catch (Exception e) when (!stop.IsCancellationRequested)
        {
            try
            {
                File.AppendAllText(Datenordner.Datei("absturz.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {GetType().Name}: {e}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (IOException) { }

            Environment.Exit(1); // sonst führt der Dienst still nichts mehr aus
        }
    }
}
