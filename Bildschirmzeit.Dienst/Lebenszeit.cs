/*
 * Replaces the standard Windows service lifetime so the service also receives shutdown and power
 * notifications. It raises the static Abmelden event with a reason string for shutdown, stop and
 * suspend. Once OnShutdown has run, the faehrtHerunter flag stops OnStop from also reporting a
 * stop.
 */
namespace Bildschirmzeit.Dienst;

using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// Lebenszeit des Windows-Dienstes: meldet Herunterfahren, Stoppen und Ruhezustand
// über das Ereignis Abmelden mit dem jeweiligen Grund.
internal sealed class Lebenszeit : WindowsServiceLifetime
{
    public static event Action<string>? Abmelden;

    private bool faehrtHerunter;

    public Lebenszeit(IHostEnvironment umgebung, IHostApplicationLifetime ablauf, ILoggerFactory protokolle,
        IOptions<HostOptions> optionen, IOptions<WindowsServiceLifetimeOptions> dienstOptionen)
        : base(umgebung, ablauf, protokolle, optionen, dienstOptionen)
    {
        // Without these two flags the service control manager does not deliver shutdown and power
        // events, so OnShutdown and OnPowerEvent would never be called.
        CanShutdown = true;
        CanHandlePowerEvent = true;
    }

    protected override void OnShutdown()
    {
        // The flag is set before the event is raised and before the base call.
        faehrtHerunter = true;
        Abmelden?.Invoke("herunterfahren");
        base.OnShutdown();
    }

    protected override void OnStop()
    {
        if (!faehrtHerunter)
        {
            Abmelden?.Invoke("gestoppt");
        }
        base.OnStop();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus status)
    {
        // Only Suspend is reported; every other status goes straight to the base handler, whose
        // result is returned.
        if (status == PowerBroadcastStatus.Suspend)
        {
            Abmelden?.Invoke("ruhezustand");
        }
        return base.OnPowerEvent(status);
    }
}
