// Stand-in for the game itself (RoR2): its start, its English text for the tokens the plug-in borrows,
// its menus built the way the plug-in finds them, and plain ways for the host to add content and play.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace RoR2
{
    public static class Game
    {
        public const string CharacterSelectAddress = "RoR2/Base/UI/CharacterSelectUIMain.prefab";
        public const string ArrowAddress = "RoR2/Base/UI/texBasicArrowRight.png";

        private static GameObject pauseScreenPrefab;

        // Where open screens go.
        private static Transform canvas;

        // A fresh start in the given game folder: no hooks, content, users or objects from before.
        public static void Boot(string gameFolder)
        {
            Frame.Reset();
            global::On.RoR2.UI.CharacterSelectController.Clear();
            global::On.RoR2.UI.PauseScreenController.Clear();
            BodyCatalog.prefabs.Clear();
            SurvivorCatalog.survivors.Clear();
            SkillCatalog.skills.Clear();
            SkillCatalog.families.Clear();
            ContentManager.packs.Clear();
            LocalUserManager.localUsers.Clear();
            EntityStateCatalog.configured.Clear();
            Addressables.Clear();
            Paths.GameRootPath = gameFolder;

            Language.english = Language.currentLanguage = new Language("en");
            foreach (var (token, text) in EnglishText)
            {
                Language.english.SetStringByToken(token, text);
            }

            canvas = new GameObject("Canvas", typeof(RectTransform)).transform;
            Addressables.Register(ArrowAddress, new Sprite { name = "texBasicArrowRight" });
            Addressables.Register(CharacterSelectAddress, CharacterSelectPrefab());
            LoadoutPanelController.rowPrefab = LoadoutRowPrefab();
            LoadoutPanelController.loadoutButtonPrefab = LoadoutButtonPrefab();
            pauseScreenPrefab = PauseScreenPrefab();
        }

        /// <summary>
        /// Only these tokens get English text at boot, whereas the game loads its full language
        /// files.
        /// </summary>
        private static readonly (string token, string text)[] EnglishText =
        {
            ("LOADOUT_SKILL_PRIMARY", "Primary"),
            ("LOADOUT_SKILL_SECONDARY", "Secondary"),
            ("LOADOUT_SKILL_UTILITY", "Utility"),
            ("LOADOUT_SKILL_SPECIAL", "Special"),
            ("LOADOUT_SKILL_MISC", "Misc"),
            ("LOGBOOK_HOVER_DESCRIPTION_FORMAT", "<style=cIsHealing>{0}</style>\n<mark=#{2}>{1}</mark>"),
            ("SUBMENU_BACK", "Back"),
            ("TITLE_SKILLS", "Skills"),
            ("TITLE_LOADOUT", "Loadout"),
            ("PAUSE_RESUME", "Resume"),
            ("PAUSE_INVENTORY", "Inventory"),
            ("PAUSE_SETTINGS", "Settings"),
        };

        public static CharacterSelectController OpenCharacterSelect() =>
            UnityEngine.Object.Instantiate(
                Addressables.LoadAssetAsync<GameObject>(CharacterSelectAddress).WaitForCompletion().GetComponent<CharacterSelectController>(),
                canvas, false);

        public static PauseScreenController OpenPauseScreen() =>
            UnityEngine.Object.Instantiate(pauseScreenPrefab.GetComponent<PauseScreenController>(), canvas, false);

        public static LocalUser AddLocalUser()
        {
            var user = new LocalUser
            {
                userProfile = new UserProfile(),
                currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>(),
            };
            LocalUserManager.AddUser(user);
            return user;
        }

        // Starts a run with the survivor, as the user's master; its body spawns now or later.
        public static CharacterMaster StartRun(LocalUser user, SurvivorDef survivorDef, bool spawnBody)
        {
            new GameObject("Run").AddComponent<Run>();
            CharacterMaster master = new GameObject("CharacterMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = survivorDef.bodyPrefab;
            user.userProfile.CopyLoadout(master.loadout);
            user.cachedMaster = master;
            if (spawnBody)
            {
                master.SpawnBody();
            }

            return master;
        }

        // A skill with English text: its tokens are token + "_NAME" and token + "_DESCRIPTION".
        public static SkillDef NewSkill(string token, string title, string description, Type activationState = null, params string[] keywordTokens)
        {
            SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = title.Replace(" ", "");
            skill.skillNameToken = token + "_NAME";
            skill.skillDescriptionToken = token + "_DESCRIPTION";
            skill.keywordTokens = keywordTokens;
            skill.icon = new Sprite { name = "tex" + skill.skillName };
            skill.activationState = new SerializableEntityStateType(activationState);
            Language.english.SetStringByToken(skill.skillNameToken, title);
            Language.english.SetStringByToken(skill.skillDescriptionToken, description);
            return skill;
        }

        // A body prefab named token + "_BODY_NAME", with a skill locator and no slots yet.
        public static GameObject NewBody(string token, string title, Color color)
        {
            GameObject body = new GameObject(title.Replace(" ", "") + "Body").MakePrefab();
            CharacterBody component = body.AddComponent<CharacterBody>();
            body.AddComponent<SkillLocator>();
            component.baseNameToken = token + "_BODY_NAME";
            component.bodyColor = color;
            Language.english.SetStringByToken(component.baseNameToken, title);
            return body;
        }

        // A slot of the given kind (None for one of no kind) offering the variants, the first by default.
        public static GenericSkill AddSlot(GameObject body, SkillSlot kind, params SkillDef[] variants)
        {
            GenericSkill slot = body.AddComponent<GenericSkill>();
            slot.skillFamily = ScriptableObject.CreateInstance<SkillFamily>();
            slot.skillFamily.variants = variants.Select(skill => new SkillFamily.Variant { skillDef = skill }).ToArray();
            SkillLocator locator = body.GetComponent<SkillLocator>();
            switch (kind)
            {
                case SkillSlot.Primary: locator.primary = slot; break;
                case SkillSlot.Secondary: locator.secondary = slot; break;
                case SkillSlot.Utility: locator.utility = slot; break;
                case SkillSlot.Special: locator.special = slot; break;
            }

            return slot;
        }

        // Adds a content pack of these survivors, their slots' skills and the other skills given.
        public static ContentPack AddPack(string identifier, SurvivorDef[] survivors, params SkillDef[] otherSkills)
        {
            SkillFamily[] families = survivors.SelectMany(survivor => survivor.bodyPrefab.GetComponents<GenericSkill>()).Select(slot => slot.skillFamily).ToArray();
            var pack = new ContentPack
            {
                identifier = identifier,
                bodyPrefabs = survivors.Select(survivor => survivor.bodyPrefab).ToArray(),
                survivorDefs = survivors,
                skillFamilies = families,
                skillDefs = families.SelectMany(family => family.variants).Select(variant => variant.skillDef).Concat(otherSkills).Distinct().ToArray(),
            };
            ContentManager.AddContentPack(pack);
            return pack;
        }

        public static SurvivorDef NewSurvivor(GameObject body)
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = body;
            survivorDef.displayNameToken = body.GetComponent<CharacterBody>().baseNameToken;
            survivorDef.name = body.name.Replace("Body", "");
            return survivorDef;
        }

        private static GameObject Add(string name, Transform parent, params Type[] components)
        {
            var gameObject = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        private static T Text<T>(GameObject gameObject, string token, float fontSize) where T : TMP_Text
        {
            T text = gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
            text.fontSize = fontSize;
            if (token != null)
            {
                (gameObject.GetComponent<LanguageTextMeshController>() ?? gameObject.AddComponent<LanguageTextMeshController>()).token = token;
            }

            return text;
        }

        private static MPButton MenuButton<T>(string label, string token, Transform parent) where T : MPButton
        {
            GameObject button = Add($"GenericMenuButton ({label})", parent, typeof(Image), typeof(T), typeof(HGTextMeshProUGUI));
            Text<HGTextMeshProUGUI>(button, token, 24f);
            T component = button.GetComponent<T>();
            component.targetGraphic = button.GetComponent<Image>();
            return component;
        }

        // Character select: the survivor's name over a background, the Skills and Loadout headers, and the
        // skill strip container holding the strip template and the hover text box.
        private static GameObject CharacterSelectPrefab()
        {
            GameObject root = new GameObject("CharacterSelectUIMain", typeof(RectTransform)).MakePrefab();
            var controller = root.AddComponent<CharacterSelectController>();
            Transform left = Add("LeftHandPanel (Layer: Main)", Add("SafeArea", root.transform).transform).transform;

            Transform info = Add("SurvivorInfoPanel, Active", left).transform;
            GameObject nameBackground = Add("SurvivorNamePanel", info, typeof(Image));
            nameBackground.GetComponent<Image>().sprite = new Sprite { name = "texUIHeaderBackground" };
            Transform nameAnchor = Add("SurvivorName", nameBackground.transform).transform;
            controller.survivorName = Text<HGTextMeshProUGUI>(Add("SurvivorNameText", nameAnchor, typeof(HGTextMeshProUGUI)), null, 36f);

            Transform headers = Add("SubheaderPanel (Overview, Skills, Loadout)", left, typeof(HorizontalLayoutGroup), typeof(HGHeaderNavigationController)).transform;
            MPButton skillsButton = MenuButton<HGButton>("Skills", "TITLE_SKILLS", headers);
            MPButton loadoutButton = MenuButton<HGButton>("Loadout", "TITLE_LOADOUT", headers);

            GameObject skillPanel = Add("SkillPanel", left, typeof(VerticalLayoutGroup));
            ((RectTransform)skillPanel.transform).sizeDelta = new Vector2(480f, 640f);
            var skillLayout = skillPanel.GetComponent<VerticalLayoutGroup>();
            skillLayout.padding = new RectOffset(10, 10, 10, 10);
            skillLayout.spacing = 8f;
            controller.skillStripContainer = (RectTransform)skillPanel.transform;

            GameObject strip = Add("SkillStrip", skillPanel.transform, typeof(HGButton), typeof(LayoutElement));
            strip.SetActive(false);
            controller.skillStripPrefab = strip;
            Transform inner = Add("Inner", strip.transform).transform;
            Add("Icon", inner, typeof(Image));
            Transform description = Add("SkillDescriptionPanel", inner).transform;
            Text<HGTextMeshProUGUI>(Add("SkillName", description), null, 28f);
            HGTextMeshProUGUI skillDescription = Text<HGTextMeshProUGUI>(Add("SkillDescription", description), null, 16f);
            skillDescription.enableAutoSizing = true;
            skillDescription.fontSizeMax = 24f;

            GameObject hoverBox = Add("HoverTextBox", skillPanel.transform, typeof(Image));
            ((RectTransform)hoverBox.transform).sizeDelta = new Vector2(360f, 240f);
            GameObject hoverText = Add("HoverText", hoverBox.transform, typeof(HGTextMeshProUGUI), typeof(LanguageTextMeshController));
            strip.GetComponent<HGButton>().hoverLanguageTextMeshController = hoverText.GetComponent<LanguageTextMeshController>();

            GameObject loadoutPanel = Add("LoadoutPanel", left, typeof(LoadoutPanelController));
            loadoutPanel.SetActive(false);

            var navigation = headers.GetComponent<HGHeaderNavigationController>();
            navigation.headers.Add(new HGHeaderNavigationController.Header
            {
                headerButton = skillsButton, headerName = "Skills", headerRoot = skillPanel,
                tmpHeaderText = skillsButton.GetComponent<HGTextMeshProUGUI>(),
            });
            navigation.headers.Add(new HGHeaderNavigationController.Header
            {
                headerButton = loadoutButton, headerName = "Loadout", headerRoot = loadoutPanel,
                tmpHeaderText = loadoutButton.GetComponent<HGTextMeshProUGUI>(),
            });

            controller.primaryColorImages = new[] { skillsButton.GetComponent<Image>(), loadoutButton.GetComponent<Image>() };
            controller.primaryColorTexts = new TextMeshProUGUI[] { controller.survivorName };
            return root;
        }

        // One Loadout row: its slot label, a selection highlight and a button container ending in a spacer.
        private static GameObject LoadoutRowPrefab()
        {
            GameObject row = new GameObject("LoadoutRow", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup)).MakePrefab();
            Text<HGTextMeshProUGUI>(Add("SlotLabel", row.transform), "LOADOUT_SKILL_PRIMARY", 20f);
            Add("ButtonSelectionHighlight, Checkbox", row.transform, typeof(Image));
            Add("Spacer", Add("ButtonContainer", row.transform, typeof(HorizontalLayoutGroup)).transform, typeof(LayoutElement));
            return row;
        }

        private static GameObject LoadoutButtonPrefab()
        {
            GameObject button = new GameObject("LoadoutButton", typeof(RectTransform), typeof(Image), typeof(HGButton),
                typeof(LayoutElement), typeof(AspectRatioFitter), typeof(TooltipProvider)).MakePrefab();
            button.GetComponent<HGButton>().targetGraphic = button.GetComponent<Image>();
            return button;
        }

        // The pause screen: a root panel holding the main panel, with the pause panel and its buttons, and the
        // game menu panel.
        private static GameObject PauseScreenPrefab()
        {
            GameObject root = new GameObject("PauseScreen", typeof(RectTransform)).MakePrefab();
            var controller = root.AddComponent<PauseScreenController>();
            controller.rootPanel = (RectTransform)Add("RootPanel", root.transform).transform;
            controller.mainPanel = (RectTransform)Add("MainPanel", controller.rootPanel).transform;
            controller.gameMenuPanel = (RectTransform)Add("GameMenuPanel", controller.rootPanel).transform;
            controller.gameMenuPanel.gameObject.SetActive(false);
            controller.pausePanel = Add("PausePanel", controller.mainPanel, typeof(VerticalLayoutGroup));
            MenuButton<HGButton>("Resume", "PAUSE_RESUME", controller.pausePanel.transform);
            controller.inventoryButtonObject = MenuButton<HGButton>("Inventory", "PAUSE_INVENTORY", controller.pausePanel.transform).gameObject;
            MenuButton<HGButton>("Settings", "PAUSE_SETTINGS", controller.pausePanel.transform);
            return root;
        }
    }
}
