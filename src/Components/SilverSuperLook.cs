using RoR2;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.Rig;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Sits on Silver's model: while the body is Super, the renderers wear the gold materials of the
    /// current skin, and the skin's own come back when Super ends.
    /// </summary>
    public class SilverSuperLook : MonoBehaviour
    {
        // Skin order as the survivor builds it: Default, Silver's Future, Venice, Metal.
        const int veniceSkinIndex = 2;
        const int metalSkinIndex = 3;

        private CharacterModel characterModel;
        private ModelSkinController skinController;
        private bool super;

        private void Awake()
        {
            characterModel = GetComponent<CharacterModel>();
            skinController = GetComponent<ModelSkinController>();
        }

        private void FixedUpdate()
        {
            if (!characterModel) return;
            bool now = SuperSilver.IsSuper(characterModel.body);
            if (now == super) return;
            super = now;
            int skin = skinController ? skinController.currentSkinIndex : -1;
            CharacterModel.RendererInfo[] infos;
            if (!now)
            {
                // The skin puts its own materials back; a model never skinned gets the default ones.
                if (skin >= 0) { skinController.ApplySkin(skin); return; }
                infos = SilverModel.RendererInfos(gameObject);
            }
            else if (skin == veniceSkinIndex) infos = SilverVenice.RendererInfos(gameObject, true);
            else if (skin == metalSkinIndex) infos = SilverMetal.RendererInfos(gameObject, true);
            else infos = SilverModel.SuperRendererInfos(gameObject);
            if (infos == null) return;
            characterModel.baseRendererInfos = infos;
            foreach (var info in infos)
            {
                if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }
    }
}
