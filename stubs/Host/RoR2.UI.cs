// Stand-in for Risk of Rain 2's UI (RoR2.UI): the pause screen with its panels and Quit button, tooltips and language
// bound texts.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        public RectTransform rootPanel, pausePanel, gameMenuPanel, mainPanel;
        public GameObject exitGameButton;

        // The open submenu: private in the game, BulkBrew reaches it through reflection.
#pragma warning disable CS0169
        private GameObject submenuObject;
#pragma warning restore CS0169

        public static GameObject InstantiatePauseScreen(bool shouldPause)
        {
            var screen = new GameObject("PauseScreen", typeof(RectTransform));
            var controller = screen.AddComponent<PauseScreenController>();
            controller.rootPanel = Panel("RootPanel", screen.transform);
            controller.pausePanel = Panel("PausePanel", controller.rootPanel);
            controller.gameMenuPanel = Panel("GameMenuPanel", controller.rootPanel);
            controller.gameMenuPanel.gameObject.SetActive(false);
            controller.mainPanel = Panel("MainPanel", controller.pausePanel);
            controller.mainPanel.gameObject.AddComponent<VerticalLayoutGroup>();

            controller.exitGameButton = new GameObject("GenericMenuButton (Quit)", typeof(RectTransform), typeof(Image), typeof(Button));
            controller.exitGameButton.transform.SetParent(controller.mainPanel, false);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LanguageTextMeshController));
            label.transform.SetParent(controller.exitGameButton.transform, false);
            label.GetComponent<LanguageTextMeshController>().token = "PAUSE_QUIT";
            label.GetComponent<TextMeshProUGUI>().text = Language.GetString("PAUSE_QUIT");
            label.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset();

            instancesList.Add(controller);
            return screen;
        }

        private static RectTransform Panel(string name, Transform parent)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            return (RectTransform) panel.transform;
        }

        public void DestroyPauseScreen(bool shouldResume)
        {
            instancesList.Remove(this);
            Destroy(gameObject);
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken;
        public Color titleColor;
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }
}
