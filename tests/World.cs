using System;
using System.IO;
using AscendantEnchantments;
using Example;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test starts its own world through the example's host and stops it afterwards.</summary>
public abstract class World : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "aae-" + Guid.NewGuid().ToString("N"));
    protected string Folder => Path.Combine(Root, "AscendantEnchantments");

    /// <summary>Writes settings.json (defaults, then the edit) before the plugin starts, as a server admin would.</summary>
    protected void Settings(Action<Settings> edit)
    {
        Settings settings = AscendantEnchantments.Settings.Defaults();
        edit(settings);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "settings.json"), JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    protected void Start(bool server = true, bool dualWield = false) => Host.Start(Root, server, dualWield);

    public void Dispose()
    {
        Host.Stop();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
