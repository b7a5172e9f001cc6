// Stand-in for the game's menus (RoR2.UI): the parts of character select and the pause screen that the
// plug-in copies and drives, with the behaviour it relies on (header choice, hover text, token text).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    // Shows its token's text in its object's text.
    public class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] private string _token;

        public string token
        {
            get => _token;
            set
            {
                _token = value;
                Apply();
            }
        }

        private void Awake() => Apply();

        private void Apply()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text && !string.IsNullOrEmpty(_token))
            {
                text.SetText(Language.GetString(_token));
            }
        }
    }

    public class MPButton : Button
    {
        public UILayerKey requiredTopLayer;
        public bool defaultFallbackButton;
        public bool disablePointerClick;
        public bool disableGamepadClick;
    }

    public class HGButton : MPButton
    {
        public LanguageTextMeshController hoverLanguageTextMeshController;
        public bool updateTextOnHover;
        public string hoverToken;

        // The pointer entering the button puts its hover token into the hover box.
        public void OnPointerEnter()
        {
            if (updateTextOnHover && hoverLanguageTextMeshController)
            {
                hoverLanguageTextMeshController.token = hoverToken;
            }
        }
    }

    public class TooltipProvider : MonoBehaviour { }

    public class UILayer : ScriptableObject
    {
        public int priority;
    }

    public class MPEventSystem : MonoBehaviour { }

    // Finds the local user's event system, made once.
    public class MPEventSystemLocator : MonoBehaviour
    {
        private static MPEventSystem shared;

        /// <summary>
        /// This makes one shared MPEventSystem on first use and hands it to every locator. The
        /// game's locator creates none: it looks up the event system that belongs to its player.
        /// </summary>
        public MPEventSystem eventSystem => shared ? shared : shared = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
    }

    [RequireComponent(typeof(MPEventSystemLocator))]
    public class UILayerKey : MonoBehaviour
    {
        public UILayer layer;
        public UnityEvent onBeginRepresentTopLayer;
        public UnityEvent onEndRepresentTopLayer;
        public MPEventSystem _eventSystem;
    }

    public class HGGamepadInputEvent : MonoBehaviour
    {
        public string actionName;
        public UILayerKey requiredTopLayer;
        public GameObject[] enabledObjectsIfActive;
        public UnityEvent actionEvent;

        // The host's part: a player presses the action; every active listener for it answers.
        public static void Send(string action)
        {
            // Every active, enabled listener for the action answers here, whatever its
            // requiredTopLayer. The game's listener answers only while that layer is the top one.
            foreach (HGGamepadInputEvent listener in UnityEngine.GameObject.live.ToArray()
                .Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.GetComponents<HGGamepadInputEvent>())
                .Where(listener => listener.enabled && listener.actionName == action))
            {
                listener.actionEvent?.Invoke();
            }
        }
    }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public class Header
        {
            public MPButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
            public bool AreConsolePlatformsSupported = true;
            public bool isPrimaryPlayerOnly;
        }

        public List<Header> headers = new List<Header>();
        public int currentHeaderIndex;

        // A click on a header's button chooses that header.
        private void Awake()
        {
            foreach (Header header in headers)
            {
                MPButton button = header.headerButton;
                button.onClick.AddListener(() => ChooseHeaderByButton(button));
            }
        }

        // Shows the chosen header's root and hides the others.
        public void ChooseHeaderByButton(MPButton mpButton)
        {
            int index = headers.FindIndex(header => header.headerButton == mpButton);
            if (index < 0)
            {
                return;
            }

            currentHeaderIndex = index;
            for (int i = 0; i < headers.Count; i++)
            {
                if (headers[i].headerRoot)
                {
                    headers[i].headerRoot.SetActive(i == index);
                }
            }
        }
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        public static GameObject rowPrefab;
        public static GameObject loadoutButtonPrefab;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public RectTransform skillStripContainer;
        public GameObject skillStripPrefab;
        public Image[] primaryColorImages = Array.Empty<Image>();
        public TextMeshProUGUI[] primaryColorTexts = Array.Empty<TextMeshProUGUI>();
        public TextMeshProUGUI survivorName;

        public LocalUser localUser => LocalUserManager.GetFirstLocalUser();

        /// <summary>
        /// The original Awake body is empty in this stub. The game's own Awake sets up the screen
        /// before returning, so hooks here wrap no setup at all.
        /// </summary>
        private void Awake() => global::On.RoR2.UI.CharacterSelectController.RunAwake(this, self => { });

        // Shows the chosen survivor: its name, and its body colour on the painted parts.
        public void RebuildLocal(bool deselectButtons) =>
            global::On.RoR2.UI.CharacterSelectController.RunRebuildLocal(this, deselectButtons, (self, deselect) =>
            {
                // The original body here only shows the name and colours. The game's RebuildLocal
                // also rebuilds the skill strips and the loadout panel for the chosen survivor. In
                // this stub that work is left to whatever hooks are subscribed.
                SurvivorDef survivorDef = self.localUser?.currentNetworkUser ? self.localUser.currentNetworkUser.GetSurvivorPreference() : null;
                CharacterBody body = survivorDef ? BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab)) : null;
                if (self.survivorName)
                {
                    self.survivorName.SetText(survivorDef ? Language.GetString(survivorDef.displayNameToken) : "");
                }

                foreach (Graphic graphic in self.primaryColorImages.Concat<Graphic>(self.primaryColorTexts).Where(graphic => graphic && body))
                {
                    graphic.color = body.bodyColor;
                }
            });
    }

    public class PauseScreenController : MonoBehaviour
    {
        public RectTransform rootPanel;
        public RectTransform mainPanel;
        public RectTransform gameMenuPanel;
        public GameObject pausePanel;
        public GameObject inventoryButtonObject;
        public GameObject submenuObject;

        public LocalUser localUser => LocalUserManager.GetFirstLocalUser();

        /// <summary>
        /// Awake and OnEnable run hooks around empty bodies here. The game's PauseScreenController
        /// does its own setup in these methods.
        /// </summary>
        private void Awake() => global::On.RoR2.UI.PauseScreenController.RunAwake(this, self => { });

        private void OnEnable() => global::On.RoR2.UI.PauseScreenController.RunOnEnable(this, self => { });

        // Once a submenu is gone, the pause panel shows again.
        private void Update()
        {
            if (!submenuObject && !pausePanel.activeSelf)
            {
                mainPanel.gameObject.SetActive(true);
                pausePanel.SetActive(true);
            }
        }
    }
}
