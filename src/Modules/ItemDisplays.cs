using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// The game's item display prefabs, by item name, taken from a vanilla survivor's display
    /// rules so the body's own rules can point at them.
    /// </summary>
    internal static class ItemDisplays
    {
        internal static readonly Dictionary<string, GameObject> itemDisplayPrefabs = new Dictionary<string, GameObject>();

        internal static void PopulateDisplays()
        {
            // Nothing is gathered when the vanilla body or its rule set is missing.
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            var modelLocator = commando ? commando.GetComponent<ModelLocator>() : null;
            var model = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model || !model.itemDisplayRuleSet) return;
            foreach (var rule in model.itemDisplayRuleSet.rules)
            {
                if (rule.followerPrefab) itemDisplayPrefabs[rule.followerPrefab.name] = rule.followerPrefab;
            }
        }
    }
}
