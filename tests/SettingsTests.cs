/*
 * Checks how settings are stored, loaded and shared. An older revision is backed up once and
 * migrated. Texts come from defaults merged with edited language files. Disk edits are
 * hot-reloaded, while invalid ones warn and keep the last good values. Effect definitions reload
 * as a set of ten, and a client asks the server for its settings until a valid answer arrives.
 * Every Rule field is checked against its range. Of, Read and Write work on the settings folder,
 * Warnings counts the "Settings unchanged" log lines, and Sent counts outbox RPCs by method and
 * target. The JsonEdit.Also extension edits a JObject in place and returns it, so read, edit and
 * write fit on one line.
 */
using System;
using System.IO;
using System.Linq;
using AscendantEnchantments;
using EpicLoot;
using Example;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Log = BepInEx.Logging.Logger;

namespace Tests;

public class SettingsTests : World
{
    string Of(string file) => Path.Combine(Folder, file);
    JObject Read(string file) => JObject.Parse(File.ReadAllText(Of(file)));
    void Write(string file, JObject json) => File.WriteAllText(Of(file), json.ToString());
    /// <summary>
    /// Counts every past warning, so each test compares before and after values.
    /// </summary>
    int Warnings => Log.History.Count(l => l.Contains("Settings unchanged"));
    static int Sent(string method, long target) => ZRoutedRpc.instance.Outbox.Count(s => s.Method == method && s.Target == target);

    [Theory, InlineData(0, "backup-0.1.0"), InlineData(5, "backup-0.1.5")]
    public void OlderSettingsAreBackedUpAndMigrated(int revision, string backup)
    {
        // Starts and stops once so the files exist before they are rewritten.
        Start(); Host.Stop();
        Settings(s => { s.Revision = revision; s.Effects[Kind.Rampage].Multiplier = .9f; s.Effects[Kind.Impact].Duration = 4; });
        Write("effects/Ruler.json", Read("effects/Ruler.json").Also(j => j["SelectionWeight"] = .18));
        Write("effects/Flurry.json", Read("effects/Flurry.json").Also(j => j["SelectionWeight"] = .5));
        Write("localizations/English.json", Read("localizations/English.json").Also(j => { j["aae_ruler_desc"] = "Hits may drop an ice blade, damaging and greatly slowing nearby enemies."; j["aae_flurry_desc"] = "Mine"; }));
        // Starting twice shows that a second start after migrating makes no second backup.
        Start(); Start();
        Assert.True(Plugin.Ready);
        // The single backup folder is named after the old revision, e.g. revision 5 becomes
        // backup-0.1.5.
        Assert.Equal(new[] { Of(backup) }, Directory.GetDirectories(Folder, "backup-*"));
        Assert.Equal(revision, (int)Read(backup + "/settings.json")["Revision"]);
        // The backup keeps the effect files as they were before migration.
        Assert.Equal(.18, (double)Read(backup + "/effects/Ruler.json")["SelectionWeight"]);
        JObject settings = Read("settings.json");
        Assert.Equal(10, (int)settings["Revision"]);
        // Migration rewrites the edited Rampage multiplier of 0.9 to 0.8, removes Oracle's Chance
        // and brings the Impact duration from 4 to 3.
        Assert.Equal(.8f, (float)settings["Effects"]["Rampage"]["Multiplier"]);
        Assert.Null(settings["Effects"]["Oracle"]["Chance"]);
        Assert.Equal(3, Plugin.Rule(Kind.Impact).Duration);
        // The Ruler weight of 0.18 is replaced by 0.3, while the Flurry weight of 0.5 is kept.
        Assert.Equal((.3, .5), ((double)Read("effects/Ruler.json")["SelectionWeight"], (double)Read("effects/Flurry.json")["SelectionWeight"]));
        JObject english = Read("localizations/English.json");
        // The Ruler text in that older wording is replaced, while the custom Flurry text is kept.
        Assert.Equal(("Hits may drop an ice blade, slowing nearby enemies and leaving a damaging frost field.", "Mine"), ((string)english["aae_ruler_desc"], (string)english["aae_flurry_desc"]));
    }

    [Fact]
    public void TextsComeFromDefaultsAndEditedFilesInTheCurrentLanguage()
    {
        // A 1 s storm lets the cooldown show within the test.
        Settings(s => s.Effects[Kind.Gale].Duration = 1);
        Directory.CreateDirectory(Of("localizations"));
        // The Korean file holds only the cooldown text, whose {0} receives the seconds left.
        File.WriteAllText(Of("localizations/Korean.json"), "{\"aae_gale_cooldown\": \"폭풍 대기 {0}\"}");
        Start();
        Player player = Host.SpawnPlayer("NyphrionWindblessed_CL");
        Host.Seconds(1);
        LocalizationManager.Instance.CurrentLanguage = "Korean";
        // The Ruler name is not in the file, so it comes from the built-in Korean defaults.
        string ruler = LocalizationManager.Instance.TryTranslate("$aae_ruler");
        Host.Press(player, secondary: true); Host.Seconds(2); Host.Press(player, secondary: true);
        LocalizationManager.Instance.CurrentLanguage = "English";
        Host.Seconds(2); Host.Press(player, secondary: true);
        Assert.Equal("지배자", ruler);
        // The cooldown message follows the current language: the Korean text with 14, then English
        // with 12 s two seconds later.
        Assert.Equal(new[] { "폭풍 대기 14", "Nyphrion is gathering the storm... (12s)" }, MessageHud.instance.m_shown);
        // The missing Korean Ruler name has been added to the file on disk.
        Assert.Equal("지배자", (string)Read("localizations/Korean.json")["aae_ruler"]);
    }

