namespace Bildschirmzeit.Dienst;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

/// <summary>Der Dienst: als Windows-Dienst oder (sonst) als Konsolenprogramm.</summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new DateiProtokoll());
        if (!OperatingSystem.IsWindows())
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Services.AddWindowsService(o => o.ServiceName = "Bildschirmzeit");
        if (WindowsServiceHelpers.IsWindowsService())
            builder.Services.AddSingleton<IHostLifetime, Lebenszeit>();
        Aktualisierung.Seite = builder.Configuration["Aktualisierung:Seite"] ?? Aktualisierung.Seite;
        builder.Services.AddSingleton<Zustand>();
        builder.Services.AddSingleton(builder.Configuration.GetSection("Supabase").Get<SupabaseEinstellungen>() ?? new SupabaseEinstellungen());
        builder.Services.AddSingleton<BegleiterVerbindung>();
        builder.Services.AddSingleton<AppKatalog>();
        builder.Services.AddHostedService(dienste => dienste.GetRequiredService<BegleiterVerbindung>());
        builder.Services.AddHostedService<Synchronisierung>();
        builder.Services.AddHostedService<Aktualisierung>();
        builder.Services.AddHostedService<Zeitwaechter>();
        builder.Build().Run();
    }
}
