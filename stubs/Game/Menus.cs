// Stand-in for the game's menus (game assembly, namespaces Menus, Menus.UI and Menus.UI.Rules): the in-game menu
// with its draft cards, the settings menu flag and the lobby rules menu with its option rows. Rows keep their values
// and labels; nothing is drawn.
using System;
using System.Linq;
using Game;
using Obstacles;
using Obstacles.ObstacleAffixes;
using TMPro;
using UI;
using UI.TabsSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;
using CustomGameRules = Game.GameManagerNetworkVariables.CustomGameRules;

namespace Menus
{
    /// <summary>The race's menu: shows the draft cards while the players select.</summary>
    public class InGameMenu : MonoBehaviour
    {
        public Menus.UI.ObstacleSelectionElement obstacleSelectionElementPrefab;
        public Transform obstaclesContainer;
        bool _shouldGenerateObstacles;
        Menus.UI.ObstacleSelectionElement[] _obstaclesUiElements = Array.Empty<Menus.UI.ObstacleSelectionElement>();
        GameManager.GameState _shownState = GameManager.GameState.Menu;

        public bool IsTransitioning { get; private set; }
        public bool IsObstacleSelectionEnabled => IsState(GameManager.GameState.SelectObstacle);
        static bool IsState(GameManager.GameState state) => GameManager.instance && GameManager.instance.networkVariables && GameManager.instance.networkVariables.state.Value == state;

        /// <summary>On entering the draft the cards are requested; once requested they are built from the offers.</summary>
        void LateUpdate()
        {
            var state = GameManager.instance && GameManager.instance.networkVariables ? GameManager.instance.networkVariables.state.Value : GameManager.GameState.Menu;
            IsTransitioning = state != _shownState;
            if (IsTransitioning)
            {
                _shownState = state;
                if (state == GameManager.GameState.SelectObstacle) _shouldGenerateObstacles = true;
                else ClearObstacles();
            }
            if (_shouldGenerateObstacles && state == GameManager.GameState.SelectObstacle) { _shouldGenerateObstacles = false; GenerateObstacles(); }
        }

        void GenerateObstacles()
        {
            ClearObstacles();
            var variables = GameManager.instance.networkVariables;
            var manager = ObstacleManager.instance;
            _obstaclesUiElements = new Menus.UI.ObstacleSelectionElement[variables.obstaclesToSelectIndices.Count];
            for (int i = 0; i < _obstaclesUiElements.Length; i++)
            {
                int index = variables.obstaclesToSelectIndices[i];
                var description = manager && index >= 0 && index < manager.allowedObstacleDescriptions.Length ? manager.allowedObstacleDescriptions[index] : null;
                var element = obstacleSelectionElementPrefab ? Instantiate(obstacleSelectionElementPrefab, obstaclesContainer ? obstaclesContainer : transform)
                    : new GameObject("Obstacle selection " + i).AddComponent<Menus.UI.ObstacleSelectionElement>();
                if (!obstacleSelectionElementPrefab) element.transform.SetParent(obstaclesContainer ? obstaclesContainer : transform, false);
                element.Init(description, ObstacleAffixManager.None, i);
                _obstaclesUiElements[i] = element;
            }
        }
        void ClearObstacles()
        {
            foreach (var element in _obstaclesUiElements) if (element) Destroy(element.gameObject);
            _obstaclesUiElements = Array.Empty<Menus.UI.ObstacleSelectionElement>();
        }
    }

    /// <summary>The options screen; while it is open, driving input is ignored.</summary>
    public class SettingsMenu : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
        void OnEnable() => IsOpen = true;
        void OnDisable() => IsOpen = false;
    }
}

namespace Menus.UI
{
    /// <summary>One draft card: the description's name, text and art.</summary>
    public class ObstacleSelectionElement : MonoBehaviour
    {
        public TMP_Text titleLabel, descriptionLabel;
        public Image thumbnail, background;
        public ObstacleDescription description;
        public int index;

        public void Init(ObstacleDescription obstacleDescription, ObstacleAffixDescription affix, int slot)
        {
            description = obstacleDescription; index = slot;
            if (!obstacleDescription) return;
            if (titleLabel) titleLabel.text = TextProcessor.Process(obstacleDescription.displayName);
            if (descriptionLabel) descriptionLabel.text = TextProcessor.Process(obstacleDescription.description);
            SetStyle(obstacleDescription.rarity, obstacleDescription);
        }

        /// <summary>The card's look for its rarity: the art, or the background override.</summary>
        public void SetStyle(ObstacleDescription.ObstacleRarity rarity, ObstacleDescription obstacleDescription)
        {
            if (thumbnail && obstacleDescription && obstacleDescription.thumbnail)
                thumbnail.sprite = Sprite.Create(obstacleDescription.thumbnail, new Rect(0, 0, obstacleDescription.thumbnail.width, obstacleDescription.thumbnail.height), new Vector2(.5f, .5f));
            if (background && obstacleDescription && obstacleDescription.overrideBackGroundMaterial) background.sprite = obstacleDescription.overrideBackGroundMaterialTexture;
        }
    }
}

