/*
 * Checks startup against the World fixture: a fresh run must mark the plugin ready, write the
 * settings, localization and per-kind effect files, and register each default effect as an
 * exclusive definition allowed only on its rule's weapon. A Ruler chance of 2 must instead leave
 * the plugin off and log why.
 */
using System.IO;
using System.Linq;
using AscendantEnchantments;
using EpicLoot;
using Xunit;

namespace Tests;

public class StartTests : World
{
    [Fact]
    public void EmptyFolderGetsItsFilesAndTenExclusiveEffects()
    {
        Start();
        Assert.True(Plugin.Ready);
        Assert.True(File.Exists(Path.Combine(Folder, "settings.json")));
        Assert.True(File.Exists(Path.Combine(Folder, "localizations", "English.json")));
        Assert.True(File.Exists(Path.Combine(Folder, "localizations", "Korean.json")));
        foreach (var (kind, rule) in AscendantEnchantments.Settings.Defaults().Effects)
        {
            Assert.True(File.Exists(Path.Combine(Folder, "effects", kind + ".json")));
            MagicItemEffectDefinition definition = MagicItemEffectDefinitions.AllDefinitions["AAE_" + kind];
            Assert.Equal(new[] { rule.Weapon }, definition.Requirements.AllowedItemNames);
            Assert.True(definition.Requirements.ExclusiveSelf);
        }
    }

    [Fact]
    public void OutOfRangeSettingsLeaveThePluginOffWithTheErrorLogged()
    {
        // A chance of 2 is out of range, so Start is expected to refuse and log the offending
        // setting.
        Settings(s => s.Effects[Kind.Ruler].Chance = 2);
        Start();
        Assert.False(Plugin.Ready);
        Assert.Contains(BepInEx.Logging.Logger.History, line => line.Contains("disabled") && line.Contains("Unsafe range Ruler.Chance"));
    }
}
