// Replacement for Jotunn (the Valheim modding library, not served here): the NetworkCompatibility
// attribute, localization (LocalizationManager, CustomLocalization) and its BepInEx plugin entry.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Entities;
using Newtonsoft.Json;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds a language's texts from a JSON object of key -> text; a later file overrides an earlier one per key.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            if (string.IsNullOrEmpty(language)) throw new ArgumentException("No language given", nameof(language));
            var texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent) ?? throw new ArgumentException("Empty localization file", nameof(fileContent));
            if (!languages.TryGetValue(language, out var table)) languages[language] = table = new Dictionary<string, string>();
            foreach (var entry in texts)
                if (entry.Value != null) table[Key(entry.Key)] = entry.Value;
        }

        internal bool TryGet(string word, string language, out string text)
        {
            text = null;
            return word != null && language != null && languages.TryGetValue(language, out var table) && table.TryGetValue(Key(word), out text);
        }

        private static string Key(string word) => word.StartsWith("$") ? word.Substring(1) : word;
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>The game's language; the host may change it.</summary>
        public string CurrentLanguage { get; set; } = "English";

        // One localization per mod assembly, in the order they were first asked for.
        private readonly List<(Assembly Owner, CustomLocalization Localization)> localizations = new List<(Assembly, CustomLocalization)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly owner = Assembly.GetCallingAssembly();
            foreach (var entry in localizations) if (entry.Owner == owner) return entry.Localization;
            var localization = new CustomLocalization();
            localizations.Add((owner, localization));
            return localization;
        }

        /// <summary>The current language's text for "$key" or "key" from all localizations (a later one wins),
        /// or the word unchanged when none is known.</summary>
        public string TryTranslate(string word)
        {
            for (int i = localizations.Count - 1; i >= 0; i--)
                if (localizations[i].Localization.TryGet(word, CurrentLanguage, out string text)) return text;
            return word;
        }
    }
}
