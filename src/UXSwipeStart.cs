/*
 * On pointer down and on every drag event, raycasts all UI under the pointer and calls Swipe on
 * each UXSwipeDetect hit, playing the swipe sound once per hit. Because this runs every drag
 * frame, a detector stays triggered for as long as the pointer moves over it.
 */
using System.Collections.Generic;
using Princess.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class UXSwipeStart : Image, IDragHandler, IPointerDownHandler
{
    /// <summary>
    /// This list is reused and cleared before each raycast, so no new list is allocated per event.
    /// </summary>
    private List<RaycastResult> raycastHits = new List<RaycastResult>();

    public void OnPointerDown(PointerEventData eventData)
    {
        DetectSwipe(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        DetectSwipe(eventData);
    }

    void DetectSwipe(PointerEventData eventData)
    {
        raycastHits.Clear();

        EventSystem.current.RaycastAll(eventData, raycastHits);

        foreach (var hit in raycastHits)
        {
            if (hit.gameObject != null)
            {
                var component = hit.gameObject.GetComponent<UXSwipeDetect>();

                if (component != null)
                {
                    // Activate what ever is setup on the end component
                    component.Swipe();
                    AudioManager audioManager = Service.Get<AudioManager>();
                    audioManager.PlaySound("UI/Swipe", "#22 Swipe Sound");
                }
            }
        }
    }
}
