using System;
using HedgehogUtils.Boost;
using RoR2;
using SilverTheHedgehog.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SilverTheHedgehog.Tests
{
    /// <summary>
    /// The plug-in is loaded once per test run through the start's host, with all optional mods (a
    /// chest-hiding mod among them); each test starts from an empty scene.
    /// </summary>
    public abstract class Game : IDisposable
    {
        protected Game()
        {
            Host.Load(Host.optionalMods);
            Host.Clear();
            Host.aim = Vector3.forward;
            Host.move = Vector3.zero;
        }

        public void Dispose() => Host.Clear();

        protected static CharacterBody Silver(string skin = "Default", bool knife = false)
        {
            var body = Host.SpawnSilver(skin, knife);
            // No critical hits, so damage comes out exact.
            body.baseCrit = 0f;
            Host.Step(1);
            return body;
        }

        protected static CharacterBody Enemy(Vector3 at)
        {
            var enemy = Host.SpawnEnemy(at);
            Host.Step(1);
            return enemy;
        }

        protected static BoostLogic Meter(CharacterBody body) => body.GetComponent<BoostLogic>();

        protected static string State(CharacterBody body, string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state.GetType().Name;

        protected static float Health(CharacterBody body) => body.healthComponent.health;

        /// <summary>Deals damage from the attacker to the victim as a hit of the given source.</summary>
        protected static void Hit(CharacterBody victim, CharacterBody attacker, float damage, DamageSource source = DamageSource.Primary)
        {
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker ? attacker.gameObject : null, damage = damage, position = victim.corePosition, procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
            });
        }
    }
}
