using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Used in conjuction with UXSwipeStart. Will fire the callback OnSwipeDetected within every UXSwipeDetect, when
/// something within an UXSwipeSTart hits something on an object that hosts UXSwipeDetect.
/// </summary>
public class UXSwipeDetect : Image
{
    public delegate void OnDetectSwipeHandler();

    /// <summary>
    /// Event is fired when a swipe is detected.
    /// </summary>
    public event OnDetectSwipeHandler OnDetectSwipe;

    /// <summary>
    /// Each call fires the handlers, so a continuing drag fires again on every frame it stays over
    /// this object.
    /// </summary>
    public void Swipe()
    {
        if (OnDetectSwipe != null)
        {
            OnDetectSwipe();
        }

    }
}
