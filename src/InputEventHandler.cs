/*
 * Turns raw game input into UserInputManager calls: drag, hold and zoom pass straight through, a
 * press raycasts to pick the object under the pointer, and a release counts as a tap only when no
 * drag or zoom came between. dragStarted, zoomStarted and tapStarted are shared by these handlers
 * and reset on each press. In normal mode, repeated taps on the same stack of objects cycle
 * through candidates using hitListData, lastHitList and listIndex, kept between presses. Each
 * handler answers Eaten when a service it needs is missing.
 */
using System;
using System.Collections.Generic;
using Princess.Game;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UserInput;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;

public class InputEventHandler : MonoBehaviour, IEventSystemHandler, IGameDragHandler, IGameHoldHandler, IGamePointerDownHandler, IGamePointerUpHandler, IGameZoomHandler
{
    /// <summary>
    /// One tap candidate: the object's instance id for comparing taps, its layer, and its position
    /// in the distance-sorted hit array.
    /// </summary>
    public struct RaycastData
    {
        public int uid;
        public int layer;
        public int index;

        public void setData(int uid, int layer, int index)
        {
            this.uid = uid;
            this.layer = layer;
            this.index = index;
        }
    }

    private bool dragStarted;

    private bool zoomStarted;

    private bool tapStarted;

    private int listIndex;

    /// <summary>
    /// normalMask drives normal taps, release raycasts and the placing fallback; editModeMask is
    /// tried only while placing.
    /// </summary>
    private LayerMask normalMask = 196865;

    private LayerMask editModeMask = 65792;

    private List<RaycastData> hitListData = new List<RaycastData>();

    private List<RaycastData> lastHitList = new List<RaycastData>();

    /// <summary>
    /// RaycastData is a struct, so each Add stores a copy and reusing this field leaves earlier
    /// entries unchanged.
    /// </summary>
    private RaycastData tempHitData = default(RaycastData);

    public EatResponse OnGameDrag(GameDragEventData eventData)
    {
        UserInputManager userInputManager = Service.Get<UserInputManager>();
        if (userInputManager == null)
        {
            return EatResponse.Eaten;
        }
        // Marking the drag makes OnGamePointerUp reject the release as a tap outside edit mode.
        dragStarted = true;
        return userInputManager.SendOnDrag(0, eventData.position, eventData.groundPosition);
    }

    public EatResponse OnGamePointerDown(GamePointerDownEventData eventData)
    {
        UserInputManager userInputManager = Service.Get<UserInputManager>();
        GamePlayer gamePlayer = Service.Get<GamePlayer>();
        if (userInputManager == null || gamePlayer == null)
        {
            return EatResponse.Eaten;
        }
        LayerMask[] masks = new LayerMask[2]
        {
            editModeMask,
            normalMask
        };
        // While placing, the edit mask then the normal mask are tried and the first hit is
        // pressed; if neither hits, no press is sent.
        int firstMaskIndex = 1;
        bool placing = false;
        if (gamePlayer != null && gamePlayer.Mode == GamePlayer.PlayerMode.Placing)
        {
            placing = true;
            firstMaskIndex = 0;
        }
        dragStarted = false;
        zoomStarted = false;
        tapStarted = true;
        Ray ray = Camera.main.ScreenPointToRay(eventData.position);
        // The ray spans the distance between the near and far clip planes.
        float maxDistance = Camera.main.farClipPlane - Camera.main.nearClipPlane;
        // hitListData is rebuilt on every press, while lastHitList keeps the previous normal-mode
        // press's candidates.
        hitListData.Clear();
        RaycastHit hit;
        if (placing)
        {
            for (int i = firstMaskIndex; i < masks.Length; i++)
            {
                if (Physics.Raycast(ray, out hit, maxDistance, masks[i]))
                {
                    GameObject selectedObject = ((hit.transform != null) ? hit.transform.gameObject : null);
                    userInputManager.SendOnPress(0, selectedObject, eventData.position, eventData.groundPosition);
                    break;
                }
            }
        }
        else if (ProcessNormalModeTap(ray, maxDistance, normalMask, out hit))
        {
            GameObject selectedObject = ((hit.transform != null) ? hit.transform.gameObject : null);
            userInputManager.SendOnPress(0, selectedObject, eventData.position, eventData.groundPosition);
        }
        return EatResponse.NotEaten;
    }

