/*
 * Extends a boost bar HUD with two overlays. One is a cloned fill showing the weapon's held
 * reserve stacked after the predicted meter. The other is a marker at the grab floor. `Attach`
 * builds both once and places the marker. `LateUpdate` hides them when there is no boost or body,
 * tints the marker by grab mode and re-places it only when its fraction changes. It also sets the
 * reserve fill to predicted meter plus held, over 100.
 */
using RoR2;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.UI;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// The bar that shows the boost now also shows how much the weapon is holding.
    /// The current value still fills from the start; what is held fills the next
    /// stretch, in a paler color, right after the predicted meter. The fill amount
    /// is clamped, so whatever does not fit is simply not shown rather than running
    /// past the end. A marker shows where the floor of the meter lies.
    /// </summary>
    public class SilverBoostReserveHUD : MonoBehaviour
    {
        private PowerBoostLogic boostLogic;
        private Image fill;
        private Image reserved;
        private Image floorMarker;

        /// <summary>
        /// Adds the reserve fill and the floor marker to a boost bar HUD, once.
        /// </summary>
        public static void Attach(GameObject hud, PowerBoostLogic logic)
        {
            // Returns early if the HUD already has this component, so repeated calls never stack
            // overlays.
            if (!hud || hud.GetComponent<SilverBoostReserveHUD>()) return;

            // Relies on the bar's child path; a HUD without it gets no overlays.
            Transform fillTransform = hud.transform.Find("Background/Fill");
            Image fillImage = fillTransform ? fillTransform.GetComponent<Image>() : null;
            if (!fillImage) return;

            // Cloning the fill copies its sprite, image type and fill settings, so the reserve
            // overlay fills the same way.
            GameObject reservedObject = Object.Instantiate(fillTransform.gameObject, fillTransform.parent);
            reservedObject.name = "SilverReservedFill";
            // same shape and size, its own value
            foreach (Transform child in reservedObject.transform) Object.Destroy(child.gameObject);
            // Moving the clone to the fill's index pushes the fill one place later, so the fill
            // draws on top and the reserve shows only past it.
            reservedObject.transform.SetSiblingIndex(fillTransform.GetSiblingIndex());

            SilverBoostReserveHUD component = hud.AddComponent<SilverBoostReserveHUD>();
            component.boostLogic = logic;
            component.fill = fillImage;
            component.reserved = reservedObject.GetComponent<Image>();
            // Kept hidden until `LateUpdate` finds a reserve.
            component.reserved.enabled = false;
            component.floorMarker = CreateFloorMarker(fillImage);
            // Initial placement from the floor fraction alone; `LateUpdate` replaces it with the
            // meter-scaled value.
            component.PlaceFloorMarker(StaticValues.psychicGrabBoostFloor);
        }

        /// <summary>
        /// Creates the floor marker beside the fill, anchored at the fill's anchor
        /// center so it can be laid out from the fill's own rect and fill method.
        /// </summary>
        private static Image CreateFloorMarker(Image fillImage)
        {
            RectTransform fillRect = fillImage.rectTransform;
            Rect r = fillRect.rect;
            Log.Info($"[Silver] barra de boost: {fillImage.type} {fillImage.fillMethod} " +
                $"origem {fillImage.fillOrigin} horario {fillImage.fillClockwise} {r.width}x{r.height}");

            GameObject markerObject = new GameObject("SilverGrabFloorMarker", typeof(RectTransform));
            RectTransform marker = markerObject.GetComponent<RectTransform>();
            marker.SetParent(fillRect.parent, false);
            // Anchoring both corners at the fill's anchor center lets `PlaceFloorMarker` position
            // it with `localPosition` alone.
            Vector2 mid = (fillRect.anchorMin + fillRect.anchorMax) * 0.5f;
            marker.anchorMin = mid;
            marker.anchorMax = mid;
            marker.pivot = new Vector2(0.5f, 0.5f);
            marker.localScale = Vector3.one;
            // Made the last sibling so the marker draws above both fills.
            markerObject.transform.SetAsLastSibling();

            Image image = markerObject.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// −1 never equals a real fraction, so the first `PlaceFloorMarker` call always lays the
        /// marker out.
        /// </summary>
        private float markerFraction = -1f;

        private void PlaceFloorMarker(float fraction)
        {
            if (!floorMarker || !fill) return;
            // Repeated fractions are skipped, so the layout is computed only when the fraction
            // changes.
            if (Mathf.Approximately(fraction, markerFraction)) return;
            markerFraction = fraction;

            Image bar = fill;
            RectTransform barRect = bar.rectTransform;
            Rect barRectRect = barRect.rect;
            RectTransform markerRect = floorMarker.rectTransform;

            // local position of the fill rect's center
            Vector2 start = (Vector2)barRect.localPosition
                + Vector2.Scale(new Vector2(0.5f, 0.5f) - barRect.pivot, barRectRect.size);

            // Radial bar: the marker goes on a ray turned from the fill origin by the fraction of
            // a full turn.
            if (bar.type == Image.Type.Filled && bar.fillMethod == Image.FillMethod.Radial360)
            {
                Vector2 edge;
                switch (bar.fillOrigin)
                {
                    case 1: edge = Vector2.right; break;   // right
                    case 2: edge = Vector2.up; break;      // top
                    case 3: edge = Vector2.left; break;    // left
                    default: edge = Vector2.down; break;   // bottom
                }
                // Positive Euler z turns counterclockwise, so clockwise fill negates it: fraction
                // 0.25 from the bottom, clockwise, gives −90° and points left.
                float swept = 360f * fraction * (bar.fillClockwise ? -1f : 1f);
                Vector2 direction = (Vector2)(Quaternion.Euler(0f, 0f, swept) * edge);
                float radius = Mathf.Min(barRectRect.width, barRectRect.height) * 0.5f;

                markerRect.sizeDelta = new Vector2(Mathf.Max(3f, radius * 0.14f), radius * 0.55f);
                // Placed at 76% of the radius and sized to 55% of it, so it sits across the ring
                // rather than at the center.
                markerRect.localPosition = start + direction * radius * 0.76f;
                // Rotates the marker's long axis to point along the ray.
                markerRect.localRotation = Quaternion.FromToRotation(Vector3.up, direction);
            }
            else if (bar.type == Image.Type.Filled && bar.fillMethod == Image.FillMethod.Vertical)
            {
                // Origin 1 fills from the top: fraction 0.3 gives y = 0.2 × height above center;
                // from the bottom it is 0.2 × height below.
                float y = (bar.fillOrigin == 1 ? 0.5f - fraction : fraction - 0.5f) * barRectRect.height;
                markerRect.sizeDelta = new Vector2(barRectRect.width * 1.2f, Mathf.Max(3f, barRectRect.height * 0.05f));
                markerRect.localPosition = start + new Vector2(0f, y);
            }
            else
            {
                // Any other image type or fill method is treated as a horizontal bar, with origin
                // 1 filling from the right.
                float x = (bar.fillOrigin == 1 ? 0.5f - fraction : fraction - 0.5f) * barRectRect.width;
                markerRect.sizeDelta = new Vector2(Mathf.Max(3f, barRectRect.width * 0.025f), barRectRect.height * 1.3f);
                markerRect.localPosition = start + new Vector2(x, 0f);
            }
        }

        private void LateUpdate()
        {
            if (!reserved) return;

            // without a boost or a body there is nothing to show
            if (!boostLogic || !boostLogic.boostExists || !boostLogic.body)
            {
                reserved.enabled = false;
                if (floorMarker) floorMarker.enabled = false;
                return;
            }

            if (floorMarker)
            {
                // Full white in grab mode, otherwise the pale psychic color at 45% alpha, both
                // scaled by the fill's alpha.
                bool grabMode = boostLogic.body.HasBuff(Buffs.psychicGrabModeBuff);
                Color stone = grabMode ? Color.white : SilverColors.psychicPale;
                float baseAlpha = fill ? fill.color.a : 1f;
                stone.a = (grabMode ? 1f : 0.45f) * baseAlpha;
                floorMarker.color = stone;
                // Meter values are read on a 0–100 scale: a max meter of 150 with a floor of 0.5
                // gives 75, placed at 0.75.
                float floorMeter = boostLogic.maxBoostMeter * StaticValues.psychicGrabBoostFloor;
                // A floor beyond 100 would fall off the bar, so the marker is hidden instead.
                floorMarker.enabled = floorMeter <= 100f;
                PlaceFloorMarker(floorMeter / 100f);
            }

            float held = PsychicHoldController.TotalReserve(boostLogic.body);
            if (held <= 0f)
            {
                reserved.enabled = false;
                return;
            }

            reserved.enabled = true;
            // the current meter fills its own length, and the weapon's value is
            // added on top of it, so the two are next to each other
            reserved.fillAmount = Mathf.Clamp01((boostLogic.predictedMeter + held) / 100f);

            Color pale = SilverColors.psychicCore;
            pale.a = 0.75f * (fill ? fill.color.a : 1f);
            reserved.color = pale;
        }
    }
}
