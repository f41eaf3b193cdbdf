// Stand-in for the game's UI (RoR2.UI: HUD, HealthBar, SpriteAsNumberManager, MPButton, HGButton,
// MPEventSystem, BaseSettingsControl, SettingsSlider, CarouselController, SettingsPanelController,
// InputBindingControl, RoR2.InputBindingDisplayController, LanguageTextMeshController, HGHeaderNavigationController,
// HGGamepadInputEvent, CharacterSelectController, SimpleDialogBox, MainMenu.MainMenuController): components
// holding what the screens show; settings controls read and write their console variables (a slider when moved), a language label
// shows its token's text, a header bar shows the page of the chosen header, the HUD's health bar shows its target body's
// health, and character select shows the picked survivor's display.
using System;
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly IReadOnlyList<HUD> readOnlyInstanceList = instancesList;

        public GameObject targetBodyObject;
        public HealthBar healthBar;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        // Its health bar shows the target body's health.
        void Update() { if (healthBar) healthBar.source = targetBodyObject ? targetBodyObject.GetComponent<HealthComponent>() : null; }
    }

    public partial class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public TextMeshProUGUI currentHealthText;
        public TextMeshProUGUI fullHealthText;
        [SerializeField] private SpriteAsNumberManager spriteAsNumberManager;

        void Update() => global::On.RoR2.UI.HealthBar.Run_Update(this, self => self.UpdateBody());

        // The readout: current and full health, rounded up.
        void UpdateBody()
        {
            if (!source) return;
            int cur = Mathf.CeilToInt(source.combinedHealth), full = Mathf.CeilToInt(source.fullHealth);
            if (spriteAsNumberManager) spriteAsNumberManager.SetHitPointValues(cur, full);
            if (currentHealthText) currentHealthText.text = cur.ToString(CultureInfo.InvariantCulture);
            if (fullHealthText) fullHealthText.text = full.ToString(CultureInfo.InvariantCulture);
        }
    }

    // Draws a number as a row of digit images, kept as a list of values (digits lowest first).
    public partial class SpriteAsNumberManager : MonoBehaviour
    {
        enum CharType { Number, Colon, Slash, Minus }

        [SerializeField] private Sprite colonSprite;
        private List<Image> imageList = new List<Image>();
        private List<CharType> charTypeList = new List<CharType>();
        private readonly List<int> values = new List<int>();

        public void TrySetup()
        {
            if (imageList == null) imageList = new List<Image>();
            if (charTypeList == null) charTypeList = new List<CharType>();
        }

        public void SetHitPointValues(int currentHitPoints, int maxHitPoints)
        {
            var list = new List<int>();
            LoadListWithDigitPositions(maxHitPoints, ref list, 0);
            list.Add(-3333);
            LoadListWithDigitPositions(currentHitPoints, ref list, 0);
            UpdateSpriteObjectsWithListValues(list, 0);
        }

        // The digits of the number, lowest first, appended to the list.
        public void LoadListWithDigitPositions(int number, ref List<int> list, int startIndex)
        {
            number = Math.Abs(number);
            do { list.Add(number % 10); number /= 10; } while (number > 0);
        }

        public void UpdateSpriteObjectsWithListValues(List<int> list, int startIndex)
        {
            TrySetup();
            values.Clear();
            for (int i = startIndex; i < list.Count; i++) values.Add(list[i]);
            while (charTypeList.Count < values.Count) charTypeList.Add(CharType.Number);
            while (imageList.Count < values.Count) imageList.Add(null);
            for (int i = 0; i < values.Count; i++)
                charTypeList[i] = values[i] >= 0 ? CharType.Number : values[i] == -2222 ? CharType.Minus : values[i] == -3333 ? CharType.Slash : CharType.Colon;
        }

        private void UpdateSpriteSizes() { }
        private void RebuildLayout() { }
    }

    public partial class MPEventSystem : EventSystem
    {
        public LocalUser localUser;
    }

    public partial class MPButton : Button
    {
        public MPEventSystem eventSystem => EventSystem.current as MPEventSystem;
    }

    public partial class HGButton : MPButton
    {
        public string hoverToken;
    }

    public partial class HGGamepadInputEvent : MonoBehaviour
    {
    }

    // Shows its token's text on the text component beside it.
    public partial class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] private string _token;
        public string token
        {
            get => _token;
            set { _token = value; Refresh(); }
        }

        void Start() => Refresh();

        void Refresh()
        {
            var text = GetComponent<TMP_Text>();
            if (text && _token != null) text.text = Language.GetString(_token);
        }
    }

    // A settings row bound to a console variable (or a profile preference) by name.
    public partial class BaseSettingsControl : MonoBehaviour
    {
        public enum SettingSource { ConVar, UserProfilePref }

        public SettingSource settingSource;
        public string settingName;
        public string nameToken;
        public LanguageTextMeshController nameLabel;

        /// <summary>
        /// A UserProfilePref setting reads as null in this stub, and SubmitSetting drops it. The
        /// game reads and writes such a setting on the user's profile.
        /// </summary>
        protected string GetCurrentValue()
            => settingSource == SettingSource.ConVar ? global::RoR2.Console.instance?.FindConVar(settingName)?.GetString() : null;

        protected void SubmitSetting(string newValue)
        {
            if (settingSource == SettingSource.ConVar) global::RoR2.Console.instance?.FindConVar(settingName)?.SetString(newValue);
        }
    }

    public partial class SettingsSlider : BaseSettingsControl
    {
        public Slider slider;
        public TextMeshProUGUI valueText;
        public float minValue;
        public float maxValue = 1f;
        public string formatString = "{0:0.00}";

        // As the game's slider: on showing, it takes its setting's range and value; moved, it submits the new value.
        void Awake() { if (slider) slider.onValueChanged.AddListener(OnSliderValueChanged); }

        void OnEnable()
        {
            if (!slider) return;
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            if (float.TryParse(GetCurrentValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out float current)) slider.SetValueWithoutNotify(current);
            ShowValue(slider.value);
        }

        void OnSliderValueChanged(float newValue)
        {
            SubmitSetting(newValue.ToString(CultureInfo.InvariantCulture));
            ShowValue(newValue);
        }

        void ShowValue(float shown) { if (valueText) valueText.text = string.Format(CultureInfo.InvariantCulture, formatString, shown); }
    }

    public partial class CarouselController : BaseSettingsControl
    {
        [Serializable]
        public partial struct Choice
        {
            public string suboptionDisplayToken;
            public string convarValue;
            public Sprite customSprite;
        }

        [SerializeField] private Choice[] _choices = new Choice[0];
        public Choice[] choices => _choices;
        public MonoBehaviour subsectionHelper;
        public bool controlsSubsection;

        // Flips a two-choice setting to the choice it is not on.
        public void BoolCarousel()
        {
            if (_choices == null || _choices.Length < 2) return;
            string current = GetCurrentValue();
            SubmitSetting(current == _choices[0].convarValue ? _choices[1].convarValue : _choices[0].convarValue);
        }
    }

    public partial class SettingsPanelController : MonoBehaviour
    {
        void Awake() => global::On.RoR2.UI.SettingsPanelController.Run_Awake(this, self => { });
    }

    public partial class InputBindingControl : MonoBehaviour
    {
        public string actionName;
        public InputBindingDisplayController bindingDisplay;
        public LanguageTextMeshController nameLabel;
    }

    // Header buttons along the top; choosing one shows its page and hides the others.
    public partial class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public partial struct Header
        {
            public HGButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
        }

        public List<Header> headers = new List<Header>();

        public void ChooseHeaderByButton(MPButton mpButton)
        {
            int chosen = headers.FindIndex(h => h.headerButton && h.headerButton == mpButton);
            if (chosen < 0) return;
            for (int i = 0; i < headers.Count; i++)
                if (headers[i].headerRoot) headers[i].headerRoot.SetActive(i == chosen);
        }
    }

    public partial class CharacterSelectController : MonoBehaviour
    {
        public GameObject tutorialContainer;
        public HGButton readyButton;
        GameObject shownBody;
        GameObject display;

        void Awake() => global::On.RoR2.UI.CharacterSelectController.Run_Awake(this, self => { });

        // Shows the local user's pick: its survivor's display (the game's survivors are those given to
        // ContentAddition), made anew when the pick changes.
        void Update()
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var body = user ? BodyCatalog.GetBodyPrefab(user.bodyIndexPreference) : null;
            if (body == shownBody) return;
            shownBody = body;
            if (display) Destroy(display);
            var survivor = R2API.ContentAddition.SurvivorDefs.Find(s => s && body && s.bodyPrefab == body);
            display = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, transform) : null;
        }
    }

    // A dialog with a header, a description and buttons.
    public partial class SimpleDialogBox : MonoBehaviour
    {
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();

        public partial struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;
            public TokenParamsPair(string token, params object[] formatParams) { this.token = token; this.formatParams = formatParams; }
        }

        public GameObject rootObject;
        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        private readonly List<string> buttonTokens = new List<string>();

        /// <summary>
        /// The owner argument is ignored, and the box is a bare new object with nothing drawn. The
        /// game's Create builds the dialog from its prefab and hands it to the given event system.
        /// </summary>
        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            var root = new GameObject("SimpleDialogBox");
            var box = root.AddComponent<SimpleDialogBox>();
            box.rootObject = root;
            return box;
        }

        void Awake() => instancesList.Add(this);
        void OnDestroy() => instancesList.Remove(this);

        /// <summary>
        /// This stub keeps only the token: it makes no button and drops the format parameters. The
        /// game adds a button that closes the dialog.
        /// </summary>
        public void AddCancelButton(string token, params object[] formatParams) => buttonTokens.Add(token);
    }
}

