/*
 * Builds the content of an opened submenu with Unity UI and TextMeshPro: titles, text labels,
 * rows, buttons and scroll lists, each added under a parent passed in, such as box, a row or a
 * scroll list's content. The fields must be set before any of these run, since Text uses font and
 * Button clones buttonTemplate. Clear empties a parent so its content can be rebuilt, and Close
 * destroys the whole menu through root.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameImprovement.Ui
{
    /// <summary>
    /// A blank submenu opened by <see cref="RoR2Ui.OpenSubmenu"/>: its content goes into <see cref="box"/>, a vertical
    /// layout, from top to bottom.
    /// </summary>
    internal class Submenu
    {
        public GameObject root;
        public RectTransform box;
        public GameObject buttonTemplate;
        public TMP_FontAsset font;

        public void Title(string text)
        {
            var title = Text(box, text, 32f, TextAlignmentOptions.Center, RoR2Ui.HeaderText);
            title.fontStyle = FontStyles.Bold;
        }

        public TextMeshProUGUI Text(Transform parent, string text, float size, TextAlignmentOptions alignment, Color color)
        {
            var label = RoR2Ui.NewRect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color;
            return label;
        }

        public RectTransform Row(Transform parent, float height)
        {
            var row = RoR2Ui.NewRect("Row", parent);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8;
            // The row sizes its children itself and spreads them over its full width and height, 8
            // units apart.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            RoR2Ui.Size(row.gameObject, height, -1f);
            return row;
        }

        public GameObject Button(Transform parent, string label, UnityAction onClick)
        {
            return RoR2Ui.CloneButton(buttonTemplate, parent, label, onClick);
        }

        /// <summary>A vertical scroll area that fills the rest of the box; returns its content.</summary>
        public RectTransform ScrollList(Transform parent)
        {
            var viewport = RoR2Ui.NewRect("Scroll", parent);
            RoR2Ui.Size(viewport.gameObject, -1f, -1f).flexibleHeight = 1f;
            viewport.gameObject.AddComponent<RectMask2D>();

            // Anchored to the top and as tall as what it holds, so it scrolls.
            var content = RoR2Ui.NewRect("Content", viewport);
            RoR2Ui.Stretch(content, new Vector2(0f, 1f), Vector2.one);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The ScrollRect sits on the viewport, whose RectMask2D hides content outside it; with
            // horizontal off, only vertical scrolling remains.
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            return content;
        }

        public static void Clear(Transform parent)
        {
            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                // Object.Destroy takes effect at the end of the frame, so until then the children
                // still count in childCount and still show under parent.
                Object.Destroy(parent.GetChild(i).gameObject);
            }
        }

        public void Close()
        {
            // Destroying root removes every object under it, box included; this Submenu's fields
            // then refer to destroyed objects, which Unity compares equal to null.
            Object.Destroy(root);
        }
    }
}
