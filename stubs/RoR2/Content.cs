// Stand-in for the game's content, catalogs, profiles and application (not the real game): the content
// manager gathers content packs into the catalogs; language tokens; user profiles with achievements that
// grant their unlockables; runs and the load event; chat; skins applied to a model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] items) { foreach (var item in items) if (item != null && !assets.Contains(item)) assets.Add(item); }
        public int Length => assets.Count;
        public int Count => assets.Count;
        public T this[int i] => assets[i];
        public T[] ToArray() => assets.ToArray();
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
        internal void CopyTo(NamedAssetCollection<T> other) => other.Add(assets.ToArray());
    }

    public class ContentPack
    {
        public string identifier = "";
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            src.bodyPrefabs.CopyTo(dest.bodyPrefabs); src.masterPrefabs.CopyTo(dest.masterPrefabs); src.projectilePrefabs.CopyTo(dest.projectilePrefabs);
            src.networkedObjectPrefabs.CopyTo(dest.networkedObjectPrefabs); src.skillDefs.CopyTo(dest.skillDefs); src.skillFamilies.CopyTo(dest.skillFamilies);
            src.survivorDefs.CopyTo(dest.survivorDefs); src.unlockableDefs.CopyTo(dest.unlockableDefs); src.buffDefs.CopyTo(dest.buffDefs);
            src.itemDefs.CopyTo(dest.itemDefs); src.effectDefs.CopyTo(dest.effectDefs); src.entityStateTypes.CopyTo(dest.entityStateTypes);
            src.networkSoundEventDefs.CopyTo(dest.networkSoundEventDefs);
        }
    }

    public class LoadStaticContentAsyncArgs { public float progress; public void ReportProgress(float value) => progress = value; }
    public class GetContentPackAsyncArgs { public ContentPack output = new ContentPack(); public float progress; public void ReportProgress(float value) => progress = value; }
    public class FinalizeAsyncArgs { public float progress; public void ReportProgress(float value) => progress = value; }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        /// <summary>
        /// Runs a coroutine to its end at once, stepping into any enumerator it yields. The game's
        /// content manager spreads loading over frames, but here every provider finishes inside the
        /// one FinishLoading call.
        /// </summary>
        static void RunToEnd(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        /// <summary>Asks every provider for its content pack, the game's own first, and builds the catalogs from them.</summary>
        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider> { new GameContent() };
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers)
            {
                RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                RunToEnd(provider.GenerateContentPackAsync(args));
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = provider.identifier;
                allLoadedContentPacks.Add(args.output);
            }
            foreach (var provider in providers) RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            Catalogs.Build(allLoadedContentPacks);
        }
    }
}

