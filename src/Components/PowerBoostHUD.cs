using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Plays the power boost particles on the HUD while the local Silver power boosts, and stops
    /// them otherwise.
    /// </summary>
    public class PowerBoostHUD : MonoBehaviour
    {
        internal PowerBoostLogic logic;
        private ParticleSystem particles;

        private void Awake()
        {
            particles = GetComponent<ParticleSystem>();
        }

        private void Update()
        {
            if (!particles) return;
            bool show = logic && logic.body && logic.powerBoosting && logic.body.HasBuff(Modules.Buffs.boostBuff);
            if (show && !particles.isPlaying) particles.Play();
            else if (!show && particles.isPlaying) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
