// Stand-in for the game's hook assembly (MMHOOK's On.RoR2 events), not the real one: `+=` adds a hook, and
// the stand-in method runs its hooks around its own body, the hook added last outermost.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    internal static class HookChain
    {
        /// <summary>Wraps the body in each hook in the order added, so the last one added runs first.</summary>
        internal static TOrig Build<TOrig, THook>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap)
        {
            var chain = body;
            foreach (var hook in hooks.ToArray()) chain = wrap(hook, chain);
            return chain;
        }
    }

    public static class FootstepHandler
    {
        public delegate void orig_Footstep_string_GameObject(global::RoR2.FootstepHandler self, string childName, GameObject footstepEffect);
        public delegate void hook_Footstep_string_GameObject(orig_Footstep_string_GameObject orig, global::RoR2.FootstepHandler self, string childName, GameObject footstepEffect);
        internal static readonly List<hook_Footstep_string_GameObject> hooks = new List<hook_Footstep_string_GameObject>();
        /// <summary>
        /// Adding a hook here only stores the delegate in the list, and it runs only when the
        /// matching Run is called, unlike MMHOOK, where adding a hook detours the game method
        /// itself so that every call to it goes through the hook chain.
        /// </summary>
        public static event hook_Footstep_string_GameObject Footstep_string_GameObject { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Run(global::RoR2.FootstepHandler self, string childName, GameObject effect, orig_Footstep_string_GameObject body)
        {
            HookChain.Build(hooks, body, (h, inner) => (s, c, e) => h(inner, s, c, e))(self, childName, effect);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly List<hook_TakeDamage> hooks = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage body)
        {
            HookChain.Build(hooks, body, (h, inner) => (s, d) => h(inner, s, d))(self, info);
        }
    }

    public static class GenericSkill
    {
        public delegate bool orig_ExecuteIfReady(global::RoR2.GenericSkill self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.GenericSkill self);
        internal static readonly List<hook_ExecuteIfReady> hooks = new List<hook_ExecuteIfReady>();
        public static event hook_ExecuteIfReady ExecuteIfReady { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static bool Run(global::RoR2.GenericSkill self, orig_ExecuteIfReady body)
        {
            return HookChain.Build(hooks, body, (h, inner) => s => h(inner, s))(self);
        }
    }

    public static class InteractionDriver
    {
        public delegate GameObject orig_FindBestInteractableObject(global::RoR2.InteractionDriver self);
        public delegate GameObject hook_FindBestInteractableObject(orig_FindBestInteractableObject orig, global::RoR2.InteractionDriver self);
        internal static readonly List<hook_FindBestInteractableObject> hooks = new List<hook_FindBestInteractableObject>();
        public static event hook_FindBestInteractableObject FindBestInteractableObject { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static GameObject Run(global::RoR2.InteractionDriver self, orig_FindBestInteractableObject body)
        {
            return HookChain.Build(hooks, body, (h, inner) => s => h(inner, s))(self);
        }
    }

    public static class UserProfile
    {
        public delegate void orig_OnLogin(global::RoR2.UserProfile self);
        public delegate void hook_OnLogin(orig_OnLogin orig, global::RoR2.UserProfile self);
        internal static readonly List<hook_OnLogin> hooks = new List<hook_OnLogin>();
        public static event hook_OnLogin OnLogin { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Run(global::RoR2.UserProfile self, orig_OnLogin body)
        {
            HookChain.Build(hooks, body, (h, inner) => s => h(inner, s))(self);
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly List<hook_RecalculateStats> hooks = new List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Run(global::RoR2.CharacterBody self, orig_RecalculateStats body)
        {
            HookChain.Build(hooks, body, (h, inner) => s => h(inner, s))(self);
        }
    }

    public static class CharacterDeathBehavior
    {
        public delegate void orig_OnDeath(global::RoR2.CharacterDeathBehavior self);
        public delegate void hook_OnDeath(orig_OnDeath orig, global::RoR2.CharacterDeathBehavior self);
        internal static readonly List<hook_OnDeath> hooks = new List<hook_OnDeath>();
        public static event hook_OnDeath OnDeath { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Run(global::RoR2.CharacterDeathBehavior self, orig_OnDeath body)
        {
            HookChain.Build(hooks, body, (h, inner) => s => h(inner, s))(self);
        }
    }
}