namespace RoR2
{
    internal static class Catalogs
    {
        internal static void Build(List<ContentPack> packs)
        {
            BuffCatalog.buffDefs = packs.SelectMany(p => p.buffDefs).ToArray();
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            ItemCatalog.itemDefs = packs.SelectMany(p => p.itemDefs).ToArray();
            for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            BodyCatalog.bodyPrefabs = packs.SelectMany(p => p.bodyPrefabs).ToArray();
            for (int i = 0; i < BodyCatalog.bodyPrefabs.Length; i++) { var b = BodyCatalog.bodyPrefabs[i].GetComponent<CharacterBody>(); if (b) b.bodyIndex = (BodyIndex)i; }
            SkillCatalog.skillDefs = packs.SelectMany(p => p.skillDefs).ToArray();
            for (int i = 0; i < SkillCatalog.skillDefs.Length; i++) SkillCatalog.skillDefs[i].skillIndex = i;
            SurvivorCatalog.survivorDefs = packs.SelectMany(p => p.survivorDefs).ToArray();
            ProjectileCatalog.projectilePrefabs = packs.SelectMany(p => p.projectilePrefabs).ToArray();
            EffectCatalog.effectDefs = packs.SelectMany(p => p.effectDefs).ToArray();
            for (int i = 0; i < EffectCatalog.effectDefs.Length; i++) EffectCatalog.effectDefs[i].index = (EffectIndex)i;
            foreach (var type in packs.SelectMany(p => p.entityStateTypes)) EntityStateCatalog.stateTypes.Add(type);
            SkinCatalog.Build();
            AchievementManager.Collect();
        }
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = new GameObject[0];
        public static BodyIndex FindBodyIndex(string bodyName) { int i = Array.FindIndex(bodyPrefabs, b => b.name == bodyName); return (BodyIndex)i; }
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject && bodyObject.GetComponent<CharacterBody>() ? bodyObject.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodyPrefabs.Length ? bodyPrefabs[(int)index] : null;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
        public static IEnumerable<BuffIndex> eliteBuffIndices => buffDefs.Where(b => b.isElite).Select(b => b.buffIndex).ToArray();
        public static IEnumerable<BuffDef> allBuffDefs => buffDefs;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];
        public static int itemCount => itemDefs.Length;
        public static IEnumerable<ItemDef> allItemDefs => itemDefs;
        public static ItemIndex FindItemIndex(string name) { int i = Array.FindIndex(itemDefs, d => d.name == name); return (ItemIndex)i; }
    }

    public static class SkillCatalog
    {
        internal static SkillDef[] skillDefs = new SkillDef[0];
        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
    }

    public static class SurvivorCatalog
    {
        internal static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
    }

    public static class ProjectileCatalog
    {
        internal static GameObject[] projectilePrefabs = new GameObject[0];
        public static int projectilePrefabCount => projectilePrefabs.Length;
        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < projectilePrefabs.Length ? projectilePrefabs[index] : null;
    }

    public static class EffectCatalog
    {
        internal static EffectDef[] effectDefs = new EffectDef[0];
        public static EffectDef GetEffectDef(EffectIndex index) => index >= 0 && (int)index < effectDefs.Length ? effectDefs[(int)index] : null;
        public static EffectDef FindEffectDef(GameObject prefab) => effectDefs.FirstOrDefault(d => d.prefab == prefab);
    }

    public static class SkinCatalog
    {
        static readonly Dictionary<BodyIndex, SkinDef[]> skins = new Dictionary<BodyIndex, SkinDef[]>();
        internal static void Build()
        {
            skins.Clear();
            foreach (var prefab in BodyCatalog.bodyPrefabs)
            {
                var body = prefab.GetComponent<CharacterBody>();
                var model = prefab.GetComponent<ModelLocator>();
                var controller = model && model.modelTransform ? model.modelTransform.GetComponent<ModelSkinController>() : null;
                if (body && controller) skins[body.bodyIndex] = controller.skins;
            }
        }
        public static SkinDef[] GetBodySkinDefs(BodyIndex index) => skins.TryGetValue(index, out var s) ? s : new SkinDef[0];
        public static int GetBodySkinCount(BodyIndex index) => GetBodySkinDefs(index).Length;
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public uint akId;
        public string eventName = "";
        public int index = -1;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName = "", nameToken = "";
        public Sprite achievementIcon;
        public bool hidden;
        public int index = -1;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName = "", displayNameToken = "", descriptionToken = "", outroFlavorToken = "", mainEndingEscapeFailureFlavorToken = "";
        public GameObject bodyPrefab, displayPrefab;
        public UnlockableDef unlockableDef;
        public Color primaryColor = Color.white;
        public float desiredSortPosition;
        public bool hidden;
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken = "";
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];

        static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (var x = t; x && x != root; x = x.parent) parts.Insert(0, x.name);
            return string.Join("/", parts);
        }
        static Transform Find(GameObject model, Transform root, Transform source)
        {
            if (!source) return null;
            if (source.IsChildOf(model.transform)) return source;
            string path = PathFrom(root, source);
            return path.Length == 0 ? model.transform : model.transform.Find(path);
        }

        /// <summary>Applies the base skins, then this skin: renderer infos, object activations and mesh replacements, matched by path from the root object.</summary>
        public void Apply(GameObject modelObject)
        {
            foreach (var b in baseSkins) if (b) b.Apply(modelObject);
            var root = rootObject ? rootObject.transform : modelObject.transform;
            var model = modelObject.GetComponent<CharacterModel>();
            if (model && rendererInfos.Length > 0)
            {
                model.baseRendererInfos = rendererInfos.Select(info =>
                {
                    var t = Find(modelObject, root, info.renderer ? info.renderer.transform : null);
                    info.renderer = t ? t.GetComponent<Renderer>() : null;
                    if (info.renderer) { info.renderer.sharedMaterial = info.defaultMaterial; info.renderer.shadowCastingMode = info.defaultShadowCastingMode; }
                    return info;
                }).Where(i => i.renderer).ToArray();
            }
            foreach (var activation in gameObjectActivations)
            {
                var t = Find(modelObject, root, activation.gameObject ? activation.gameObject.transform : null);
                if (t) t.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (var replacement in meshReplacements)
            {
                var t = Find(modelObject, root, replacement.renderer ? replacement.renderer.transform : null);
                if (!t) continue;
                var skinned = t.GetComponent<SkinnedMeshRenderer>();
                if (skinned) skinned.sharedMesh = replacement.mesh;
                var filter = t.GetComponent<MeshFilter>();
                if (filter) filter.sharedMesh = replacement.mesh;
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        [NonSerialized] public int currentSkinIndex = -1;
        public CharacterModel characterModel => GetComponent<CharacterModel>();
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class Language
    {
        public static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language> { ["en"] = new Language("en") };
        public string name { get; }
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public Language(string name) { this.name = name; }
        public static Language english => languagesByName["en"];
        /// <summary>
        /// Always English in this stub. In the game, the current language follows the language the
        /// player has chosen.
        /// </summary>
        public static Language currentLanguage => english;
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => languagesByName.TryGetValue(language, out var l) ? l.GetLocalizedStringByToken(token) : token;
        public string GetLocalizedStringByToken(string token) => token != null && strings.TryGetValue(token, out var value) ? value : token;
        public void SetStringByToken(string token, string value) => strings[token] = value;
    }

    public class UserProfile
    {
        public string name = "Player";
        public readonly List<string> achievementsList = new List<string>();
        readonly HashSet<string> unlockables = new HashSet<string>();
        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);
        /// <summary>Records the achievement and grants the unlockable it rewards.</summary>
        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (HasAchievement(achievementName)) return;
            achievementsList.Add(achievementName);
            var def = AchievementManager.GetAchievementDef(achievementName);
            string reward = def != null ? def.unlockableRewardIdentifier : achievementName;
            if (!string.IsNullOrEmpty(reward)) unlockables.Add(reward);
        }
        public bool HasUnlockable(string unlockableName) => unlockables.Contains(unlockableName);
        public bool HasUnlockable(UnlockableDef def) => !def || HasUnlockable(def.cachedName);
        /// <summary>Runs when the profile logs in; hooks run around it.</summary>
        public void OnLogin() => On.RoR2.UserProfile.Run(this, self => { });
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        internal readonly List<BaseAchievement> achievements = new List<BaseAchievement>();
        CharacterBody body;
        /// <summary>The body this user controls; setting it tells its achievements whether their body requirement is met.</summary>
        public CharacterBody cachedBody
        {
            get => body;
            set
            {
                body = value;
                foreach (var a in achievements.ToArray()) a.RefreshBodyRequirement();
            }
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        /// <summary>Logs the profile in and installs its achievement trackers.</summary>
        public static LocalUser AddUser(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile };
            users.Add(user);
            profile.OnLogin();
            foreach (var def in AchievementManager.allAchievementDefs)
            {
                if (profile.HasAchievement(def.identifier) || def.type == null) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                achievement.Install(def, user);
            }
            return user;
        }
    }

    public class AchievementDef
    {
        public string identifier = "", unlockableRewardIdentifier = "", prerequisiteAchievementIdentifier = "", nameToken = "", descriptionToken = "";
        public Type type, serverTrackerType;
        public uint lunarCoinReward;
    }

    public static class AchievementManager
    {
        static readonly List<AchievementDef> defs = new List<AchievementDef>();
        public static IReadOnlyList<AchievementDef> allAchievementDefs => defs;
        public static AchievementDef GetAchievementDef(string identifier) => defs.FirstOrDefault(d => d.identifier == identifier);
        /// <summary>Gathers every achievement class marked with RegisterAchievement in the loaded assemblies, as the game does.</summary>
        internal static void Collect()
        {
            defs.Clear();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    var attribute = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                    if (attribute == null || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                    defs.Add(new AchievementDef
                    {
                        identifier = attribute.identifier, unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier, lunarCoinReward = attribute.lunarCoinReward,
                        serverTrackerType = attribute.serverTrackerType, type = type,
                        nameToken = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant() + "_NAME", descriptionToken = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant() + "_DESCRIPTION"
                    });
                }
            }
        }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse8 = 10 }
    public class GameEndingDef : ScriptableObject { public bool isWin; public string cachedName = ""; }
    public class RunReport { public GameEndingDef gameEnding; public DifficultyIndex ruleBook_difficulty; }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        /// <summary>
        /// Reads Unity's global fixed time, so it does not start from zero with each run as the
        /// game's own run clock does.
        /// </summary>
        public float fixedTime => Time.fixedTime;
        void OnEnable() => instance = this;
        void Start() => onRunStartGlobal?.Invoke(this);
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
        /// <summary>Ends the run with the given ending, raising the game-over event.</summary>
        public void BeginGameOver(GameEndingDef ending) => onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = ending, ruleBook_difficulty = selectedDifficulty });
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        public static bool loadFinished { get; private set; }
        /// <summary>Stand-in only: what the game does once its plug-ins are loaded: content packs into the catalogs, then onLoad.</summary>
        public static void FinishLoading()
        {
            ContentManager.LoadContent();
            loadFinished = true;
            onLoad?.Invoke();
        }
    }

    public static class Chat
    {
        /// <summary>Stand-in only: the chat lines shown, oldest first.</summary>
        public static readonly List<string> log = new List<string>();
        public static void AddMessage(string message) { log.Add(message); Console.WriteLine("[Chat] " + message); }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef SecondarySkillMagazine;
        }
        public static class Buffs
        {
            public static BuffDef CloakSpeed;
        }
    }
}

