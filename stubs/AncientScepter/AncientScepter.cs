// Working replacement for the Ancient Scepter mod (not the real mod): its plugin adds the scepter item to the
// item catalog through a content pack.
using System.Collections;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace AncientScepter
{
    [BepInPlugin("com.DestroyedClone.AncientScepter", "AncientScepter", "1.0.0")]
    public class AncientScepterPlugin : BaseUnityPlugin, IContentPackProvider
    {
        public static ItemDef scepter;
        public string identifier => "com.DestroyedClone.AncientScepter";

        void Awake()
        {
            scepter = ScriptableObject.CreateInstance<ItemDef>();
            scepter.name = "ITEM_ANCIENT_SCEPTER";
            scepter.nameToken = "ITEM_ANCIENT_SCEPTER_NAME";
            ContentManager.collectContentPackProviders += add => add(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            args.output.identifier = identifier;
            args.output.itemDefs.Add(new[] { scepter });
            yield break;
        }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
}