namespace RoR2
{
    // Shows the key bound to an action; told when any binding changes.
    public partial class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
    }
}

namespace RoR2.UI.MainMenu
{
    public partial class MainMenuController : MonoBehaviour
    {
        void Start() => StartManaged();
        void StartManaged() => global::On.RoR2.UI.MainMenu.MainMenuController.Run_StartManaged(this, self => { });
    }
}

namespace On.RoR2.UI
{
    using Host = global::RoR2.UI;

    public static partial class HealthBar
    {
        public delegate void orig_Update(Host.HealthBar self);
        public delegate void hook_Update(orig_Update orig, Host.HealthBar self);
        static hook_Update _Update;
        public static event hook_Update Update { add => _Update += value; remove => _Update -= value; }

        internal static void Run_Update(Host.HealthBar self, orig_Update body)
        {
            HookChain.Build(_Update, body, (h, next) => s => h(next, s))(self);
        }
    }

    public static partial class SettingsPanelController
    {
        public delegate void orig_Awake(Host.SettingsPanelController self);
        public delegate void hook_Awake(orig_Awake orig, Host.SettingsPanelController self);
        static hook_Awake _Awake;
        public static event hook_Awake Awake { add => _Awake += value; remove => _Awake -= value; }

        internal static void Run_Awake(Host.SettingsPanelController self, orig_Awake body)
        {
            HookChain.Build(_Awake, body, (h, next) => s => h(next, s))(self);
        }
    }

    public static partial class CharacterSelectController
    {
        public delegate void orig_Awake(Host.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, Host.CharacterSelectController self);
        static hook_Awake _Awake;
        public static event hook_Awake Awake { add => _Awake += value; remove => _Awake -= value; }

        internal static void Run_Awake(Host.CharacterSelectController self, orig_Awake body)
        {
            HookChain.Build(_Awake, body, (h, next) => s => h(next, s))(self);
        }
    }
}

namespace On.RoR2.UI.MainMenu
{
    using Host = global::RoR2.UI.MainMenu;

    public static partial class MainMenuController
    {
        public delegate void orig_StartManaged(Host.MainMenuController self);
        public delegate void hook_StartManaged(orig_StartManaged orig, Host.MainMenuController self);
        static hook_StartManaged _StartManaged;
        public static event hook_StartManaged StartManaged { add => _StartManaged += value; remove => _StartManaged -= value; }

        internal static void Run_StartManaged(Host.MainMenuController self, orig_StartManaged body)
        {
            HookChain.Build(_StartManaged, body, (h, next) => s => h(next, s))(self);
        }
    }
}
