// Stand-in for the game's data API (RoR2, RoR2.Skills, RoR2.ContentManagement): skills, bodies,
// survivors, loadouts, profiles, users, the run and the language, as plain registries the host fills.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1,
    }

    public enum SurvivorIndex
    {
        None = -1,
    }

    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special,
    }

    public class UnlockableDef : ScriptableObject { }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual,
            Network,
        }

        public SkillFamily skillFamily;
        public bool hideInCharacterSelect;
        public string loadoutTitleToken;
        public SkillDef baseSkill;
        [NonSerialized] private List<(object source, SkillDef skillDef, SkillOverridePriority priority)> overrides;

        // The skill in use: the override of the highest priority, the latest of equals, or else the base skill.
        public SkillDef skillDef =>
            overrides?.Count > 0 ? overrides.OrderBy(entry => entry.priority).Last().skillDef : baseSkill;

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) =>
            (overrides ??= new List<(object, SkillDef, SkillOverridePriority)>()).Add((source, skillDef, priority));

        private void Awake()
        {
            if (!baseSkill && skillFamily && skillFamily.variants.Length > 0)
            {
                // This always takes variant 0. The game's SkillFamily has a defaultVariantIndex
                // that chooses which variant is the default base skill.
                baseSkill = skillFamily.variants[0].skillDef;
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills;

        private void Awake() => allSkills = GetComponents<GenericSkill>();

        public SkillSlot FindSkillSlot(GenericSkill skillComponent) =>
            !skillComponent ? SkillSlot.None
            : skillComponent == primary ? SkillSlot.Primary
            : skillComponent == secondary ? SkillSlot.Secondary
            : skillComponent == utility ? SkillSlot.Utility
            : skillComponent == special ? SkillSlot.Special
            : SkillSlot.None;

        public GenericSkill GetSkill(SkillSlot slot) => slot switch
        {
            SkillSlot.Primary => primary,
            SkillSlot.Secondary => secondary,
            SkillSlot.Utility => utility,
            SkillSlot.Special => special,
            _ => null,
        };
    }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public Color bodyColor = Color.white;

        public SkillLocator skillLocator => GetComponent<SkillLocator>();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public Loadout loadout = new Loadout();
        [NonSerialized] private CharacterBody body;

        public CharacterBody GetBody() => body;

        // Spawns the body with the master's loadout: each slot's base skill is the variant it chooses.
        public CharacterBody SpawnBody()
        {
            // This takes no position or rotation and places the body where the prefab puts it. The
            // game's SpawnBody is given a position and rotation to spawn at.
            body = Instantiate(bodyPrefab).GetComponent<CharacterBody>();
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
                if (slots[i].skillFamily && variant < slots[i].skillFamily.variants.Length)
                {
                    slots[i].baseSkill = slots[i].skillFamily.variants[variant].skillDef;
                }
            }

            return body;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public bool isRunning;

        private void Awake()
        {
            instance = this;
            isRunning = true;
        }
    }

    public class Loadout
    {
        private static readonly Stack<Loadout> pool = new Stack<Loadout>();

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public static Loadout RequestInstance() => pool.Count > 0 ? pool.Pop() : new Loadout();

        public static void ReturnInstance(Loadout loadout)
        {
            loadout.bodyLoadoutManager.variants.Clear();
            pool.Push(loadout);
        }

        public void Copy(Loadout target)
        {
            target.bodyLoadoutManager.variants.Clear();
            foreach (var choice in bodyLoadoutManager.variants)
            {
                target.bodyLoadoutManager.variants[choice.Key] = choice.Value;
            }
        }

        // Each body's variant choice per skill slot, by the slot's index among the body's GenericSkills.
        public class BodyLoadoutManager
        {
            internal readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

            /// <summary>
            /// A slot with no stored choice gives 0 here. The game falls back to the body's default
            /// loadout, which follows each family's default variant.
            /// </summary>
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex) =>
                variants.TryGetValue((bodyIndex, skillSlotIndex), out uint variant) ? variant : 0u;

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex, uint skillVariant) =>
                variants[(bodyIndex, skillSlotIndex)] = skillVariant;
        }
    }

    public class UserProfile
    {
        public readonly Loadout loadout = new Loadout();
        private readonly HashSet<UnlockableDef> unlocks = new HashSet<UnlockableDef>();

        public bool HasUnlockable(UnlockableDef unlockableDef) => unlocks.Contains(unlockableDef);
        public void GrantUnlockable(UnlockableDef unlockableDef) => unlocks.Add(unlockableDef);
        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
    }

    public class NetworkUser : MonoBehaviour
    {
        private SurvivorDef survivorPreference;

        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        /// <summary>
        /// This sets the preference at once on this object. The game's client call asks the server
        /// to change it, and the value changes only when that comes back.
        /// </summary>
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef) => survivorPreference = survivorDef;
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.FirstOrDefault();
        public static void AddUser(LocalUser user) => localUsers.Add(user);
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public string displayNameToken;
        public GameObject bodyPrefab;
        public UnlockableDef unlockableDef;
        public bool hidden;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();

        public static IEnumerable<CharacterBody> allBodyPrefabBodyBodyComponents =>
            prefabs.Select(prefab => prefab.GetComponent<CharacterBody>());

        internal static void Register(GameObject prefab)
        {
            prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)prefabs.Count;
            prefabs.Add(prefab);
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < prefabs.Count ? prefabs[(int)bodyIndex] : null;

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponent<CharacterBody>() : null;
        }

        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponents<GenericSkill>() : null;
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            int index = prefabs.IndexOf(bodyObject);
            return index >= 0 ? (BodyIndex)index : BodyIndex.None;
        }
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();

        /// <summary>
        /// Survivors come in registration order here. The game orders them by each SurvivorDef's
        /// desired sort position.
        /// </summary>
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivors;

        internal static void Register(SurvivorDef survivorDef)
        {
            survivorDef.survivorIndex = (SurvivorIndex)survivors.Count;
            survivors.Add(survivorDef);
        }

        public static BodyIndex GetBodyIndexFromSurvivorIndex(SurvivorIndex survivorIndex) =>
            survivorIndex >= 0 && (int)survivorIndex < survivors.Count ? BodyCatalog.FindBodyIndex(survivors[(int)survivorIndex].bodyPrefab) : BodyIndex.None;

        // Unlocked when it needs no unlockable, or a local user's profile has it.
        public static bool SurvivorIsUnlockedOnThisClient(SurvivorIndex survivorIndex)
        {
            SurvivorDef survivorDef = survivorIndex >= 0 && (int)survivorIndex < survivors.Count ? survivors[(int)survivorIndex] : null;
            return survivorDef && (!survivorDef.unlockableDef
                || LocalUserManager.localUsers.Any(user => user.userProfile != null && user.userProfile.HasUnlockable(survivorDef.unlockableDef)));
        }
    }

    public static class SkillCatalog
    {
        internal static readonly List<SkillDef> skills = new List<SkillDef>();
        internal static readonly List<SkillFamily> families = new List<SkillFamily>();

        public static IEnumerable<SkillDef> allSkillDefs => skills;
        public static IEnumerable<SkillFamily> allSkillFamilies => families;
    }

    // The values each state is created with, as the game's state configurations set them.
    public static class EntityStateCatalog
    {
        internal static readonly Dictionary<Type, Dictionary<string, object>> configured = new Dictionary<Type, Dictionary<string, object>>();

        public static void Configure(Type stateType, string fieldName, object value)
        {
            if (!configured.TryGetValue(stateType, out var fields))
            {
                configured[stateType] = fields = new Dictionary<string, object>();
            }

            fields[fieldName] = value;
        }

        /// <summary>
        /// This only creates the state; configured values are not applied. The game's
        /// InstantiateState also fills in the state's configured fields. Here InitializeStateFields
        /// must be called separately.
        /// </summary>
        public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);

        internal static void InitializeStateFields(EntityState state)
        {
            if (configured.TryGetValue(state.GetType(), out var fields))
            {
                foreach (var field in fields)
                {
                    state.GetType().GetField(field.Key).SetValue(state, field.Value);
                }
            }
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public string name { get; }
        public static Language english { get; internal set; }
        public static Language currentLanguage { get; set; }
        public static string currentLanguageName => currentLanguage?.name ?? "";

        public Language(string name) => this.name = name;

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        // A token with no text gives the token itself.
        public string GetLocalizedStringByToken(string token) =>
            token != null && strings.TryGetValue(token, out string text) ? text : token;

        public static string GetString(string token) =>
            string.IsNullOrEmpty(token) ? "" : currentLanguage != null && currentLanguage.strings.ContainsKey(token)
                ? currentLanguage.strings[token] : english?.GetLocalizedStringByToken(token) ?? token;

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    public class SkillTransformationController : MonoBehaviour
    {
        [Serializable]
        public class SkillDefRelationship
        {
            public SkillDef skillDef;
            public SkillDef overrideSkillDef;
        }

        public string customName;
        public SkillDefRelationship[] transformationSkillDefs = Array.Empty<SkillDefRelationship>();

        public static SkillTransformationController FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<SkillTransformationController>().FirstOrDefault(controller => controller.customName == customName);
    }

    public class CaptainSupplyDropController : MonoBehaviour
    {
        public GenericSkill prepSupplyDropSkill;
        public GenericSkill supplyDrop1Skill;
        public GenericSkill supplyDrop2Skill;
    }

    public class AcolyteFormController : MonoBehaviour
    {
        public GenericSkill transformSkillSlot;
    }

    public class AcolyteBodySwapController : MonoBehaviour
    {
        [Serializable]
        public struct ProjectileSkillOverride
        {
            public GenericSkill skill;
            public SkillDef skillOverride;
        }

        public string baseNameToken;
        public SkillDef primarySkillOverride;
        public SkillDef secondarySkillOverride;
        public SkillDef utilitySkillOverride;
        public SkillDef specialSkillOverride;
        public ProjectileSkillOverride[] reaperProjectileSkillOverrides = Array.Empty<ProjectileSkillOverride>();
        public ProjectileSkillOverride[] acolyteProjectileSkillOverrides = Array.Empty<ProjectileSkillOverride>();
    }

    public class ChefController : MonoBehaviour
    {
        public SkillDef primarySkillOverrideDef;
        public SkillDef secondarySkillOverrideDef;
        public SkillDef secondaryAltSkillOverrideDef;
        public SkillDef utilitySkillOverrideDef;
        public SkillDef utilityAltSkillOverrideDef;
    }

    public class VoidSurvivorController : MonoBehaviour { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
    }
}

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        public string identifier;
        public GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public SkillDef[] skillDefs = Array.Empty<SkillDef>();
        public SkillFamily[] skillFamilies = Array.Empty<SkillFamily>();
    }

    public static class ContentManager
    {
        internal static readonly List<ContentPack> packs = new List<ContentPack>();

        public static IEnumerable<ContentPack> allLoadedContentPacks => packs;

        // A pack's content joins the catalogs as it is added.
        public static void AddContentPack(ContentPack pack)
        {
            // Content joins the catalogs at once, on every call, and bodies and survivors take
            // their indices in order of arrival. The game builds its catalogs once from all loaded
            // content packs during startup.
            packs.Add(pack);
            Array.ForEach(pack.bodyPrefabs, BodyCatalog.Register);
            Array.ForEach(pack.survivorDefs, SurvivorCatalog.Register);
            SkillCatalog.skills.AddRange(pack.skillDefs);
            SkillCatalog.families.AddRange(pack.skillFamilies);
        }
    }
}
