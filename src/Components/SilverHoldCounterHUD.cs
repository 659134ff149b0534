/*
 * Shows a count of held objects under the HUD's "Background" ring, such as "2/3+1", with the bonus
 * capacity in green. The label colour marks full, grabbing, idle and super states. Attach adds the
 * counter only when that ring exists, and Build sizes the text from the ring's height and hangs it
 * just below the ring. Each LateUpdate hides the counter unless the body has boost and is alive,
 * then refreshes the text and colours. It flashes when the held count changes and floats a
 * magazine icon up when the SecondarySkillMagazine item count rises.
 */
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using SilverTheHedgehog.Modules;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SilverTheHedgehog.Components
{
    public class SilverHoldCounterHUD : MonoBehaviour
    {
        private static readonly Color offColor = new Color(0.75f, 0.75f, 0.75f, 0.35f);
        private static readonly Color onColor = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color fullColor = new Color(1f, 0.25f, 0.2f, 1f);
        private static readonly Color grabFlashColor = new Color(0.35f, 1f, 0.9f, 1f);
        private static readonly Color throwFlashColor = new Color(1f, 0.85f, 0.35f, 1f);
        private const string bonusColorHex = "#7CFF7A";
        private const float flashTime = 0.3f;
        private const float popupTime = 1.3f;
        /// <summary>
        /// A negative value means no popup is running; 0 starts one.
        /// </summary>
        private float popupAge = -1f;
        private PowerBoostLogic boostLogic;

        public static void Attach(GameObject hud, PowerBoostLogic logic)
        {
            if (!hud || hud.GetComponent<SilverHoldCounterHUD>()) return;
            Transform bg = hud.transform.Find("Background");
            // This is null when the child is missing or not a RectTransform, and then no counter
            // is added.
            RectTransform ringRect = bg ? bg as RectTransform : null;
            if (!ringRect) return;
            SilverHoldCounterHUD counter = hud.AddComponent<SilverHoldCounterHUD>();
            counter.boostLogic = logic;
            counter.Build(ringRect);
        }

        private void Build(RectTransform ringRect)
        {
            float ringHeight = ringRect.rect.height;
            // Scales text to 24% of the ring height, clamped to 14 to 30. A 100-unit ring gives
            // 24, a 40-unit ring gives 14, and a 200-unit ring gives 30. A height of 1 or less
            // falls back to 20.
            fontSize = ringHeight > 1f ? Mathf.Clamp(ringHeight * 0.24f, 14f, 30f) : 20f;

            GameObject o = new GameObject("SilverHoldCounter", typeof(RectTransform));
            root = o.GetComponent<RectTransform>();
            root.SetParent(ringRect.parent, false);
            root.anchorMin = ringRect.anchorMin;
            root.anchorMax = ringRect.anchorMax;
            // A top-centre pivot makes the counter hang downward from its position.
            root.pivot = new Vector2(0.5f, 1f);
            // The width is at least five font sizes, so short rings still fit the text. The height
            // is 1.3 font sizes.
            root.sizeDelta = new Vector2(Mathf.Max(ringRect.rect.width, fontSize * 5f), fontSize * popupTime);
            root.localScale = Vector3.one;
            // localPosition is where the ring's pivot sits, so adding (0.5 minus pivot) times size
            // gives the centre. For example, pivot (0, 1) and size 100 by 100 give position plus
            // (50, -50).
            Vector2 ringCentre = (Vector2)ringRect.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - ringRect.pivot, ringRect.rect.size);
            // Puts the counter's top edge at the ring's bottom edge, plus a gap of 0.15 font
            // sizes.
            root.localPosition = ringCentre + new Vector2(0f, -ringHeight * 0.5f - fontSize * 0.15f);
            o.transform.SetAsLastSibling();

            GameObject t = new GameObject("Text", typeof(RectTransform));
            RectTransform tr = t.GetComponent<RectTransform>();
            tr.SetParent(root, false);
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero;
            tr.offsetMax = Vector2.zero;
            label = t.AddComponent<HGTextMeshProUGUI>();
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.richText = true;
            label.raycastTarget = false;
            label.color = offColor;

            // The popup icon is a square 1.6 font sizes wide, centred on the counter, and stays
            // hidden until a magazine pickup.
            GameObject p = new GameObject("BackupMagazinePopup", typeof(RectTransform));
            popupRect = p.GetComponent<RectTransform>();
            popupRect.SetParent(root, false);
            popupRect.anchorMin = new Vector2(0.5f, 0.5f);
            popupRect.anchorMax = new Vector2(0.5f, 0.5f);
            popupRect.pivot = new Vector2(0.5f, 0.5f);
            popupRect.sizeDelta = Vector2.one * fontSize * 1.6f;
            popupIcon = p.AddComponent<Image>();
            popupIcon.raycastTarget = false;
            popupIcon.preserveAspect = true;
            ItemDef magazineDef = RoR2Content.Items.SecondarySkillMagazine;
            // With no sprite, LateUpdate never starts the popup.
            popupIcon.sprite = magazineDef ? magazineDef.pickupIconSprite : null;
            popupIcon.enabled = false;
        }

        private void OnDestroy()
        {
            if (root) Destroy(root.gameObject);
        }

        private void LateUpdate()
        {
            if (!root) return;
            CharacterBody body = boostLogic ? boostLogic.body : null;
            // The counter shows only while the body exists, boost exists and the body is alive.
            // SetActive is called only when visibility actually changes.
            bool show = body && boostLogic && boostLogic.boostExists && body.healthComponent && body.healthComponent.alive;
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) return;
            bool super = SuperSilver.IsSuper(body);
            int count = PsychicHoldController.CountHeld(body);
            int max = SilverTheHedgehog.Modules.PsychicHold.MaxHeld(body);
            // Extra capacity above the base maximum. For example, a max of 5 against a base of 3
            // gives "+2".
            int bonus = Mathf.Max(0, max - StaticValues.psychicHoldMax);
            bool charging = body.HasBuff(SilverTheHedgehog.Modules.Buffs.psychicGrabModeBuff);
            // Super mode is never shown as full.
            bool full = !super && count >= max;

            // lastCount starts at -1, so the first frame never flashes. A rise flashes the grab
            // colour and a fall flashes the throw colour.
            if (lastCount >= 0 && count != lastCount)
            {
                flashAge = 0f;
                flashColor = count > lastCount ? grabFlashColor : throwFlashColor;
            }
            lastCount = count;

            int magazines = body.inventory ? body.inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine) : 0;
            // Starts the popup and a grab flash when the magazine count increases, but not on the
            // first frame or without an icon sprite.
            if (lastMagazines >= 0 && magazines > lastMagazines && popupIcon && popupIcon.sprite)
            {
                popupAge = 0f;
                flashAge = 0f;
                flashColor = grabFlashColor;
            }
            lastMagazines = magazines;

            string text;
            // Super mode shows only the raw count, with no cap or bonus.
            if (super) text = count.ToString();
            else
            {
                text = count + "/" + StaticValues.psychicHoldMax;
                if (bonus > 0) text += "<color=" + bonusColorHex + ">+" + bonus + "</color>";
            }
            // The label is set only when the text string changes.
            if (text != lastText)
            {
                lastText = text;
                label.text = text;
            }
            // Full (red) takes priority over charging (white), which takes priority over idle
            // (dim). Super while charging overrides all of them with gold.
            Color c = full ? fullColor : charging ? onColor : offColor;
            if (super && charging) c = SilverColors.goldPsychic;
            if (flashAge < flashTime)
            {
                flashAge += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(flashAge / flashTime);
                Color bright = flashColor;
                // Alpha is raised to at least 0.95, so a flash stays visible even over the dim
                // idle alpha of 0.35.
                bright.a = Mathf.Max(c.a, 0.95f);
                // Eases back from the flash colour to the state colour. At 0.15 s, t is 0.5, so
                // the colour is 25% of the way back.
                c = Color.Lerp(bright, c, t * t);
            }
            label.color = c;
            TryApplyOutline();
            UpdatePopup();
        }

        /// <summary>
        /// Waits until the label has a font and a shared material before setting the outline. The
        /// flag is set before the attempt, so a thrown error is not retried.
        /// </summary>
        private void TryApplyOutline()
        {
            if (outlineApplied || !label || !label.font || !label.fontSharedMaterial) return;
            outlineApplied = true;
            try
            {
                label.outlineWidth = 0.15f;
                label.outlineColor = new Color32(0, 0, 0, 200);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// t runs from 0 to 1 over 1.3 s. The icon sits right of the text (half its preferred width
        /// plus 1.1 font sizes) and rises up to 2.2 font sizes with an ease-out. At t = 0.5 it has
        /// risen 75% of that distance.
        /// </summary>
        private void UpdatePopup()
        {
            if (!popupIcon || !popupRect) return;
            if (popupAge < 0f)
            {
                if (popupIcon.enabled) popupIcon.enabled = false;
                return;
            }
            popupAge += Time.unscaledDeltaTime;
            float t = popupAge / popupTime;
            if (t >= 1f)
            {
                popupAge = -1f;
                popupIcon.enabled = false;
                return;
            }
            popupIcon.enabled = true;
            float countWidth = label.preferredWidth * 0.5f;
            float startX = countWidth + fontSize * 1.1f;
            float riseY = Mathf.Lerp(0f, fontSize * 2.2f, 1f - (1f - t) * (1f - t));
            popupRect.anchoredPosition = new Vector2(startX, riseY);
            // Fades in over the first 15% and out over the last 40%; at t = 0.8, alpha is 0.5.
            float alpha = t < 0.15f ? t / 0.15f : t > 0.6f ? 1f - (t - 0.6f) / 0.4f : 1f;
            popupIcon.color = new Color(1f, 1f, 1f, alpha);
            // Pops from 0.6 to 1.1 scale over the first 15%, then settles to 1 by t = 0.35.
            float scale = t < 0.15f ? Mathf.Lerp(0.6f, 1.1f, t / 0.15f) : Mathf.Lerp(1.1f, 1f, Mathf.Clamp01((t - 0.15f) / 0.2f));
            popupRect.localScale = Vector3.one * scale;
        }

        private RectTransform root;
        private HGTextMeshProUGUI label;
        private Image popupIcon;
        private RectTransform popupRect;
        private Color flashColor;
        private string lastText;
        private bool outlineApplied;
        private float fontSize = 20f;
        private int lastCount = -1;
        private int lastMagazines = -1;
        /// <summary>
        /// Starts past flashTime so nothing flashes on the first frame.
        /// </summary>
        private float flashAge = 99f;
    }
}
