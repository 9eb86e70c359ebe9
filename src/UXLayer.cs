/*
 * Orders the screens of one depth layer by assigning each added screen the next integer above the
 * layer's base Depth. This lets it report the highest-ordered screen that is currently visible.
 */
using Princess.Game.UX.Screens;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class UXLayer : MonoBehaviour
{
    public int Depth = 0;

    public int ElementCount { get { return elements.Count; } }

    private int highestDepth = 0;
    private SortedDictionary<int, ScreenBase> elements = new SortedDictionary<int, ScreenBase>();

    public void Awake()
    {
        highestDepth = Depth;
    }

    public void AddElement(ScreenBase element)
    {
        // Keys start at Depth + 1. Example: Depth 10, add A, B, C gives keys 11, 12 and 13.
        highestDepth++;
        elements.Add(highestDepth, element);
    }

    public void RemoveElement(ScreenBase element)
    {
        foreach (KeyValuePair<int, ScreenBase> kvp in elements)
        {
            if (kvp.Value == element)
            {
                elements.Remove(kvp.Key);
                break;
            }
        }

        // Continuing the example, removing C resets the counter to 12, but removing B leaves it at
        // 13. An empty layer falls back to Depth.
        int[] keys = elements.Keys.ToArray();
        int lastKey = keys.Length > 0 ? keys[keys.Length - 1] : 0;
        highestDepth = Mathf.Max(Depth, lastKey);
    }

    public ScreenBase GetTopmostVisibleScreen()
    {
        int count = elements.Count;
        if (elements.Count == 0)
        {
            return null;
        }
        ScreenBase[] layers = elements.Values.ToArray();

        // SortedDictionary values come out in ascending key order, so walking backwards checks the
        // most recently added screens first.
        for (int i = count - 1; i >= 0; --i)
        {
            if (layers[i].Visible)
            {
                return layers[i];
            }
        }

        return null;
    }
}
