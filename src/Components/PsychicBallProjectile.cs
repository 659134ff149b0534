/*
 * Runs on the server when the ball object is destroyed, and flings each held PsychicHoldController
 * outward from the ball's position. Every member gets its own direction, and all of them share one
 * damage value and the crit flag. The member list is then cleared.
 */
using RoR2;
using SilverTheHedgehog.Modules;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Components
{
    public class PsychicBallProjectile : MonoBehaviour
    {
        internal readonly List<PsychicHoldController> members = new List<PsychicHoldController>();
        internal CharacterBody attacker;
        internal bool crit;

        private void OnDestroy()
        {
            // Server-only: scatter every held member.
            if (!NetworkServer.active || members.Count == 0) { return; }
            int count = members.Count;
            Vector3 center = transform.position;
            float phase = Random.Range(0f, Mathf.PI * 2f);
            // Damage is the attacker's damage times the scatter factor, or 0 when the attacker is
            // gone.
            float damage = attacker ? attacker.damage * StaticValues.psychicBallScatterDamage : 0f;
            for (int i = 0; i < count; i++)
            {
                PsychicHoldController pc = members[i];
                if (!pc) { continue; }
                // Spread directions evenly over the upper hemisphere.
                float y = Mathf.Lerp(0.2f, 0.85f, (i + 0.5f) / count);
                // Scaling the horizontal part by sqrt(1 − y²) keeps each direction at unit length.
                float xz = Mathf.Sqrt(1f - y * y);
                float a = phase + i * 2.39996f; // golden-angle spacing
                Vector3 hemi = new Vector3(Mathf.Cos(a) * xz, y, Mathf.Sin(a) * xz);
                pc.ServerScatter(hemi, center, attacker, damage, crit);
            }
            members.Clear();
        }
    }
}
