// Stand-in for Jotunn's GUIManager, written from the plug-in's calls: the front GUI root, the colours and the wood panel.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        private static GameObject customGUIFront;

        public static GUIManager Instance => instance ?? (instance = new GUIManager());

        public static GameObject CustomGUIFront
        {
            get
            {
                if (customGUIFront == null)
                {
                    customGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Object.DontDestroyOnLoad(customGUIFront);
                }
                return customGUIFront;
            }
        }

        public Color ValheimYellow = new Color(1f, 0.73f, 0.36f, 1f);
        public Color ValheimOrange = new Color(0.91f, 0.54f, 0.17f, 1f);

        /// <summary>A "Woodpanel" with an Image, placed by the arguments. The host has no mouse drag, so draggable changes nothing.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable = true)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform));
            RectTransform rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            panel.AddComponent<Image>();
            return panel;
        }
    }
}
