using Princess.Game.Cameras;
using Princess.Game.Events;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class is responsible for updating the position of all UX screens which are following a world position. 
/// </summary>
public class UXScreenUpdater : IDisposable
{
    private HashSet<WorldScreen> list = new HashSet<WorldScreen>();
    private List<WorldScreen> removeFromList = new List<WorldScreen>();

    public UXScreenUpdater()
    {
        Service.Get<GameEvents>().FrameUpdate += OnUpdate;
    }

    /// <summary>
    /// Null entries are collected and removed after the loop, because a HashSet cannot be modified
    /// while it is being enumerated.
    /// </summary>
    private void OnUpdate(float deltaTime)
    {
        foreach (WorldScreen screen in list)
        {
            //If screen has been destroyed and we haven't removed it from list, queue to remove
            if (screen == null)
            {
                removeFromList.Add(screen);
                continue;
            }

            UpdateScreen(screen);
        }

        //Remove screens that were destroyed but not removed from the list
        if (removeFromList.Count > 0)
        {
            foreach (WorldScreen screen in removeFromList)
            {
                list.Remove(screen);
            }
            removeFromList.Clear();
        }
    }

    public void Register(WorldScreen screen)
    {
        if (!list.Contains(screen))
        {
            list.Add(screen);
        }

        // Positions the screen at once instead of waiting for the next FrameUpdate.
        UpdateScreen(screen);
    }

    public void ForceUpdate(WorldScreen screen)
    {
        if (list.Contains(screen))
        {
            UpdateScreen(screen);
        }
    }

    public void Unregister(WorldScreen screen)
    {
        list.Remove(screen);
    }

    private void UpdateScreen(WorldScreen screen)
    {
        Transform target = screen.Target;
        if (target == null)
        {
            return;
        }

        if (screen.Root == null)
        {
            return;
        }

        RectTransform objectRect = target as RectTransform;
        // A RectTransform target is already in UI space. Its position and rotation are copied
        // without camera projection, and visibility follows whether the target is active.
        if (objectRect != null)
        {
            screen.RefreshScreenPosition(target.position);
            screen.Root.transform.localRotation = target.localRotation;
            screen.Visible = target.gameObject.activeInHierarchy;
            return;
        }

        Vector3 objectPosition = target.position;
        objectPosition += screen.WorldOffset;

        if (screen.UseEntityCenter)
        {
            objectPosition += Entity.GetColliderCenter(target);
        }

        LocationCamera locationCamera = Service.Get<LocationCamera>();
        if (locationCamera == null)
        {
            return;
        }

        Vector3 p = locationCamera.MainCamera.WorldToScreenPoint(objectPosition);
        // An off-screen point always hides the screen. An on-screen point shows it only when
        // CanBeVisible is true.
        if (!locationCamera.IsPointOnScreen(p))
        {
            screen.Visible = false;
        }
        else if (screen.CanBeVisible && !screen.Visible)
        {
            screen.Visible = true;
        }

        if (!screen.Visible)
        {
            return;
        }

        // If screen point hasn't changed then don't update position
        if ((int)screen.screenPoint.x == (int)p.x && 
            (int)screen.screenPoint.y == (int)p.y)
        {
            return;
        }
        screen.screenPoint = p;

        //Get the point that the Target is at in the game world and convert into UX coordinates
        p = locationCamera.MainCamera.WorldToViewportPoint(objectPosition);
        p = Service.Get<UXCamera>().UICamera.ViewportToWorldPoint(p);

        screen.RefreshScreenPosition(p);
    }

    #region IDisposable implementation
    public void Dispose()
    {
        GameEvents events = Service.Get<GameEvents>();
        if (events != null)
        {
            events.FrameUpdate -= OnUpdate;
        }
    }
    #endregion
}
