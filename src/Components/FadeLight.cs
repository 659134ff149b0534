/*
 * Dims a sibling Light linearly from its Awake-time intensity to zero, then holds it there;
 * without a Light nothing happens.
 */
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Fades the object's light from its starting intensity to zero over duration.
    /// </summary>
    public class FadeLight : MonoBehaviour
    {
        public float duration = 0.3f;
        private Light fadingLight;
        private float startIntensity;
        private float age;

        private void Awake()
        {
            fadingLight = GetComponent<Light>();
            if (fadingLight) startIntensity = fadingLight.intensity;
        }

        private void Update()
        {
            if (!fadingLight) return;
            age += Time.deltaTime;
            // With duration 0.3 and start 2, age 0.15 gives 2 × 0.5 = 1. The clamp keeps zero
            // afterwards, and Max stops a zero duration dividing by zero.
            fadingLight.intensity = startIntensity * Mathf.Clamp01(1f - age / Mathf.Max(0.0001f, duration));
        }
    }
}