    [Fact]
    public void EditedSettingsReloadAndInvalidOnesWarnUntilFixed()
    {
        Start();
        Settings(s => s.Effects[Kind.Ruler].Multiplier = 4);
        // 2.1 s is enough for the edit on disk to be picked up.
        Host.Seconds(2.1f);
        Assert.Equal(4, Plugin.Rule(Kind.Ruler).Multiplier);
        // Applying the reload broadcasts AAE_Config to everybody once.
        Assert.Equal(1, Sent("AAE_Config", ZRoutedRpc.Everybody));
        // A chance over 1, a weapon that belongs to another kind, and a missing Chariot entry are
        // each invalid.
        foreach (Action<Settings> bad in new Action<Settings>[] { s => s.Effects[Kind.Ruler].Chance = 2, s => s.Effects[Kind.Ruler].Weapon = "HastielRageborn_CL", s => s.Effects.Remove(Kind.Chariot) })
        {
            int before = Warnings;
            Settings(bad);
            Host.Seconds(4.1f);
            // Each bad edit logs two warnings in 4.1 s, so the warning repeats while the file
            // stays broken.
            Assert.Equal(before + 2, Warnings);
            Assert.Equal(4, Plugin.Rule(Kind.Ruler).Multiplier);
            // The last good Multiplier of 4 and Chance of 0.3 stay in force.
            Assert.Equal(.3f, Plugin.Rule(Kind.Ruler).Chance);
        }
        Settings(s => s.Effects[Kind.Ruler].Multiplier = 5);
        Host.Seconds(2.1f);
        Assert.Equal(5, Plugin.Rule(Kind.Ruler).Multiplier);
        // Only the successful reload broadcasts, so the count reaches just 2.
        Assert.Equal(2, Sent("AAE_Config", ZRoutedRpc.Everybody));
    }

    [Fact]
    public void TouchingAnEffectFileReloadsAllTenAndABadOneKeepsThem()
    {
        Start();
        MagicItemEffectDefinition ruler = MagicItemEffectDefinitions.AllDefinitions["AAE_Ruler"];
        // Changes Gale's display text and tries to loosen its item restriction.
        Write("effects/Gale.json", Read("effects/Gale.json").Also(j => { j["DisplayText"] = "Edited"; j["Requirements"]["AllowedItemNames"] = new JArray("Bow"); j["Requirements"]["ExclusiveSelf"] = false; }));
        Host.Seconds(2.1f);
        MagicItemEffectDefinition gale = MagicItemEffectDefinitions.AllDefinitions["AAE_Gale"];
        // The new display text is taken, but the allowed item and ExclusiveSelf are reset to the
        // bow and true.
        Assert.Equal(("Edited", "NyphrionWindblessed_CL", true), (gale.DisplayText, gale.Requirements.AllowedItemNames.Single(), gale.Requirements.ExclusiveSelf));
        // The Ruler definition is a new object too, so touching one file reloads all ten.
        Assert.NotSame(ruler, MagicItemEffectDefinitions.AllDefinitions["AAE_Ruler"]);
        Assert.Equal(1, Sent("AAE_Config", ZRoutedRpc.Everybody));
        Write("effects/Ruler.json", Read("effects/Ruler.json").Also(j => j["Type"] = "AAE_Other"));
        Host.Seconds(2.1f);
        // A bad Ruler type leaves the whole set untouched, down to the same Gale object.
        Assert.Same(gale, MagicItemEffectDefinitions.AllDefinitions["AAE_Gale"]);
        Assert.Contains(Log.History, l => l.Contains("Settings unchanged: Invalid definition Ruler"));
    }

