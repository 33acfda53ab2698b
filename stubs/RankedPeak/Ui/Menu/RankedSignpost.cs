// Stand-in for the race add-on's main-menu signpost (its menu integration): when the title/main
// menu scene loads, a scene canvas "RankedMenuCanvas" gets "RankedSignpostContainer/Buttons" with
// three wooden signs, each "RankedSign_<Kind>" = Image + Button, holding "Hinge/Icons/RankedIcon0"
// (Image) and "Hinge/Label" (TextMeshProUGUI). Settings opens the custom run modal, LiveRace the
// live race browser; the ghost duel is not part of this stand-in, so its sign cannot be clicked.
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RankedPeak.Ui.Menu
{
    public static class RankedSignpost
    {
        public const string CanvasName = "RankedMenuCanvas";
        public const string ContainerName = "RankedSignpostContainer";
        private const float SignWidth = 300f;
        private const float SignHeight = 52f;
        private const float SignGap = 14f;

        private static readonly Color Wood = new Color(0.62f, 0.45f, 0.28f, 1f);
        private static readonly Color Ink = new Color(0.17f, 0.11f, 0.06f, 1f);

        private static GameObject _menuCanvas;

        /// <summary>Subscribes to scene loads (once) and builds the signpost if a menu scene is already active.</summary>
        public static void Hook()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Scene active = SceneManager.GetActiveScene();
            if (IsMenuScene(active.name) && _menuCanvas == null) Build();
        }

        public static bool IsMenuScene(string sceneName)
        {
            return sceneName == "Title" || sceneName == "MainMenu";
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsMenuScene(scene.name))
            {
                if (_menuCanvas == null) Build();
            }
            else if (_menuCanvas != null && mode == LoadSceneMode.Single)
            {
                Object.Destroy(_menuCanvas);
                _menuCanvas = null;
            }
        }

        private static void Build()
        {
            // A scene object (not kept across loads): the signs belong to the menu scene only.
            var go = new GameObject(CanvasName, typeof(RectTransform));
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            go.AddComponent<GraphicRaycaster>();
            _menuCanvas = go;

            // The mast hangs at the right edge, vertically centred; signs stack down from its top.
            RectTransform container = NativeUiFactory.NewRect(go.transform, ContainerName);
            container.anchorMin = new Vector2(1f, 0.5f);
            container.anchorMax = new Vector2(1f, 0.5f);
            container.pivot = new Vector2(1f, 0.5f);
            container.anchoredPosition = new Vector2(-60f, 0f);
            container.sizeDelta = new Vector2(SignWidth + 160f, 600f);

            RectTransform buttons = NativeUiFactory.NewRect(container, "Buttons");
            NativeUiFactory.Stretch(buttons);

            AddSign(buttons, "RankedSign_Settings", "Custom race", 0, CustomRunModal.Open);
            AddSign(buttons, "RankedSign_GhostDuell", "Ghost duel", 1, null);
            AddSign(buttons, "RankedSign_LiveRace", "Live races", 2, RaceLobbyBrowser.Open);
        }

        private static void AddSign(RectTransform parent, string name, string label, int index, UnityAction onClick)
        {
            RectTransform sign = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(sign, 80f, 40f + index * (SignHeight + SignGap), SignWidth, SignHeight);
            Image board = sign.gameObject.AddComponent<Image>();
            board.color = Wood;
            board.raycastTarget = true;
            Button button = sign.gameObject.AddComponent<Button>();
            button.targetGraphic = board;
            if (onClick != null) button.onClick.AddListener(onClick);
            else button.interactable = false;

            RectTransform hinge = NativeUiFactory.NewRect(sign, "Hinge");
            NativeUiFactory.Stretch(hinge);
            RectTransform icons = NativeUiFactory.NewRect(hinge, "Icons");
            NativeUiFactory.Place(icons, 14f, 6f, 40f, 40f);
            RectTransform icon = NativeUiFactory.NewRect(icons, "RankedIcon0");
            NativeUiFactory.Stretch(icon);
            Image iconImage = icon.gameObject.AddComponent<Image>();
            iconImage.color = Ink;
            iconImage.raycastTarget = false;

            TextMeshProUGUI text = PeakWindowStyle.CreateText(hinge, "Label", label, 24f, Ink, TextAlignmentOptions.Left);
            text.fontStyle = FontStyles.Bold;
            NativeUiFactory.Place(text.rectTransform, 70f, 0f, SignWidth - 92f, SignHeight);
        }
    }
}
