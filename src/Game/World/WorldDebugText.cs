/*
 * Attaches a camera-facing text label to a GameObject, in development environments only.
 * SetDebugText reuses a child whose name contains the identifier, or creates one through
 * AddDebugText, then sets its local offset and text. Outside development both methods do nothing.
 * The label's own component turns it toward the main camera every frame.
 */
using UnityEngine;
using Princess.Game.Config;

namespace Princess.Game.World
{
    public class WorldDebugText : MonoBehaviour
    {
        const string IDENTIFIER = "WorldDebugText";

        private static GameObject AddDebugText(GameObject target)
        {
            if (!GameConfig.IsDevEnvironment)
            {
                return null;
            }

            GameObject newText = new GameObject();
            newText.name = target.name + IDENTIFIER;
            newText.transform.parent = target.transform;
            TextMesh textMesh = newText.AddComponent<TextMesh>();
            textMesh.alignment = TextAlignment.Center;
            textMesh.anchor = TextAnchor.MiddleCenter;
            textMesh.fontSize = 32;
            WorldDebugText worldDebugText = newText.AddComponent<WorldDebugText>();
            return newText;
        }

        public static void SetDebugText(GameObject target, Vector3 offset, string text)
        {
            if (!GameConfig.IsDevEnvironment)
            {
                return;
            }

            GameObject debugTextTarget = null;
            for (int i = 0; i < target.transform.childCount; i++)
            {
                // Matching is by substring, and the last matching child wins because the loop
                // doesn't stop early.
                if (target.transform.GetChild(i).name.Contains(IDENTIFIER))
                {
                    debugTextTarget = target.transform.GetChild(i).gameObject;
                }
            }
            if (debugTextTarget == null)
            {
                debugTextTarget = AddDebugText(target);
            }
            debugTextTarget.transform.localPosition = offset;
            TextMesh textMesh = debugTextTarget.GetComponent<TextMesh>();
            textMesh.text = text;
        }

        void Update()
        {
            transform.LookAt(Camera.main.transform);
            // LookAt points forward at the camera; flipping it makes the text read the right way
            // round instead of mirrored.
            transform.forward = -transform.forward;
        }
    }
}