    [Fact]
    public void ClientAsksTheServerUntilItsSettingsArrive()
    {
        Settings(s => s.Effects[Kind.Ruler].Multiplier = 3);
        Start();
        // A request from peer 2 produces a targeted AAE_Config answer, which is saved to be
        // replayed later.
        ZRoutedRpc.instance.Deliver(2, "AAE_RequestConfig", new ZPackage());
        byte[] answer = ZRoutedRpc.instance.Outbox.Single(s => s.Method == "AAE_Config" && s.Target == 2).Payload;
        Settings(s => s.Effects[Kind.Ruler].Multiplier = 5);
        // Restarts as a client whose own file says 5.
        Start(server: false);
        Host.Seconds(5.1f);
        // Two requests to the server in 5.1 s while no settings have arrived.
        Assert.Equal(2, Sent("AAE_RequestConfig", 1));
        // The answer holds a settings string and a JSON array of definitions.
        ZPackage inner = new ZPackage(answer).ReadPackage(), nine = new(), outer = new();
        nine.Write(inner.ReadString());
        // Dropping the first definition leaves nine.
        nine.Write(JsonConvert.SerializeObject(JArray.Parse(inner.ReadString()).Skip(1)));
        outer.Write(nine);
        MagicItemEffectDefinition chariot = MagicItemEffectDefinitions.AllDefinitions["AAE_Chariot"];
        // The same answer from peer 3, which is not the server, is ignored.
        ZRoutedRpc.instance.Deliver(3, "AAE_Config", new ZPackage(answer));
        // Nine definitions are rejected with "Invalid definitions", and the local 5 stays.
        Assert.Equal("Invalid definitions", Record.Exception(() => ZRoutedRpc.instance.Deliver(1, "AAE_Config", new ZPackage(outer.GetArray())))?.Message);
        Assert.Equal(5, Plugin.Rule(Kind.Ruler).Multiplier);
        ZRoutedRpc.instance.Deliver(1, "AAE_Config", new ZPackage(answer));
        // The server's valid answer applies its Multiplier of 3.
        Assert.Equal(3, Plugin.Rule(Kind.Ruler).Multiplier);
        // The definitions are rebuilt from the answer.
        Assert.NotSame(chariot, MagicItemEffectDefinitions.AllDefinitions["AAE_Chariot"]);
        Settings(s => s.Effects[Kind.Ruler].Multiplier = 6);
        Host.Seconds(6);
        Assert.Equal(3, Plugin.Rule(Kind.Ruler).Multiplier);
        // Once settings have arrived, local file edits are ignored and no further requests are
        // sent.
        Assert.Equal(2, Sent("AAE_RequestConfig", 1));
    }

    [Theory]
    [InlineData(Kind.Ruler, "Chance", 1.01, false), InlineData(Kind.Ruler, "Chance", 1.0, true), InlineData(Kind.Ruler, "Slow", 1.0, false)]
    [InlineData(Kind.FlameKing, "Delay", 0.0, false), InlineData(Kind.Oracle, "Duration", 0.0, false)]
    [InlineData(Kind.Ruler, "FieldDuration", 30.5, false)]
    [InlineData(Kind.Flurry, "Count", 0, false), InlineData(Kind.Rampage, "MaxCount", 21, false)]
    [InlineData(Kind.Chariot, "Radius", 30.5, false), InlineData(Kind.Overdrive, "HasteMax", 3.1, false)]
    [InlineData(Kind.Impact, "ReloadSpeed", .9, false), InlineData(Kind.Impact, "ReloadSpeed", 10.5, false)]
    [InlineData(Kind.Gale, "ActionSpeed", .9, false), InlineData(Kind.Gale, "ActionSpeed", 20.5, false), InlineData(Kind.Gale, "ActionSpeed", 20.0, true)]
    [InlineData(Kind.DeepSleep, "Multiplier", -1.0, false), InlineData(Kind.DeepSleep, "Multiplier", double.NaN, false)]
    public void EachFieldKindHasItsRange(Kind kind, string field, double value, bool ok)
    {
        // Writes the raw value into the named Rule field, converted to the field's type, so one
        // theory covers float and int fields.
        Settings(s => { var f = typeof(Rule).GetField(field); f.SetValue(s.Effects[kind], Convert.ChangeType(value, f.FieldType)); });
        Start();
        Assert.Equal(ok, Plugin.Ready);
        // Negative and NaN values are reported as "Invalid" and other out-of-range values as
        // "Unsafe range", e.g. ReloadSpeed 0.9 or 10.5 and ActionSpeed 20.5, while ActionSpeed 20
        // and Chance 1.0 are accepted.
        if (!ok) Assert.Contains(Log.History, l => l.Contains($"disabled: System.Exception: {(value < 0 || double.IsNaN(value) ? "Invalid" : "Unsafe range")} {kind}.{field}"));
    }

    [Fact]
    public void ARuleReadsOnlyItsKindsFieldsAndAnUnknownWeaponFails()
    {
        Settings(s => { });
        // Count is not one of Ruler's fields, and Chance is removed from the file.
        Write("settings.json", Read("settings.json").Also(j => { j["Effects"]["Ruler"]["Count"] = 0; ((JObject)j["Effects"]["Ruler"]).Remove("Chance"); }));
        Start();
        Assert.True(Plugin.Ready);
        // The removed Chance falls back to 0.3, and Count keeps 1 because Ruler ignores it.
        Assert.Equal((.3f, 1), (Plugin.Rule(Kind.Ruler).Chance, Plugin.Rule(Kind.Ruler).Count));
        Write("settings.json", Read("settings.json").Also(j => j["Effects"]["Ruler"]["Weapon"] = "Nope"));
        Start();
        // An unknown weapon name stops the plugin from becoming Ready.
        Assert.False(Plugin.Ready);
        Assert.Contains(Log.History, l => l.Contains("Unknown effect weapon: Nope"));
    }
}

static class JsonEdit
{
    internal static JObject Also(this JObject json, Action<JObject> edit) { edit(json); return json; }
}
