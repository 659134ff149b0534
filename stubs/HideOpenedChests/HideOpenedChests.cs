// Plain stand-in for a mod that hides opened chests (not any real mod): a plug-in whose GUID and name mark
// it as one, which is all Silver looks at.
using BepInEx;

namespace HideOpenedChests
{
    [BepInPlugin("stand-in.hideopenedchests", "HideOpenedChests", "1.0.0")]
    public class HideOpenedChestsPlugin : BaseUnityPlugin { }
}
