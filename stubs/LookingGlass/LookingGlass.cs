// Working replacement for the LookingGlass mod (not the real mod): its plugin and the language API that puts
// a token's text into a language, where the buff and item descriptions it shows are looked up.
using BepInEx;
using RoR2;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin { }
}

namespace LookingGlass.LookingGlassLanguage
{
    public static class LookingGlassLanguageAPI
    {
        public static void SetupToken(Language language, string token, string value) => language.SetStringByToken(token, value);
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    /// <summary>The buff text LookingGlass shows: the tokens NAME_ and DESCRIPTION_ plus the buff's name.</summary>
    public static class BuffText
    {
        public static string Name(BuffDef buff) => Language.GetString("NAME_" + buff.name);
        public static string Description(BuffDef buff) => Language.GetString("DESCRIPTION_" + buff.name);
    }
}
