using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameImprovement.Ui
{
    /// <summary>
    /// Pause-screen building blocks: extra buttons and simple blank submenus, built from clones of the
    /// game's own buttons so they match everything else.
    /// </summary>
    internal static class RoR2Ui
    {
        public static readonly Color BoxColor = new Color(0.09f, 0.10f, 0.12f, 0.96f);
        public static readonly Color MutedText = new Color(0.72f, 0.75f, 0.8f);
        public static readonly Color HeaderText = new Color(0.95f, 0.8f, 0.45f);

        // PauseScreenController.submenuObject is private, so it is reached through reflection.
        private static readonly FieldInfo SubmenuField = AccessTools.Field(typeof(PauseScreenController), "submenuObject");

        /// <summary>
        /// Adds one extra button to the main pause menu, built from a clone of the Quit button.
        /// </summary>
        public static GameObject AddPauseButton(PauseScreenController pause, string name, string label, UnityEngine.Events.UnityAction onClick)
        {
            var template = pause.exitGameButton;
            if (template == null)
            {
                // Without a Quit button there is nothing to clone, and callers get null.
                return null;
            }

            var button = CloneButton(template, template.transform.parent, label, onClick);
            button.name = name;
            // Sit it just above the Quit button.
            button.transform.SetSiblingIndex(template.transform.GetSiblingIndex());
            return button;
        }

        /// <summary>
        /// Opens an empty submenu inside the pause screen, the same way the game's own submenus do.
        /// Caller fills in the content.
        /// </summary>
        public static Submenu OpenSubmenu(PauseScreenController pause, string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Clean up any submenu already open.
            var old = SubmenuField != null ? (GameObject) SubmenuField.GetValue(pause) : null;
            // Unity's bool conversion is also false for an object that was already destroyed.
            if (old)
            {
                Object.Destroy(old);
            }

            var root = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform) root.transform;
            // Passing false keeps the new rect's local layout instead of its world position.
            rt.SetParent(pause.rootPanel, false);
            Stretch(rt, Vector2.zero, Vector2.one);

            // Dim everything behind.
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            var boxRt = NewRect("Box", rt);
            Stretch(boxRt, anchorMin, anchorMax);
            boxRt.gameObject.AddComponent<Image>().color = BoxColor;
            var edge = boxRt.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0.55f, 0.6f, 0.65f, 0.6f);
            edge.effectDistance = new Vector2(2f, -2f);

            // Children get the full width but keep their preferred heights. That is why rows and
            // buttons are sized through Size.
            var layout = boxRt.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 18, 18);
            layout.spacing = 10;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Hand it to the pause screen the way its own submenu code does.
            if (SubmenuField != null)
            {
                // Once stored here, the next OpenSubmenu finds this root and destroys it.
                SubmenuField.SetValue(pause, root);
            }
            pause.pausePanel.gameObject.SetActive(false);
            pause.gameMenuPanel.gameObject.SetActive(true);
            pause.mainPanel.gameObject.SetActive(false);

            var submenu = new Submenu { root = root, box = boxRt, buttonTemplate = pause.exitGameButton };
            // The font comes from the Quit button's label, and stays null when there is none.
            var label = pause.exitGameButton != null ? pause.exitGameButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            submenu.font = label != null ? label.font : null;
            return submenu;
        }

        /// <summary>A button cloned from a game button, with its own click handler.</summary>
        public static GameObject CloneButton(GameObject template, Transform parent, string label, UnityEngine.Events.UnityAction onClick)
        {
            var clone = Object.Instantiate(template, parent);
            // Strip the game's language binding so it keeps our text.
            foreach (var controller in clone.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                // DestroyImmediate is needed because Destroy waits until the end of the frame.
                // Until then the binding could still overwrite the label set below.
                Object.DestroyImmediate(controller);
            }
            SetButtonText(clone, label);

            var button = clone.GetComponent<Button>();
            if (button != null)
            {
                // A fresh event drops every listener copied from the template, so the clone does
                // not also run the Quit action.
                button.onClick = new Button.ButtonClickedEvent();
                if (onClick != null)
                {
                    button.onClick.AddListener(onClick);
                }
            }
            // The clone is turned on in case the template was inactive.
            clone.SetActive(true);
            return clone;
        }

        public static void SetButtonText(GameObject button, string label)
        {
            // Every text under the button gets the label, including inactive ones.
            foreach (var text in button.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.text = label;
            }
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform) go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        public static void Stretch(RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// A negative height or width leaves that axis as it is. BrewMenu passes -1 to set only the
        /// width.
        /// </summary>
        public static LayoutElement Size(GameObject go, float height, float width)
        {
            var le = go.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = go.AddComponent<LayoutElement>();
            }
            if (height >= 0f)
            {
                le.minHeight = height;
                le.preferredHeight = height;
                le.flexibleHeight = 0f;
            }
            if (width >= 0f)
            {
                le.minWidth = width;
                le.preferredWidth = width;
                le.flexibleWidth = 0f;
            }
            return le;
        }
    }
}