namespace Menus.UI.Rules
{
    /// <summary>The lobby's rules screen: tabs of option pages.</summary>
    public class GameRulesMenu : MonoBehaviour
    {
        public static GameRulesMenu instance;
        public Canvas canvas;
        public GameRulesValuesMenu rulesValues;
        public TabsManager rulesTabs;
        public CustomButton applyButton, resetButton;
        public EventSystem eventSystem;
        public UIBehaviour uiInputModule;
        void Awake() { instance = this; }

        /// <summary>Back to the default rules; every row shows them.</summary>
        public void ResetRules()
        {
            GameRulesValuesMenu.Rules = CustomGameRules.Default;
            foreach (var menu in GetComponentsInChildren<GameRulesValuesMenu>(true)) menu.BuildUI();
        }
    }

    /// <summary>One page of option rows, in lists.</summary>
    public class GameRulesValuesMenu : MonoBehaviour
    {
        [Serializable]
        public class GameRulesOptionList
        {
            public GameRulesOption[] gameRulesOptionList = Array.Empty<GameRulesOption>();
        }

        /// <summary>The rules being edited in the lobby.</summary>
        internal static CustomGameRules Rules = CustomGameRules.Default;
        public GameRulesOptionList[] options = Array.Empty<GameRulesOptionList>();
        public AudioClip hoverSfx;
        public CustomButton applyButton, resetButton;
        public EventSystem eventSystem;
        public UIBehaviour uiInputModule;
        GameRulesOption _selected;

        void Start() => BuildUI();

        /// <summary>Wires every row to the rules and refreshes its labels.</summary>
        public void BuildUI()
        {
            foreach (var option in options.Where(l => l != null).SelectMany(l => l.gameRulesOptionList).Where(o => o))
            {
                option.Wire();
                option.UpdateRules(Rules);
                option.UpdateLabels();
            }
        }

        /// <summary>Selects the row (deselecting the previous one); noSelect only moves the cursor without highlighting.</summary>
        public void SelectOption(int listIndex, int optionIndex, bool noSelect)
        {
            if (_selected) _selected.Deselect();
            _selected = null;
            if (listIndex < 0 || listIndex >= options.Length || options[listIndex] == null) return;
            var rows = options[listIndex].gameRulesOptionList;
            if (optionIndex < 0 || optionIndex >= rows.Length || !rows[optionIndex]) return;
            _selected = rows[optionIndex];
            if (!noSelect) _selected.Select();
        }
    }

    /// <summary>One option row: a name, a value and arrows that step it.</summary>
    public class GameRulesOption : MonoBehaviour
    {
        public TMP_Text nameLabel, valueLabel;
        public LocalizedString optionDisplayName;
        public CustomButton customButton, previousButton, nextButton;
        public ScrollRect scrollRect;
        public Image topScrollGradient, bottomScrollGradient;
        public RectTransform mainContainer;
        public Color defaultColor = Color.white, changedColor = Color.yellow;
        protected bool selected;
        UnityEngine.Events.UnityEvent _wiredPrevious, _wiredNext;

        public virtual void PreviousValue(ref CustomGameRules rules) { }
        public virtual void NextValue(ref CustomGameRules rules) { }
        public virtual void ValidateValue(ref CustomGameRules rules) { }
        public virtual void ApplyValue(ref CustomGameRules rules) { }
        public virtual string ValueLabel(CustomGameRules rules) => "";
        /// <summary>0 when the value is the default; otherwise the sign of the difference.</summary>
        public virtual int CompareToDefaultValue(CustomGameRules rules) => 0;
        public virtual void UpdateNameLabel(string text) { if (nameLabel) nameLabel.text = text; }
        public virtual void UpdateRules(CustomGameRules rules) { UpdateLabels(); }

        /// <summary>The arrows step the value (once per event: a replaced event is wired again).</summary>
        internal void Wire()
        {
            if (previousButton && previousButton.onSubmit != null && previousButton.onSubmit != _wiredPrevious) { _wiredPrevious = previousButton.onSubmit; _wiredPrevious.AddListener(() => Change(-1)); }
            if (nextButton && nextButton.onSubmit != null && nextButton.onSubmit != _wiredNext) { _wiredNext = nextButton.onSubmit; _wiredNext.AddListener(() => Change(1)); }
        }

        internal void Change(int step)
        {
            var rules = GameRulesValuesMenu.Rules;
            if (step < 0) PreviousValue(ref rules); else NextValue(ref rules);
            ValidateValue(ref rules);
            ApplyValue(ref rules);
            GameRulesValuesMenu.Rules = rules;
            UpdateLabels();
        }

        public void UpdateLabels()
        {
            UpdateNameLabel(optionDisplayName != null ? TextProcessor.Process(optionDisplayName) : nameLabel ? nameLabel.text : "");
            UpdateStyle();
        }
        /// <summary>Shows the current value; a value off its default shows in the changed colour.</summary>
        public void UpdateStyle()
        {
            if (!valueLabel) return;
            valueLabel.text = ValueLabel(GameRulesValuesMenu.Rules);
            valueLabel.color = CompareToDefaultValue(GameRulesValuesMenu.Rules) == 0 ? defaultColor : changedColor;
        }
        internal void Select() => selected = true;
        public void Deselect() => selected = false;
    }
}
