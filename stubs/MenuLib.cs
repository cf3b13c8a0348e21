// Stand-in for MenuLib (the game's menu library): it builds labels, buttons, toggles and popup
// pages at once as plain objects, runs element builders at once, and shows or hides pages. Only
// what EnemyReport, the example and the tests call; nothing is drawn. It is not MenuLib.
using System;
using System.Collections.Generic;
using System.Reflection;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);
        internal static readonly List<BuilderDelegate> escapeMenuBuilders = new();
        static readonly List<REPOPopupPage> pagesOnTop = new();

        internal static void Reset()
        {
            escapeMenuBuilders.Clear();
            pagesOnTop.Clear();
        }

        public static void AddElementToEscapeMenu(BuilderDelegate builder) => escapeMenuBuilders.Add(builder);

        static T Element<T>(string name, Transform parent, Vector2 local_position) where T : Component
        {
            GameObject element = new(name, typeof(RectTransform));
            element.transform.SetParent(parent, false);
            element.transform.localPosition = local_position;
            return element.AddComponent<T>();
        }

        static TextMeshProUGUI Text(string text, Transform parent)
        {
            TextMeshProUGUI label = Element<TextMeshProUGUI>("Text", parent, Vector2.zero);
            label.SetText(text ?? "");
            return label;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            REPOLabel label = Element<REPOLabel>("Label", parent, localPosition);
            label.labelTMP = Text(text, label.transform);
            return label;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            REPOButton button = Element<REPOButton>("Button", parent, localPosition);
            button.labelTMP = Text(text, button.transform);
            button.button = button.gameObject.AddComponent<Button>();
            button.button.image = button.gameObject.AddComponent<Image>();
            button.button.onClick = onClick;
            button.menuButton = button.gameObject.AddComponent<MenuButton>();
            return button;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default, string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            REPOToggle toggle = Element<REPOToggle>("Toggle", parent, localPosition);
            toggle.labelTMP = Text(text, toggle.transform);
            toggle.stateTMP = Text("", toggle.transform);
            toggle.onToggle = onToggle;
            toggle.stateTexts = (leftButtonText, rightButtonText);
            toggle.SetState(defaultValue, false);
            return toggle;
        }

        /// <summary>A closed page (active, but not shown until it opens): a header, and a scroll box whose scroller and handle are named "Scroller" and "Handle".</summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, bool pageDimmerVisibility, bool shouldCachePage, float spacing, Vector2 localPosition)
        {
            GameObject root = new("Popup Page", typeof(RectTransform), typeof(MenuPage));
            root.transform.localPosition = localPosition;
            REPOPopupPage page = root.AddComponent<REPOPopupPage>();
            page.headerTMP = Text(headerText, root.transform);
            page.menuScrollBox = Element<MenuScrollBox>("Menu Scroll Box", root.transform, Vector2.zero);
            page.menuScrollBox.scroller = Element<REPOScrollView>("Scroller", page.menuScrollBox.transform, Vector2.zero).transform as RectTransform;
            GameObject handle = new("Handle", typeof(RectTransform));
            handle.transform.SetParent(page.menuScrollBox.transform, false);
            page.menuScrollBox.scrollHandle = handle.transform as RectTransform;
            return page;
        }

        internal static void OpenOnTop(REPOPopupPage page) => pagesOnTop.Add(page);

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (REPOPopupPage page in pagesOnTop)
                if (page != null) page.open = false;
            pagesOnTop.Clear();
        }
    }

    public static class REPOReflection
    {
        public static readonly FieldInfo menuScrollBox_ScrollHandleTargetPosition = typeof(MenuScrollBox).GetField("scrollHandleTargetPosition", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOButton : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        public Button button;
        public MenuButton menuButton;
    }

    public class REPOToggle : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        internal TextMeshProUGUI stateTMP;
        internal Action<bool> onToggle;
        internal (string on, string off) stateTexts;
        public bool state { get; private set; }

        public void SetState(bool value, bool invokeCallback)
        {
            state = value;
            stateTMP.SetText(value ? stateTexts.on : stateTexts.off);
            if (invokeCallback) onToggle?.Invoke(value);
        }
    }

    /// <summary>Lays nothing out: the stand-in draws nothing.</summary>
    public class REPOScrollView : MonoBehaviour
    {
        public void UpdateElements() { }
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);
        public TextMeshProUGUI headerTMP;
        public MenuScrollBox menuScrollBox;
        internal bool open;

        public void AddElement(MenuAPI.BuilderDelegate builder) => builder(transform);
        public void AddElementToScrollView(ScrollViewBuilderDelegate builder) => builder(menuScrollBox.scroller);

        public void OpenPage(bool openOnTop)
        {
            open = true;
            if (openOnTop) MenuAPI.OpenOnTop(this);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            open = false;
            if (closePagesAddedOnTop) MenuAPI.CloseAllPagesAddedOnTop();
        }
    }
}
