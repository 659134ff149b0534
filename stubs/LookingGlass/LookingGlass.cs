// Working replacement for the LookingGlass mod (not the real mod): its plugin and the language API that puts
// a token's text into a language, where the buff descriptions it shows are looked up.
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
    // The plug-in imports this namespace; it uses nothing from it.
    internal static class ItemStats { }
}
