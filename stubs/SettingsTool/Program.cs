/*
 * Settings tool for tries; it stands in for the settings screen and the values the built-in hosts
 * would give. It writes key=value pairs through the program's own secure settings
 * (AddPlatformServices → ISecureSettingsService) into the folder the program reads them from
 * (AppDataPath; on Linux $XDG_CONFIG_HOME/AI-CRM), so a try can point the program at the
 * stand-ins: aggregation_base_url (web API), update_feed_url (release feed), apple_carddav_root_url
 * (CardDAV root). An empty value clears a key.
 * Usage: dotnet run --project stubs/SettingsTool -- key=value ...
 */
using AI_CRM.Core.Interfaces;
using AI_CRM.Services.Platform;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0 || args.Any(a => a.IndexOf('=') <= 0))
{
    Console.Error.WriteLine("使い方: SettingsTool key=value ...（例: aggregation_base_url=http://127.0.0.1:5080）");
    return 2;
}

using var provider = new ServiceCollection().AddPlatformServices().BuildServiceProvider();
var settings = provider.GetRequiredService<ISecureSettingsService>();
foreach (var arg in args)
{
    var split = arg.IndexOf('=');
    settings.Set(arg[..split], arg[(split + 1)..]);
    Console.WriteLine($"{arg[..split]} = {settings.Get(arg[..split])}");
}
return 0;
