// Stand-in for R2API (not the real library): language tokens, prefab clones, modded damage types, the stat
// hook, message networking that runs the message through real bytes on this host, sound banks, and a
// plugin for each R2API module GUID that the plug-in depends on.
using System;
using System.Collections.Generic;
using BepInEx;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")] public class ContentManagementPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")] public class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public class LanguagePlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.networking", "R2API.Networking", "1.0.0")] public class NetworkingPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.unlockable", "R2API.Unlockable", "1.0.0")] public class UnlockablePlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.items", "R2API.Items", "1.0.0")] public class ItemsPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.skins", "R2API.Skins", "1.0.0")] public class SkinsPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.sound", "R2API.Sound", "1.0.0")] public class SoundPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.director", "R2API.Director", "1.0.0")] public class DirectorPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.damagetype", "R2API.DamageType", "1.0.0")] public class DamageTypePlugin : BaseUnityPlugin { }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Add(key, value, "en");
        public static void Add(string key, string value, string language)
        {
            if (!Language.languagesByName.TryGetValue(language, out var lang)) Language.languagesByName[language] = lang = new Language(language);
            lang.SetStringByToken(key, value);
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy of the original that is a prefab (not live in the scene); registered for networking when asked.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            var clone = Engine.CloneAsPrefab(original, name);
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            static readonly List<byte[]> banks = new List<byte[]>();
            /// <summary>
            /// Only keeps the bytes and returns the list's new count as the ID; the real SoundAPI
            /// loads the bank into the Wwise sound engine and returns the bank ID that engine
            /// reports.
            /// </summary>
            public static uint Add(byte[] bank) { banks.Add(bank); return (uint)banks.Count; }
            public static int Count => banks.Count;
        }
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }
        static int reserved;
        static DamageAPI()
        {
            // Types carried by an inflictor's holder component join the damage it deals.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, damageInfo) =>
            {
                var holder = damageInfo != null && damageInfo.inflictor ? damageInfo.inflictor.GetComponent<ModdedDamageTypeHolderComponent>() : null;
                if (holder) holder.CopyTo(damageInfo);
                orig(self, damageInfo);
            };
        }
        public static ModdedDamageType ReserveDamageType()
        {
            if (reserved >= 64) throw new InvalidOperationException("No more modded damage types can be reserved.");
            return (ModdedDamageType)reserved++;
        }
        static ulong Bit(ModdedDamageType type) => 1ul << (int)type;
        public static void AddModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type) => combo.moddedMask |= Bit(type);
        public static bool HasModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type) => (combo.moddedMask & Bit(type)) != 0;
        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType type) => AddModdedDamageType(ref info.damageType, type);
        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType type) => HasModdedDamageType(ref info.damageType, type);
        public static void AddModdedDamageType(this BlastAttack attack, ModdedDamageType type) => AddModdedDamageType(ref attack.damageType, type);

        public class ModdedDamageTypeHolderComponent : MonoBehaviour
        {
            [SerializeField] ulong mask;
            public void Add(ModdedDamageType type) => mask |= Bit(type);
            public bool Remove(ModdedDamageType type) { bool had = Has(type); mask &= ~Bit(type); return had; }
            public bool Has(ModdedDamageType type) => (mask & Bit(type)) != 0;
            public void CopyTo(DamageInfo info) => info.damageType.moddedMask |= mask;
            public void CopyTo(BlastAttack attack) => attack.damageType.moddedMask |= mask;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs : EventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, jumpPowerMultAdd;
            public float baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd, critAdd, armorAdd;
            public int jumpCountAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        static RecalculateStatsAPI()
        {
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                // The added coefficients are applied only after the whole original method has run,
                // so in this stub the base method's health top-up for a raised maximum never sees
                // baseHealthAdd or healthMultAdd; R2API inserts them inside the game's own
                // calculation instead.
                orig(self);
                var args = new StatHookEventArgs();
                GetStatCoefficients?.Invoke(self, args);
                self.maxHealth = (self.maxHealth + args.baseHealthAdd) * (1f + args.healthMultAdd);
                self.regen = (self.regen + args.baseRegenAdd) * (1f + args.regenMultAdd);
                self.moveSpeed = (self.moveSpeed + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
                self.jumpPower *= 1f + args.jumpPowerMultAdd;
                self.damage = (self.damage + args.baseDamageAdd) * (1f + args.damageMultAdd);
                self.attackSpeed = (self.attackSpeed + args.baseAttackSpeedAdd) * (1f + args.attackSpeedMultAdd);
                self.crit += args.critAdd;
                self.armor += args.armorAdd;
                self.maxJumpCount += args.jumpCountAdd;
            };
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> registered = new HashSet<Type>();
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }
    public interface INetMessage : ISerializableObject { void OnReceived(); }

    public static class NetMessageExtensions
    {
        /// <summary>On this host every destination is here: the message is written to bytes, read into a new instance and received.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!R2API.Networking.NetworkingAPI.registered.Contains(type)) throw new InvalidOperationException(type.Name + " is not a registered message type.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}
