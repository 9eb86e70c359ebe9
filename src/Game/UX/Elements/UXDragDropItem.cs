/*
 * Lets a UI element be dragged with the pointer, optionally only when the motion is mainly
 * horizontal or vertical, and reports press, start, move and release through assignable delegates.
 * On the first drag frame it either builds an image-only copy under dragParent (cloneOnDrag) or
 * moves dragObject itself, optionally reparenting it. In both cases the moving object gets an
 * IgnoreRaycast component. At end drag, the release delegate receives the object under the
 * pointer, and any copy is destroyed. Begin, drag and end events are also forwarded by SendMessage
 * to parentEventContainer. dragParent defaults to the UXCamera canvas when a drag begins.
 */
using System;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Princess.Game.Cameras;

namespace Princess.Game.UX.Elements
{
    /// <summary>
    /// Drag and drop item for use in the UI system
    /// </summary>
    [AddComponentMenu("UX/Drag Drop Item", 34)]
    [RequireComponent(typeof(RectTransform))]
    public class UXDragDropItem : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        // setup enums, delegates, events    
        #region Enums
        public enum Restriction
        {
            None,
            Horizontal,
            Vertical
        }
        #endregion


        #region Parameters       
        public Restriction restriction = Restriction.None;
        
        /// <summary>
        /// Object that should contain the dragged object while it is dragged. If none is specified, it will snap to the top.
        /// </summary>
        public GameObject dragParent;
        /// <summary>
        /// Object to drag around. Set automatically to this transform if not specified.
        /// </summary>
        public GameObject dragObject;
        public bool cloneOnDrag;
        /// <summary>
        /// Used only when cloneOnDrag is off. It moves dragObject under dragParent and on top of
        /// its siblings for the duration of the drag.
        /// </summary>
        public bool ReparentOnDrag = false;

        /// <summary>
        /// Object to send events to, if any, in addition to this object, ex setting this to a parent grid sends events to the grid too.
        /// </summary>
        public GameObject parentEventContainer;
        #endregion
    
        #region Delegates
        public UXDragDropItemStartDelegate OnDragStart
        {
            get;
            set;
        }

        public UXDragDropItemMoveDelegate OnDragMove
        {
            get;
            set;
        }

        public UXDragDropItemReleaseDelegate OnDragRelease
        {
            get;
            set;
        }

        public UXDragDropItemPressDelegate OnPress
        {
            get;
            set;
        }
        #endregion

        #region Vars
        private GameObject clonedObject;
        /// <summary>
        /// True once the restriction check has passed during the current drag. It gates the start
        /// and release delegates and is reset in OnEndDrag.
        /// </summary>
        private bool dragStarted = false;
        #endregion

        #region IBeginDragHandler implementation
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (dragParent == null)
            {
                // SetDraggedPosition and the clone's parenting both read dragParent, so it must be
                // set before the first OnDrag.
                dragParent = Service.Get<UXCamera>().Canvas.gameObject;
            }

            if (parentEventContainer)
            {
                parentEventContainer.SendMessage("OnBeginDrag", eventData);
            }
            
