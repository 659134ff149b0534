/*
 * Registers itself as a content pack provider and, when the game asks, fills one content pack from
 * Content's lists and copies it out. Initialize only subscribes, and the game then drives the
 * loading steps, so this provider adds nothing until Initialize has run.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// Publishes what Content collected as the mod's content pack, so the game's catalogs hold it.
    /// </summary>
    internal class ContentPacks : IContentPackProvider
    {
        internal ContentPack contentPack = new ContentPack();

        public string identifier => SilverTheHedgehogPlugin.MODUID;

        public void Initialize()
        {
            // Each call adds one more subscription, and each one hands over this same provider.
            ContentManager.collectContentPackProviders += addContentPackProvider => addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            // The arrays are snapshots, so whatever is added to Content after this step stays out
            // of the pack.
            contentPack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(Content.survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(Content.unlockableDefs.ToArray());
            contentPack.skillDefs.Add(Content.skillDefs.ToArray());
            contentPack.skillFamilies.Add(Content.skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(Content.entityStates.ToArray());
            contentPack.buffDefs.Add(Content.buffDefs.ToArray());
            contentPack.effectDefs.Add(Content.effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            // There is no work to wait for, so progress is reported as complete at once.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
