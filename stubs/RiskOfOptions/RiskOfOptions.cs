// Working replacement for the Risk of Options mod (not the real mod): each mod's settings page keeps its icon
// and options, and changing a checkbox sets its config entry, which raises SettingChanged.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        public class ModPage
        {
            public Sprite icon;
            public readonly List<BaseOption> options = new List<BaseOption>();
        }
        /// <summary>The settings pages, by the name of the assembly that made them.</summary>
        public static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();
        static ModPage Page(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            if (!pages.TryGetValue(name, out var page)) pages[name] = page = new ModPage();
            return page;
        }
        public static void SetModIcon(Sprite icon) => Page(Assembly.GetCallingAssembly()).icon = icon;
        public static void AddOption(BaseOption option) => Page(Assembly.GetCallingAssembly()).options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract string Name { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        readonly ConfigEntry<bool> entry;
        public CheckBoxOption(ConfigEntry<bool> configEntry) { entry = configEntry; }
        public override string Name => entry.Definition.Key;
        /// <summary>The checkbox: reads and sets its config entry.</summary>
        public bool Value { get => entry.Value; set => entry.Value = value; }
    }
}