            // If the first delta fails the restriction, the start is deferred: OnDrag retries the
            // check on each later frame.
            if (CheckRestriction(eventData))
            {
                dragStarted = true;
                InternalOnDragDropStart();  // raises the ondragstart event.
            }
        }

        private bool CheckRestriction(PointerEventData eventData)
        {
            // The check uses only this event's delta. A delta of (3, 8) fails Horizontal because
            // |x| < |y|, and any delta below the threshold fails too.
            if (restriction != Restriction.None)
            {
                var absX = Mathf.Abs(eventData.delta.x);
                var absY = Mathf.Abs(eventData.delta.y);

                if (restriction == Restriction.Horizontal)
                {
                    if (absX < absY || absX < Constants.UI.RESTRICTED_DRAG_THRESHOLD)
                    {
                        return false;
                    }
                }
                else if (restriction == Restriction.Vertical)
                {
                    if (absY < absX || absY < Constants.UI.RESTRICTED_DRAG_THRESHOLD)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion
        #region IDragHandler implementation
        public void OnDrag(PointerEventData eventData)
        {
            // With no restriction, OnBeginDrag has already started the drag, so this only catches
            // deferred starts.
            if (restriction != Restriction.None && !dragStarted && CheckRestriction(eventData))
            {
                dragStarted = true;
                InternalOnDragDropStart();  // raises the ondragstart event.
            }

            // Runs once per drag because clonedObject persists until OnEndDrag clears it. The
            // object follows the pointer from the first frame even before the restriction passes.
            if (clonedObject == null && dragObject != null)
            {
                // if the drag is the root object, it will stay. if a tray element dragged, clone and keep that one in place
                if (cloneOnDrag)
                {
                    //only one time the clone is created
                    clonedObject = new GameObject("icon");

                    // worldPositionStays false keeps the new copy's local values as created rather
                    // than preserving a world pose.
                    clonedObject.transform.SetParent(dragParent.transform, false);

                    clonedObject.transform.SetAsLastSibling();
                
                    var image = dragObject.GetComponent<UnityEngine.UI.Image>();


                    // We don't copy the user-interaction through clone
                    // some interaction components makes fail the OnPointerDown.
                    if (image != null)
                    {
                        UnityEngine.UI.Image i = clonedObject.AddComponent<UnityEngine.UI.Image>();
                        i.sprite = image.sprite;
                        // The copy takes the sprite's pixel size, not the size of the source
                        // element's rect.
                        i.SetNativeSize();
                    }
                    else
                    {
                        var rawImg = dragObject.GetComponent<UnityEngine.UI.RawImage>();
                        if (rawImg != null)
                        {
                            var clonedImg = clonedObject.AddComponent<UnityEngine.UI.RawImage>();
                            clonedImg.texture = rawImg.texture;
                        }
                    }

                    clonedObject.AddComponent<IgnoreRaycast>();
                }
                else
                {
                    // Without cloning, the real dragObject follows the pointer. If it is not
                    // reparented, it moves in world space but stays under its own parent.
                    clonedObject = dragObject;

                    if (ReparentOnDrag)
                    {
                        clonedObject.transform.SetParent(dragParent.transform, false);

                        clonedObject.transform.SetAsLastSibling();
                    }

                    var ignoreRaycast = clonedObject.GetComponent<IgnoreRaycast>();
                    // Guards against adding a second IgnoreRaycast component if one is already
                    // present.
                    if (ignoreRaycast == null)
                    {
                        clonedObject.AddComponent<IgnoreRaycast>();
                    }
                }
            }
            SetDraggedPosition(eventData);
        
            // raise the on move event.
            if (CheckRestriction(eventData))
            {
                // Move notifications also use the per-frame restriction check, so slow frames
                // below the threshold send no move event even mid-drag.
                InternalOnDragDropMove(eventData);
            }

            // send the event to the parent
            if (parentEventContainer)
            {
                parentEventContainer.SendMessage("OnDrag", eventData);
            }
        }

        /// <summary>
        /// Sets the drag object position.
        /// </summary>
        /// <param name="data">Data.</param> 
        private void SetDraggedPosition(PointerEventData data)
        {
            RectTransform dragParentObj = dragParent.GetComponent<RectTransform>();

            if (clonedObject != null)
            {
                RectTransform rt = clonedObject.GetComponent<RectTransform>();

                Vector3 globalMousePos;
                // Projects the pointer onto the plane of dragParent's rect through the press
                // camera. If the projection fails, the object keeps its last position.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(dragParentObj, data.position, data.pressEventCamera, out globalMousePos))
                {
                    rt.position = globalMousePos;
                    // Copying the parent's rotation keeps the dragged object lying flat on the
                    // parent's plane.
                    rt.rotation = dragParentObj.rotation;
                }
            }
        }
        #endregion

        #region IEndDragHandler implementation
        public void OnEndDrag(PointerEventData eventData)
        {
            // The release delegate fires only for drags that actually started. A cancel passes a
            // null surface.
            if (dragStarted)
            {
                // raise the release event.
                InternalOnDragDropRelease(eventData != null ? eventData.pointerEnter : null);
            }

            // Removes the marker when dragObject itself was moved. In clone mode, it is the copy
            // that carries the marker, and the copy is destroyed.
            if (dragObject != null)
            {
                // remove the ignore raycast from the actual dragObject
                var ignoreRaycast = dragObject.GetComponent<IgnoreRaycast>();
                if (ignoreRaycast != null)
                {
                    Destroy(ignoreRaycast);
                }
            }

            // Without cloning, clonedObject is dragObject itself, so it must not be destroyed.
            if (cloneOnDrag && clonedObject != null)
            {
                // if we cloned, destroy.
                Destroy(clonedObject);
            }




            // Clearing these makes the next drag build or pick its moving object again and re-run
            // the restriction check.
            clonedObject = null;
            dragStarted = false;  // set to false

            // send the event to the parent
            if (parentEventContainer)
            {
                parentEventContainer.SendMessage("OnEndDrag", eventData);
            }
        }
        #endregion
        #region IPointerDownHandler implementation
        public void OnPointerDown(PointerEventData eventData)
        {
            // The sound and the press delegate fire on every press, whether or not a drag follows.
            Service.Get<AudioManager>().PlaySound("UI/Select/Menu", 
                "#12 Menu Item select - drag item.");

            InternalOnPress(true);
        }
        #endregion
        #region IPointerUpHandler implementation
        public void OnPointerUp(PointerEventData eventData)
        {
            InternalOnPress(false);
        }
        #endregion

        #region Internal calls
        public void CancelDragDrop()
        {
            // Runs the normal end-drag cleanup with null event data. The null is also forwarded to
            // parentEventContainer.
            OnEndDrag(null);
        }

        private bool InternalOnDragDropStart()
        {
            if (OnDragStart != null)
            {
                // The delegate's bool is returned, or true when none is set, but no caller here
                // reads it.
                return OnDragStart(this);
            }

            return true;
        }

        private bool InternalOnDragDropMove(PointerEventData eventData)
        {
            if (OnDragMove != null)
            {
                return OnDragMove(this, eventData);
            }

            return true;
        }

        private bool InternalOnDragDropRelease(GameObject surface)
        {
            if (OnDragRelease != null)
            {
                return OnDragRelease(this, surface);
            }

            return true;
        }

        private void InternalOnPress(bool isPressed)
        {
            if (OnPress != null)
            {
                OnPress(this, isPressed);
            }
        }
        #endregion
    }
}