namespace RoR2.Achievements
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }

    /// <summary>An achievement tracker for one local user; Grant adds the achievement to the user's profile.</summary>
    public class BaseAchievement
    {
        public LocalUser localUser;
        public UserProfile userProfile;
        public AchievementDef achievementDef;
        protected BodyIndex requiredBodyIndex = BodyIndex.None;
        bool bodyMet, installed;
        internal void Install(AchievementDef def, LocalUser user)
        {
            achievementDef = def; localUser = user; userProfile = user.userProfile;
            user.achievements.Add(this);
            installed = true;
            OnInstall();
            RefreshBodyRequirement();
        }
        public virtual void OnInstall() { requiredBodyIndex = LookUpRequiredBodyIndex(); }
        public virtual void OnUninstall() { }
        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }
        internal void RefreshBodyRequirement()
        {
            if (!installed) return;
            var body = localUser.cachedBody;
            bool met = requiredBodyIndex == BodyIndex.None || (body && body.bodyIndex == requiredBodyIndex);
            if (met == bodyMet) return;
            bodyMet = met;
            if (met) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }
        public void Grant()
        {
            if (!installed) return;
            userProfile.AddAchievement(achievementDef.identifier, false);
            installed = false;
            if (bodyMet) { bodyMet = false; OnBodyRequirementBroken(); }
            OnUninstall();
            localUser.achievements.Remove(this);
        }
    }
}

namespace RoR2.CharacterAI { internal class BaseAI { } }
namespace RoR2.UI { public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { } public class HUD : UnityEngine.MonoBehaviour { } }
// The plug-in imports these namespaces; it uses nothing else from them.
namespace HG { internal static class ArrayUtils { } }
