/*
 * Shows a draggable debug window with one tab per registered service that implements IDebugGUI,
 * drawing the selected one inside a scroll view. The list is gathered once in Start, so services
 * registered later do not appear. Each OnGUI pass rescales the shared skin fonts to screen height
 * before laying out the window.
 */
using System.Collections.Generic;
using UnityEngine;
using Princess.Utils;

namespace Princess
{
    public class InGameDebugGUIWindow : MonoBehaviour
    {
        private List<IDebugGUI> debugGUI;
        private string[] debugGUILabels;
        private Rect windowRect;
        private Vector2 windowPos = new Vector2(0, 0);
        /// <summary>
        /// Screen size is read when the component is created, so later resolution changes do not
        /// alter the starting size.
        /// </summary>
        private Vector2 windowSize = new Vector2(Screen.width, Screen.height);
        private int selectedGUI;
        private Vector2 scroll;
        private static int[] baseFontSizes;
        void Start()
        {
            debugGUI = new List<IDebugGUI>();

            List<string> labels = new List<string>();
            IEnumerator<IServiceWrapper> services = Service.Services;
            while (services.MoveNext())
            {
                IDebugGUI gui = services.Current.Instance as IDebugGUI;
                if (gui == null) continue;

                debugGUI.Add(gui);
                labels.Add(gui.DisplayName);
            }
            debugGUILabels = labels.ToArray();

            windowRect = new Rect(windowPos, windowSize);
        }

        void Stop()
        {
        }

        void OnGUI()
        {
            // Scales the shared skin's font sizes from the values seen on the first OnGUI call of any
            // window, so a reopened window does not scale them again.
            if (baseFontSizes == null)
                baseFontSizes = new int[] { GUI.skin.textField.fontSize, GUI.skin.button.fontSize, GUI.skin.label.fontSize };
            // Example: on a 640 pixel tall screen the scale is 0.5, so a base size of 20 becomes
            // 10.
            float fontScale = Screen.height / 1280f;
            GUI.skin.textField.fontSize = Mathf.RoundToInt(baseFontSizes[0] * fontScale);
            GUI.skin.button.fontSize = Mathf.RoundToInt(baseFontSizes[1] * fontScale);
            GUI.skin.label.fontSize = Mathf.RoundToInt(baseFontSizes[2] * fontScale);

            // Storing the returned rect keeps the window where the user dragged it on the next
            // frame.
            windowRect = GUILayout.Window(102343, windowRect, OnWindowGUI, "Debug", new GUILayoutOption[] { GUILayout.MaxWidth(Screen.width - 5), GUILayout.MaxHeight(Screen.height - 5) });
        }

        void OnWindowGUI(int id)
        {
            // Only the top 20 pixels act as the drag handle; the large width spans the whole title
            // bar.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
            GUILayout.BeginVertical();
            selectedGUI = GUILayout.SelectionGrid(selectedGUI, debugGUILabels, 8);
            // The range check skips drawing when no service provides a debug GUI.
            if (selectedGUI >= 0 && selectedGUI < debugGUI.Count)
            {
                scroll = GUILayout.BeginScrollView(scroll);
                debugGUI[selectedGUI].DrawGUI();
                GUILayout.EndScrollView();
            }
            GUILayout.EndVertical();
        }
    }
}
