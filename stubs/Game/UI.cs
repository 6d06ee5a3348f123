// Stand-in for the game's UI helpers (game assembly, namespaces UI, UI.TabsSystem and UI.TabsSystem.Tabs): the text
// processor, the player's in-race stats panel, the menu button and the tab system.
using System;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace UI
{
    public static class TextProcessor
    {
        public static string Process(LocalizedString s) => s == null ? "" : s.GetLocalizedString();
    }

    /// <summary>A menu button: entered (hovered or focused) and submitted (pressed).</summary>
    public class CustomButton : MonoBehaviour
    {
        public UnityEvent onEnter = new UnityEvent(), onSubmit = new UnityEvent();
        public void Enter() => onEnter?.Invoke();
        public void Submit() => onSubmit?.Invoke();
    }

    /// <summary>The per-player panel shown while racing (lives and jumps).</summary>
    public class PlayerInGameStatsMenu : MonoBehaviour
    {
        public Canvas rootCanvas;
        public TMP_Text jumpCountLabel, lifeCountLabel;

        /// <summary>Shows the player's numbers; the panel is visible only while the player is in the race.</summary>
        public void UpdateMenu(PlayerData player)
        {
            if (rootCanvas) rootCanvas.enabled = player && !player.finishedRace.Value;
            if (!player) return;
            if (lifeCountLabel) lifeCountLabel.text = player.lifeCount.Value.ToString();
            if (jumpCountLabel && player.controller) jumpCountLabel.text = (player.controller.maxBoostCount - player.controller.boostPhase).ToString();
        }
    }
}

namespace UI.TabsSystem
{
    /// <summary>A row of tabs; one is selected and shows its page.</summary>
    public class TabsManager : MonoBehaviour
    {
        public Tabs.Tab[] tabs = Array.Empty<Tabs.Tab>();
        public int selectedIndex = -1;

        void Start()
        {
            foreach (var tab in tabs) tab.Init();
            if (tabs.Length > 0) Select(0);
        }
        public void Select(int index)
        {
            if (index < 0 || index >= tabs.Length) return;
            for (int i = 0; i < tabs.Length; i++) if (i != index) tabs[i].Deselect();
            selectedIndex = index;
            tabs[index].Select();
        }
    }
}

namespace UI.TabsSystem.Tabs
{
    /// <summary>One tab: its header's look and the page it shows.</summary>
    [Serializable]
    public class Tab
    {
        public string headerName = "";
        public Sprite icon;
        public Color defaultColor = Color.white, selectedColor = Color.white, defaultLabelColor = Color.black, selectedLabelColor = Color.black, iconColor = Color.white;
        public float defaultBorderRadius, selectedBorderRadius;
        public TMP_Text headerLabel;
        public Image iconHolder, container;
        public LayoutElement containerLayout;
        public GameObject root;
        public UnityEvent onSelect = new UnityEvent(), onDeselect = new UnityEvent();

        /// <summary>Fills the header from the settings.</summary>
        public void Init()
        {
            if (headerLabel) headerLabel.text = headerName;
            if (iconHolder) { iconHolder.sprite = icon; iconHolder.color = iconColor; iconHolder.enabled = icon; }
        }
        public void Select() => Show(true);
        public void Deselect() => Show(false);
        void Show(bool selected)
        {
            if (root) root.SetActive(selected);
            if (container) container.color = selected ? selectedColor : defaultColor;
            if (headerLabel) headerLabel.color = selected ? selectedLabelColor : defaultLabelColor;
            (selected ? onSelect : onDeselect)?.Invoke();
        }
    }
}