    private bool ProcessNormalModeTap(Ray ray, float dist, int mask, out RaycastHit hit)
    {
        hit = new RaycastHit();
        RaycastHit[] hits = Physics.RaycastAll(ray, dist, mask);
        int index = 0;
        int hitCount = hits.Length;
        if (hitCount < 1)
        {
            return false;
        }
        // When every hit is on the ground layer, only the nearest one is a candidate. Otherwise the
        // candidates are all character-layer hits, then the nearest default-layer hit.
        bool allOnGround = true;
        // Sorting puts the nearest hit at index 0, and stored indices refer to this sorted order.
        Array.Sort(hits, SortByDist);
        for (int i = 0; i < hitCount; i++)
        {
            if (hits[i].transform.gameObject.layer != Constants.Layer.GROUND_LAYER)
            {
                allOnGround = false;
                break;
            }
        }
        if (allOnGround)
        {
            tempHitData.setData(hits[0].transform.gameObject.GetInstanceID(), hits[0].transform.gameObject.layer, 0);
            hitListData.Add(tempHitData);
        }
        else
        {
            // If no hit is on the character or default layer, the list stays empty, GetNextIndex
            // returns -1, and the press is logged and sent nowhere.
            for (int j = 0; j < hitCount; j++)
            {
                if (hits[j].transform.gameObject.layer == Constants.Layer.CHARACTER_LAYER)
                {
                    tempHitData.setData(hits[j].transform.gameObject.GetInstanceID(), hits[j].transform.gameObject.layer, j);
                    hitListData.Add(tempHitData);
                }
            }
            for (int k = 0; k < hitCount; k++)
            {
                if (hits[k].transform.gameObject.layer == Constants.Layer.DEFAULT_LAYER)
                {
                    tempHitData.setData(hits[k].transform.gameObject.GetInstanceID(), hits[k].transform.gameObject.layer, k);
                    hitListData.Add(tempHitData);
                    break;
                }
            }
        }
        // Example: characters A and B over default-layer object D give [A, B, D]; identical taps
        // pick A, then B, then D, and the fourth wraps to A because listIndex 3 is out of range.
        listIndex = GetNextIndex(hitListData, lastHitList, listIndex);
        if (listIndex < 0)
        {
            Log.Error("ProcessNormalModeTap - Invalid Raycast hit list index: {0}", listIndex);
            return false;
        }
        index = hitListData[listIndex].index;
        hit = hits[index];
        // listIndex now points at the next tap's candidate and may pass the end, which
        // GetNextIndex wraps to 0.
        listIndex++;
        lastHitList.Clear();
        foreach (RaycastData hitData in hitListData)
        {
            lastHitList.Add(hitData);
        }
        return true;
    }

    private static int SortByDist(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    }

    /// <summary>
    /// Keeps currentListIndex unless it is out of range or the candidates differ from last time in
    /// count or in any uid by position, then restarts at 0; an empty list gives -1.
    /// </summary>
    public static int GetNextIndex(List<RaycastData> hitData, List<RaycastData> lastHitsData, int currentListIndex)
    {
        int count = hitData.Count;
        if (count < 1)
        {
            return -1;
        }
        int lastIndex = count - 1;
        if (currentListIndex > lastIndex || currentListIndex < 0)
        {
            currentListIndex = 0;
        }
        else if (lastHitsData.Count > 0)
        {
            if (lastHitsData.Count != hitData.Count)
            {
                currentListIndex = 0;
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    if (lastHitsData[i].uid != hitData[i].uid)
                    {
                        currentListIndex = 0;
                        break;
                    }
                }
            }
        }
        return currentListIndex;
    }

    public EatResponse OnGamePointerUp(GamePointerUpEventData eventData)
    {
        GamePlayer gamePlayer = Service.Get<GamePlayer>();
        GameEvents gameEvents = Service.Get<GameEvents>();
        UserInputManager userInputManager = Service.Get<UserInputManager>();
        if (gamePlayer == null || gameEvents == null || userInputManager == null)
        {
            return EatResponse.Eaten;
        }
        bool isTap = false;
        // A tap needs a press that started it, no zoom, no object selected by the event, and no
        // drag unless in edit mode.
        if (tapStarted && ((!dragStarted || gamePlayer.IsEditMode) && !zoomStarted && eventData.selectedObject == null))
        {
            isTap = true;
        }
        // Clearing the flag stops a second release from counting without a new press.
        tapStarted = false;
        if (isTap)
        {
            gameEvents.FireEvent(GameEventType.INPUT_TAP_GAME, null);
            Ray ray = Camera.main.ScreenPointToRay(eventData.position);
            float maxDistance = Camera.main.farClipPlane - Camera.main.nearClipPlane;
            RaycastHit hitInfo;
            // The release does its own nearest-hit raycast with normalMask rather than reusing the
            // cycled press target; with no hit, selectedObject is null.
            Physics.Raycast(ray, out hitInfo, maxDistance, normalMask);
            GameObject selectedObject = ((hitInfo.transform != null) ? hitInfo.transform.gameObject : null);
            return userInputManager.SendOnRelease(eventData.TouchIndex, selectedObject, hitInfo.point, eventData.position, eventData.groundPosition);
        }
        return EatResponse.NotEaten;
    }

    public EatResponse OnGameHold(GameHoldEventData eventData)
    {
        UserInputManager userInputManager = Service.Get<UserInputManager>();
        if (userInputManager != null)
        {
            return userInputManager.SendOnHold(0, eventData.holdTime, eventData.position, eventData.groundPosition);
        }
        return EatResponse.Eaten;
    }

    public EatResponse OnGameZoom(GameZoomEventData eventData)
    {
        // A zoom marks a drag on every platform, which blocks taps outside edit mode; zoomStarted,
        // which blocks them even in edit mode, is set only on mobile.
        dragStarted = true;
        if (Application.isMobilePlatform)
        {
            zoomStarted = true;
        }
        UserInputManager userInputManager = Service.Get<UserInputManager>();
        if (userInputManager != null)
        {
            return userInputManager.SendOnZoom(0, eventData.delta);
        }
        return EatResponse.Eaten;
    }
}
