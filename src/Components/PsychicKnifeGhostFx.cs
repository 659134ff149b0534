/*
 * Animates a ghost X on the `x` transform and drives four tip trails. `Start` shrinks the X to a
 * flat sliver and builds the trails switched off. Each `LateUpdate` computes an X and Y scale from
 * `age`: open, settle, then close. It moves every trail to its tip and turns emitting on once
 * `age` passes `openTime`. `OnDestroy` hands the trails a delayed destroy. If the ghost dies
 * before closing, it spawns a `PsychicKnifeVanish` copy that finishes the close on its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// The ghost's X opens quickly, holds, and closes shortly before it despawns.
    /// Trails from its four tips start only once the opening is done.
    /// </summary>
    public class PsychicKnifeGhostFx : MonoBehaviour
    {
        /// <summary>
        /// The animated model; when unassigned, `Start` and `LateUpdate` do nothing and no trails
        /// are made.
        /// </summary>
        public Transform x;

        // half-extent of the X in local space
        private static readonly Vector3[] tips = {
            new Vector3(0.48f,  0.48f, 0f), new Vector3(-0.48f,  0.48f, 0f),
            new Vector3(0.48f, -0.48f, 0f), new Vector3(-0.48f, -0.48f, 0f),
        };

        /// <summary>
        /// Total seconds the ghost is expected to live; the close phase is placed at its end, not
        /// at any timer here.
        /// </summary>
        public float lifetime = 1f;

        public Color trailColor = Color.cyan;
        public float trailWidth = 0.08f;
        public float trailTime = 0.16f;

        public Material trailMaterial;

        /// <summary>
        /// Filled in tip order, so `trails[i]` always follows `tips[i]`.
        /// </summary>
        private readonly List<TrailRenderer> trails = new List<TrailRenderer>();
        private bool trailsOn;

        /// <summary>
        /// Also reused as the length of the settle phase, which ends at 0.09 + 0.09 = 0.18.
        /// </summary>
        private const float openTime = 0.09f;
        private const float closeTime = 0.14f;

        private Vector3 baseScale;
        private float age;

        private void Start()
        {
            if (!x) return;
            baseScale = x.localScale;
            // Starts at a quarter of the width and zero height, matching the first frame of the
            // open lerp.
            x.localScale = new Vector3(baseScale.x * 0.25f, 0f, baseScale.z);

            if (!trailMaterial) return;
            // off until the open animation finishes, or the trail is dots at origin
            for (int i = 0; i < tips.Length; i++)
            {
                GameObject trailObject = new GameObject("SilverKnifeTrail");
                // Trails are separate root objects, not children, so they survive the ghost and
                // can outlive it in `OnDestroy`.
                trailObject.transform.position = x.TransformPoint(tips[i]);
                TrailRenderer trail = trailObject.AddComponent<TrailRenderer>();
                trail.sharedMaterial = trailMaterial;
                trail.time = trailTime;
                trail.minVertexDistance = 0.15f;
                trail.widthMultiplier = trailWidth;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(trailColor, 0.4f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = gradient;

                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                trail.autodestruct = false;
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                trail.emitting = false;
                trails.Add(trail);
            }
        }

        private void LateUpdate()
        {
            if (!x) return;

            // Scales default to 1, so after the settle phase and before the close the X sits at
            // exactly `baseScale`.
            age += Time.deltaTime;
            float scaleX = 1f;
            float scaleY = 1f;
            if (age < openTime)
            {
                // opens with both axes growing past full size
                float t = age / openTime;
                // Quadratic ease-out: at age 0.045, t = 0.5 and e = 0.75, giving scaleX about 0.87
                // and scaleY about 0.86.
                float e = 1f - (1f - t) * (1f - t); // ease out
                scaleX = Mathf.Lerp(0.25f, 1.08f, e);
                scaleY = Mathf.Lerp(0f, 1.15f, e);
            }
            else if (age < 0.18f)
            {
                // short double beat, not a pulse: wide then settled
                float t = (age - openTime) / openTime;
                // t runs 0 to 1 across 0.09–0.18, so the overshoot of 1.08 and 1.15 lands exactly
                // on 1 when this branch ends.
                scaleX = Mathf.Lerp(1.08f, 1f, t);
                scaleY = Mathf.Lerp(1.15f, 1f, t);
            }

            // With lifetime 1 the close starts at 0.86; a lifetime under 0.32 makes it multiply
            // into the open or settle values.
            float closeStart = lifetime - closeTime;
            if (age > closeStart)
            {
                // closes at the spot: X widens slightly, Y goes to zero
                float t = Mathf.Clamp01((age - closeStart) / closeTime);
                scaleX *= Mathf.Lerp(1f, 1.15f, t);
                // Height falls as 1 − t²: at t = 0.5 it is still 75%, so the snap shut comes at
                // the end.
                scaleY *= (1f - t * t);
            }

            x.localScale = new Vector3(baseScale.x * scaleX, baseScale.y * scaleY, baseScale.z);

            // True for exactly one frame, the first where age reaches `openTime`.
            bool openTrailsNow = !trailsOn && age >= openTime;
            if (openTrailsNow) trailsOn = true;
            // tips follow the moving X, the trail left behind stays where it was
            for (int i = 0; i < trails.Count; i++)
            {
                // A trail object destroyed elsewhere is skipped rather than dereferenced.
                if (!trails[i]) continue;
                trails[i].transform.position = x.TransformPoint(tips[i]);
                // trail starts being drawn only now, so the opening has no trace
                if (openTrailsNow)
                {
                    // Drops any points gathered before emitting began, so the first segment starts
                    // at the tip's current spot.
                    trails[i].Clear();
                    trails[i].emitting = true;
                }
            }
        }

        private void OnDestroy()
        {
            // trails detach and fade out instead of vanishing with the ghost
            foreach (TrailRenderer trail in trails)
            {
                if (!trail) continue;
                trail.emitting = false;
                trail.autodestruct = true;
                // Gives the trail its full `time` plus 0.1 s to fade before its object is removed.
                Object.Destroy(trail.gameObject, trail.time + 0.1f);
            }
            trails.Clear();

            // a ghost cut short leaves a copy of its model that closes on its own
            if (!x || !gameObject.scene.isLoaded) return;
            // A ghost within 0.02 s of its lifetime has closed, or nearly has, and needs no copy.
            if (age >= lifetime - 0.02f) return;
            // Height already at or near zero means it is closed, so a copy would be invisible.
            if (x.localScale.y <= 0.01f) return;

            GameObject vanishing = Object.Instantiate(x.gameObject, x.position, x.rotation);
            // `Instantiate` with no parent makes the copy a root object, so `lossyScale` keeps its
            // on-screen size.
            vanishing.transform.localScale = x.lossyScale;
            vanishing.AddComponent<PsychicKnifeVanish>();
        }
    }

    /// <summary>
    /// Finishes a ghost that was cut short. It keeps the size it had when it was
    /// destroyed and closes the rest of the way, so a hit does not leave a frozen X.
    /// </summary>
    public class PsychicKnifeVanish : MonoBehaviour
    {
        /// <summary>
        /// Same length as the ghost's own `closeTime`, so a cut-short close matches a normal one.
        /// </summary>
        private const float duration = 0.14f;

        private Vector3 start;
        private float age;

        private void Start()
        {
            // Captured once in `Start`, after the spawner has set the scale, so it is the size at
            // the moment of destruction.
            start = transform.localScale;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / duration);
            // Widens to 1.2× while height falls as 1 − t²; at t = 1 height is zero and the object
            // destroys itself.
            transform.localScale = new Vector3(start.x * Mathf.Lerp(1f, 1.2f, t), start.y * (1f - t * t), start.z);
            if (t >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
}
