/*
 * Five on-off options, each kept as a cached ConfigEntry from the plug-in's own config file and
 * handed out by an accessor of the same name. ReadConfig calls all five, which binds every entry,
 * so all of them exist in the file whether or not anything reads them.
 */
using BepInEx.Configuration;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// The mod's options. Each entry is bound the first time it is asked for, so EnableLogs already
    /// answers for the log lines Awake writes before ReadConfig runs.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Each field stays null until its accessor is first called.
        /// </summary>
        private static ConfigEntry<bool> enableLogs;
        private static ConfigEntry<bool> forceUnlockVeniceSkin;
        private static ConfigEntry<bool> forceUnlockMastery;
        private static ConfigEntry<bool> forceUnlockMetalSkin;
        private static ConfigEntry<bool> forceUnlockKnife;

        internal static void ReadConfig()
        {
            EnableLogs();
            ForceUnlockVeniceSkin();
            ForceUnlockMastery();
            ForceUnlockMetalSkin();
            ForceUnlockKnife();
        }

        /// <summary>
        /// The ?? keeps the entry bound first, so every later call, before or after ReadConfig,
        /// returns that same object.
        /// </summary>
        public static ConfigEntry<bool> EnableLogs() => enableLogs ?? (enableLogs = Bind("General", "Enable Logs", false, "Writes Silver's message and warning lines to the log."));

        public static ConfigEntry<bool> ForceUnlockVeniceSkin() => forceUnlockVeniceSkin ?? (forceUnlockVeniceSkin = Bind("Unlocks", "Unlock Venice Skin", false, "Unlocks the Venice the Mink skin."));

        public static ConfigEntry<bool> ForceUnlockMastery() => forceUnlockMastery ?? (forceUnlockMastery = Bind("Unlocks", "Unlock Mastery Skin", false, "Unlocks the Silver's Future skin."));

        public static ConfigEntry<bool> ForceUnlockMetalSkin() => forceUnlockMetalSkin ?? (forceUnlockMetalSkin = Bind("Unlocks", "Unlock Metal Skin", false, "Unlocks the Metal Silver skin."));

        public static ConfigEntry<bool> ForceUnlockKnife() => forceUnlockKnife ?? (forceUnlockKnife = Bind("Unlocks", "Unlock Psychic Knife", false, "Unlocks the Psychic Knife primary."));

        private static ConfigEntry<bool> Bind(string section, string key, bool defaultValue, string description)
        {
            // Every entry is bound through the plug-in instance, so no accessor may be called
            // before SilverTheHedgehogPlugin.instance is set.
            return SilverTheHedgehogPlugin.instance.Config.Bind(section, key, defaultValue, description);
        }
    }
}
