/*
 * Keeps static lists of Silver's game content, one per kind, which building code fills through the
 * Add methods; SilverTheHedgehogCharacter, for one, adds its body prefab, survivor, unlockables,
 * skills and skill families here. ContentPacks reads the lists when the game loads static content,
 * so every Add must happen before then. Nothing is checked on adding: a duplicate or a null goes
 * in as given.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// Collects everything the mod adds to the game. ContentPacks hands it all to the game as one
    /// content pack.
    /// </summary>
    internal static class Content
    {
        /// <summary>
        /// The list references never change; only their contents grow, and nothing here removes an
        /// entry.
        /// </summary>
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        /// <summary>
        /// Entity states are held as types, not instances, which is the form the content pack takes
        /// them in.
        /// </summary>
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab) => bodyPrefabs.Add(bodyPrefab);

        internal static void AddProjectilePrefab(GameObject projectilePrefab) => projectilePrefabs.Add(projectilePrefab);

        internal static void AddSurvivorDef(SurvivorDef survivorDef) => survivorDefs.Add(survivorDef);

        internal static void AddUnlockableDef(UnlockableDef unlockableDef) => unlockableDefs.Add(unlockableDef);

        internal static void AddSkillDef(SkillDef skillDef) => skillDefs.Add(skillDef);

        internal static void AddSkillFamily(SkillFamily skillFamily) => skillFamilies.Add(skillFamily);

        internal static void AddEntityState(Type entityState) => entityStates.Add(entityState);

        internal static void AddBuffDef(BuffDef buffDef) => buffDefs.Add(buffDef);

        internal static void AddEffectDef(EffectDef effectDef) => effectDefs.Add(effectDef);

        internal static void AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef) => networkSoundEventDefs.Add(networkSoundEventDef);
    }
}
