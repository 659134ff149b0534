/*
 * Draws a thin charge bar with level tick marks below the crosshair while the body's "Weapon"
 * state machine is in PsychicBlastCharge. Attach adds one bar per HUD object, and Build creates a
 * hidden root with a grey track and a zero-width fill. Each LateUpdate, UpdateBar finds the charge
 * state and widens the fill to the charge's Fill value. It rebuilds ticks when needed and flashes
 * each newly reached level. When no charge is active the bar fades out, and its position is
 * re-offset every frame against the HUD's own anchored position.
 */
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SilverTheHedgehog.Components
{
    public class SilverChargeBarHUD : MonoBehaviour
    {
        private static readonly Color emptyColor = new Color(0.45f, 0.45f, 0.45f, 0.85f);
        private static readonly Color tickOffColor = new Color(0.5f, 0.5f, 0.5f, 0.95f);
        private const float width = 100f;
        private const float barHeight = 4f;
        private const float tickWidth = 4f;
        private const float tickHeight = 14f;
        private const float offsetY = -110f;
        private const float tickFlashTime = 0.3f;
        /// <summary>
        /// Seconds since each tick's level was reached. The value 99 is far past tickFlashTime, so
        /// it means "not flashing".
        /// </summary>
        private float[] tickFlash;
        /// <summary>
        /// The charge state instance seen last frame. A different instance means a new charge,
        /// which resets the flash bookkeeping.
        /// </summary>
        private SkillStates.PsychicBlastCharge lastCharge;

        public static void Attach(GameObject hud, PowerBoostLogic logic)
        {
            // Returns on a missing or destroyed HUD, or one that already carries a bar, so a HUD
            // never gets two bars.
            if (!hud || hud.GetComponent<SilverChargeBarHUD>()) return;
            SilverChargeBarHUD bar = hud.AddComponent<SilverChargeBarHUD>();
            bar.boostLogic = logic;
            // This is null when the HUD transform is not a RectTransform; UpdateBar then treats
            // the HUD offset as zero.
            bar.hudRect = hud.transform as RectTransform;
            bar.Build(hud.transform);
            Log.Info("[Silver] barra de carga criada em " + hud.name + " (pai: " + (hud.transform.parent ? hud.transform.parent.name : "-") + ")");
        }

        private static Image NewImage(string name, Transform parent, Color color)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            RectTransform rect = o.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            Image img = o.AddComponent<Image>();
            // Keeps the image from catching UI raycasts, so the overlay never intercepts clicks.
            img.raycastTarget = false;
            img.color = color;
            return img;
        }

        /// <summary>
        /// The root is centred on the HUD, 100 by 14 units, 110 units below centre. Its CanvasGroup
        /// alpha starts at 0, so nothing shows until a charge is seen.
        /// </summary>
        private void Build(Transform crosshairArea)
        {
            GameObject o = new GameObject("SilverChargeBar", typeof(RectTransform));
            root = o.GetComponent<RectTransform>();
            root.SetParent(crosshairArea, false);
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(width, tickHeight);
            root.anchoredPosition = new Vector2(0f, offsetY);
            root.localScale = Vector3.one;

            group = o.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            Image back = NewImage("Back", root, emptyColor);
            Stretch(back.rectTransform, 0f, 1f);

            fill = NewImage("Fill", root, SilverTheHedgehog.Modules.SilverColors.psychic);
            // The fill is anchored 0 to 0 and so starts with no width; UpdateBar grows it by
            // moving anchorMax.x.
            Stretch(fill.rectTransform, 0f, 0f);
        }

        /// <summary>
        /// Width comes only from the anchor span because sizeDelta.x is 0. For example, Back (0 to
        /// 1) spans the full 100 units and Fill (0 to 0) spans none. Height is fixed at barHeight.
        /// </summary>
        private static void Stretch(RectTransform rect, float x0, float x1)
        {
            rect.anchorMin = new Vector2(x0, 0.5f);
            rect.anchorMax = new Vector2(x1, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(0f, barHeight);
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Places one tick per charge level at the horizontal fraction LevelFraction(i) along the
        /// bar. The last tick is drawn slightly taller than the rest.
        /// </summary>
        private void BuildTicks(SkillStates.PsychicBlastCharge charge)
        {
            if (ticks != null)
                foreach (Image t in ticks) if (t) Destroy(t.gameObject);
            int count = charge.LevelCount;
            ticks = new Image[count];
            tickFlash = new float[count];
            for (int i = 0; i < count; i++) tickFlash[i] = 99f;
            // Resetting to -1 makes the next UpdateBar flash every level already reached.
            lastLevel = -1;
            tickCount = count;
            for (int i = 0; i < tickCount; i++)
            {
                Image tick = NewImage("Tick" + (i + 1), root, tickOffColor);
                ticks[i] = tick;
                RectTransform tr = tick.rectTransform;
                float x = charge.LevelFraction(i);
                tr.anchorMin = new Vector2(x, 0.5f);
                tr.anchorMax = new Vector2(x, 0.5f);
                tr.pivot = new Vector2(0.5f, 0.5f);
                tr.sizeDelta = new Vector2(tickWidth, i == tickCount - 1 ? 16.1f : tickHeight);
                tr.anchoredPosition = Vector2.zero;
            }
        }

        private void OnDestroy()
        {
            // Destroying only this component would leave the created objects in the HUD, so the
            // bar root is removed here.
            if (root) Destroy(root.gameObject);
        }

        private void LateUpdate()
        {
            if (!root) return;
            try { UpdateBar(); }
            catch (Exception e) { if (!errorLogged) { errorLogged = true; Log.Error("[Silver] barra de carga: " + e); } }
        }

        private void UpdateBar()
        {
            CharacterBody body = boostLogic ? boostLogic.body : null;
            SkillStates.PsychicBlastCharge charge = null;
            if (body)
            {
                // The lookup is cached and repeats only while no machine has been found.
                if (!weaponMachine) weaponMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                if (weaponMachine) charge = weaponMachine.state as SkillStates.PsychicBlastCharge;
            }
            if (charge != null)
            {
                // Ticks are rebuilt when none exist, when the charge reports a different level
                // count, or when any tick object was destroyed.
                if (ticks == null || tickCount != charge.LevelCount || Array.Exists(ticks, t => !t)) BuildTicks(charge);
                Color psychic = SilverTheHedgehog.Modules.SilverColors.Psychic(body);
                fill.color = psychic;
                // Because the fill's left anchor is 0, setting anchorMax.x to Fill makes the fill
                // cover that fraction of the bar.
                fill.rectTransform.anchorMax = new Vector2(charge.Fill, 0.5f);
                if (charge != lastCharge)
                {
                    lastCharge = charge;
                    lastLevel = -1;
                    for (int flashIndex = 0; flashIndex < tickFlash.Length; flashIndex++) tickFlash[flashIndex] = 99f;
                }
                int level = charge.Level;
                // Starts a flash for every level above the last one seen, up to the current level.
                // For example, going from lastLevel 0 to level 2 flashes ticks 1 and 2. If the
                // level drops, nothing restarts.
                for (int gainedLevel = Mathf.Max(0, lastLevel + 1); gainedLevel <= level && gainedLevel < tickFlash.Length; gainedLevel++) tickFlash[gainedLevel] = 0f;
                lastLevel = level;
                for (int i = 0; i < tickCount && i < ticks.Length; i++)
                {
                    if (!ticks[i]) continue;
                    float targetScale = 1f;
                    Color c = tickOffColor;
                    // Ticks at or below the current level are lit.
                    if (level >= i)
                    {
                        c = psychic;
                        if (tickFlash[i] < tickFlashTime)
                        {
                            // Unscaled time keeps the flash duration independent of
                            // Time.timeScale.
                            tickFlash[i] += Time.unscaledDeltaTime;
                            float p = Mathf.Clamp01(tickFlash[i] / tickFlashTime);
                            // Squaring p eases the colour from white to psychic, while the scale
                            // shrinks from 1.6 to 1. At 0.15 s, p is 0.5, so the colour is 25% of
                            // the way to psychic and the scale is 1.3.
                            c = Color.Lerp(Color.white, psychic, p * p);
                            targetScale = Mathf.Lerp(1.6f, 1f, p);
                        }
                    }
                    ticks[i].color = c;
                    ticks[i].rectTransform.localScale = new Vector3(targetScale, targetScale, 1f);
                }
                alpha = 1f;
            }
            else
            {
                // Fades from fully visible to hidden over fadeTime, which is 0.25 s.
                alpha = Mathf.MoveTowards(alpha, 0f, Time.unscaledDeltaTime / fadeTime);
            }
            group.alpha = alpha;
            Vector2 hud = hudRect ? hudRect.anchoredPosition : Vector2.zero;
            // Subtracting the HUD's own offset keeps the bar at offsetY regardless of where the
            // HUD sits. For example, a HUD at (0, 20) puts the root at (0, -130).
            root.anchoredPosition = new Vector2(0f, offsetY) - hud;
            // Reordered every frame so the bar draws above siblings added later.
            root.SetAsLastSibling();
        }
        /// <summary>
        /// Highest level already flashed for the current charge; -1 means none.
        /// </summary>
        private int lastLevel = -1;

        private const float fadeTime = 0.25f;
        private PowerBoostLogic boostLogic;

        private RectTransform root;
        private CanvasGroup group;
        private Image fill;
        private Image[] ticks;
        private int tickCount;
        private EntityStateMachine weaponMachine;
        private float alpha;
        private RectTransform hudRect;
        private bool errorLogged;
    }
}
