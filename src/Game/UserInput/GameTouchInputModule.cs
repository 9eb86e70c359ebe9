/*
 * Extends TouchInputModule so that, after the base module's processing and only on mobile
 * platforms, touches with finger id 0 or 1 become game pointer down, up, drag, hold and pinch-zoom
 * events. These go to gameEventLayer colliders, nearest first, until a handler reports Eaten. Each
 * finger's TouchState caches its ground-plane point at Began and Moved, and pointer down, up and
 * hold send that cached point. Every frame runs three ordered passes: update finger state,
 * dispatch, then store positions for the next pinch delta. UI filtering latches whether a press
 * began over uiEventLayer and withholds events that stay on UI.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using Princess.Utils;
using Princess.Game.Events;

namespace Princess.Game.UserInput
{
    public class GameTouchInputModule : TouchInputModule
    {
        /// <summary>
        /// Per-finger record indexed by fingerId 0 or 1. groundPosition is the y = 0 plane point
        /// under screenPosition, refreshed at Began and on each Moved.
        /// </summary>
        private struct TouchState
        {
            public bool pressed;
            public Vector2 pressPosition;
            public Vector2 previousScreenPosition;
            public Vector2 screenPosition;
            public Vector3 groundPosition;
            public float pointerDownTime;
            public bool startedDrag;

            /// <summary>
            /// Pixel distance from the press point divided by Utilities.ScreenDpi.
            /// ShouldUIConsumeEvent uses a threshold of 0.01, the drag start uses 0.1, and 0 means
            /// any motion.
            /// </summary>
            public bool DidPointerChangePosition(float threshold)
            {
                var positionDeltaInches = (pressPosition - screenPosition).magnitude / Utilities.ScreenDpi;

                return positionDeltaInches > threshold;
            }

            /// <summary>
            /// Leaves positions, groundPosition and pointerDownTime as they are; only the flags are
            /// cleared.
            /// </summary>
            public void Reset()
            {
                pressed = false;
                startedDrag = false;
            }
        }

        private const int MAX_FINGERS = 2;

        [SerializeField] private LayerMask uiEventLayer = 0;
        [SerializeField] private LayerMask gameEventLayer = 0;
        [SerializeField] private float holdThreshold = 0.25f;

        /// <summary>
        /// Drag baseline shared by both fingers. It is set on pointer down, when finger 0 crosses
        /// the drag threshold, when one of two fingers lifts, and after each drag step.
        /// </summary>
        private Vector2 prevDragScreenPosition = Vector2.zero;
        private TouchState[] touches = new TouchState[MAX_FINGERS];
        
        /// <summary>
        /// Set on each press to whether it began on UI; cleared when a release is eaten.
        /// </summary>
        private bool pressedHitUI;
        
        private bool InMultitouch
        {
            get
            {
                // Has no platform check, since Process calls the touch path only on mobile.
                return touches[0].pressed && touches[1].pressed;
            }
        }

        /// <summary>
        /// Clears the press and drag flags on pause and on resume, so fingers down at pause are not
        /// seen as still pressed afterwards.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            for (int i = 0; i < touches.Length; ++i)
            {
                touches[i].Reset();
            }
        }

        private bool CurrentRaycastHitUi(PointerEventData eventData)
        {
            return eventData.pointerCurrentRaycast.gameObject != null &&
                ((1 << eventData.pointerCurrentRaycast.gameObject.layer) & uiEventLayer) != 0;
        }

        /// <summary>
        /// There is no drag-state rule for holds, so a held or moving finger over uiEventLayer is
        /// eaten even during a game drag. A release is eaten only if finger 0 has moved at most
        /// 0.01 from its press point, the press began on UI and the release is over UI.
        /// </summary>
        private bool ShouldUIConsumeEvent(PointerEventData eventData, bool pressed, bool released, bool hold)
        {
            if(hold && eventData.pointerDrag != null)
            {
                return true;
            }

            var hittingUI = CurrentRaycastHitUi(eventData);
            if(pressed)
            {
                pressedHitUI = hittingUI;
            }

            // no way to differentiate a drag from a click on touch devices, so use the input here, instead of dragging state
            // If we press down on UI, but release on a different game object,
            // we eat the event if we haven't dragged.
            if(released && !touches[0].DidPointerChangePosition(0.01f) && hittingUI && pressedHitUI)
            {
                pressedHitUI = false;
                return true;
            }

            // On non-released events, handle the event if we're touching the UI.
            return !released && hittingUI;
        }

        /// <summary>
        /// Game touch handling runs only on mobile platforms; elsewhere only the base module's
        /// processing happens.
        /// </summary>
        public override void Process()
        {
            base.Process();

            if(Application.isMobilePlatform)
                ProcessTouchEvents();
        }

        /// <summary>
        /// One-shot flag: the next uneaten touch event counts as a pointer down, then the flag
        /// resets.
        /// </summary>
        public bool FakePointerDown { private get; set; }
      

        /// <summary>
        /// Runs three passes in order: state update, dispatch, then capture of previous positions.
        /// The dispatch pass relies on pressed flags already updated for every finger this frame.
        /// </summary>
        private void ProcessTouchEvents()
        {
            var count = Input.touchCount;
            for(int i = 0 ; i < count ; i++)
            {
                var touch = Input.GetTouch(i);
                var fingerId = touch.fingerId;

                if(fingerId < 0 || fingerId >= MAX_FINGERS)
                {
                    // Only the first two fingers are tracked.
                    continue;
                }

                if(touch.phase == TouchPhase.Began)
                {
                    // The ground point is cached at the press so pointer down and up can send it
                    // without another plane intersection.
                    var groundPosition =  CalculateGroundPosition(touch.position);
                    touches[fingerId] = new TouchState {
                        pressed = true,
                        pressPosition = touch.position,
                        screenPosition = touch.position,
                        previousScreenPosition = touch.position,
                        groundPosition = groundPosition,
                        pointerDownTime = -1,
                        startedDrag = false,
                    };
                }

                if(touch.phase == TouchPhase.Moved)
                {
                    // position change computed below in multitouch handling, since we can have
                    // multiple Moved events per frame, including after lifting off a finger.
                    var groundPosition = CalculateGroundPosition(touch.position);
                    touches[fingerId].screenPosition = touch.position;
                    touches[fingerId].groundPosition = groundPosition;
                }

                if(touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                {
                    touches[fingerId].pressed = false;
                    touches[fingerId].startedDrag = false;

                    // If one finger was lifted and the other is pressed. Start dragging the pressed finger
                    var otherFingerId =  fingerId == 0 ? 1 : 0;
                    if(touches[otherFingerId].pressed)
                    {
                        // Reset whenever the pressed finger changes
                        touches[otherFingerId].pressPosition = touches[otherFingerId].screenPosition;
                        // Moving the baseline to the remaining finger keeps its next drag step
                        // from jumping from the lifted finger's position.
                        prevDragScreenPosition = touches[otherFingerId].screenPosition;
                        
                        // Restarting the timer and setting startedDrag lets the remaining finger
                        // drag at once, with no threshold or hold phase.
                        touches[otherFingerId].pointerDownTime =  Service.Get<GameEvents>().RealTimeSinceStartup;
                        touches[otherFingerId].startedDrag = true;
                    }
                }
            }

            count = Input.touchCount;
            for(int i = 0 ; i < count ; i++)
            {
                var touch = Input.GetTouch(i);
                var fingerId = touch.fingerId;

                if(fingerId < 0 || fingerId >= MAX_FINGERS)
                {
                    // Only the first two fingers are tracked.
                    continue;
                }

                var pointerDown = touch.phase == TouchPhase.Began;
                var pointerUp = touch.phase == TouchPhase.Ended;
                var pointerMoved = touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary;

                // Canceled touches are skipped here, so they never send a pointer up.
                if(!pointerDown && !pointerUp && !pointerMoved)
                {
                    continue;
                }

                var eatEvent = false;

                var newPointer = false;
                var released = false;

                // Pointer data is removed on release even when the UI eats the event.
                var eventData = GetTouchPointerEventData(touch, out newPointer, out released);
                if(ShouldUIConsumeEvent(eventData, pointerDown, pointerUp, pointerMoved))
                {
                    eatEvent = true;
                }

                if(released)
                {
                    RemovePointerData(eventData);
                }

                if(eatEvent)
                {
                    continue;
                }

                if(FakePointerDown)
                {
                    FakePointerDown = false;
                    pointerDown = true;
                }

                // Raycasts from the stored screen position; for Stationary touches that is the
                // last Moved point.
                RaycastHit[] hits;
                // Raycast for events
                Raycast(Camera.main, touches[fingerId].screenPosition, gameEventLayer, out hits);

                if(pointerDown)
                {
                    // The press time enables the drag, hold and pinch handling below. Pointer down
                    // itself is dropped in ProcessPointerDownEvent if the other finger is already
                    // down.
                    touches[fingerId].pointerDownTime = Service.Get<GameEvents>().RealTimeSinceStartup;

                    ProcessPointerDownEvent(hits, fingerId);
                }

                if(pointerUp)
                {
                    // Wait to process pointer up until we're no longer in multi finger, so we're receiving
                    // right finger's information. Don't know why this is, but whatever.
                    if(!touches[0].pressed && !touches[1].pressed)
                    {
                        // Sends the ground point cached at the last Began or Moved, with this
                        // finger's id.
                        ProcessPointerUpEvent(hits, fingerId);
                    }

                    // Cleared on every Ended touch so no drag or hold follows the release.
                    touches[fingerId].pointerDownTime = -1;
                }

                // Finger is pressed down
                if( touches[fingerId].pointerDownTime > 0)
                {
                    // Start drag once the finger leaves the threshold area
                    if( !touches[fingerId].startedDrag && touches[fingerId].DidPointerChangePosition(0.1f))
                    {
                        touches[fingerId].startedDrag = true;
                        
                        if( fingerId == 0)
                        {
                            prevDragScreenPosition = touches[0].screenPosition;
                        }
                    }
                    
                    // Check for multi-touch state, otherwise process drag logic
                    if ( InMultitouch)
                    {
                        // The pinch delta is the change in distance between the two fingers since
                        // last frame: 200 pixels apart, then 230, gives +30, and pinching in gives
                        // a negative value.
                        if( touches[fingerId].startedDrag && touches[fingerId].DidPointerChangePosition(0))
                        {
                            var otherFinger =  fingerId == 0 ? 1 : 0;

                            var thisTouch = touches[fingerId];
                            var otherTouch = touches[otherFinger];

                            var prevScreenDelta = thisTouch.previousScreenPosition - otherTouch.previousScreenPosition;
                            var screenDelta = thisTouch.screenPosition - otherTouch.screenPosition;
                            
                            float deltaMagnitudeDiff = screenDelta.magnitude - prevScreenDelta.magnitude;
                            ProcessZoomEvent(hits, deltaMagnitudeDiff);
                        }
                    }
                    else if(touches[fingerId].startedDrag)
                    {
                        // prevents drag events with no movement
                        if(touches[fingerId].DidPointerChangePosition(0))
                        {
                            ProcessDragEvent(hits, fingerId);
                        }
                    }
                    else
                    {
                        // Still press: seconds since pointer down, filtered by holdThreshold in
                        // ProcessHoldEvent.
                        ProcessHoldEvent(hits, fingerId, Service.Get<GameEvents>().RealTimeSinceStartup - touches[fingerId].pointerDownTime);
                    }
                }
            }

            // Must run last so the next frame's pinch compares against this frame's positions.
            count = Input.touches.Length;
            for(int i = 0 ; i < count ; i++)
            {
                var touch = Input.GetTouch(i);
                var fingerId = touch.fingerId;
                if (fingerId < 0 || fingerId >= MAX_FINGERS)
                {
                    // Only the first two fingers are tracked.
                    continue;
                }
                touches[fingerId].previousScreenPosition = touches[fingerId].screenPosition;
            }
        }

        /// <summary>
        /// Skipped when both fingers are down, so a second finger's press is not sent as pointer
        /// down. Otherwise it sets the drag baseline and sends the cached ground point to hits
        /// nearest first until one reports Eaten.
        /// </summary>
        private void ProcessPointerDownEvent(RaycastHit[] hits, int fingerId)
        {
            if(InMultitouch)
            {
                return;
            }

            // store the position
            prevDragScreenPosition = touches[fingerId].screenPosition;

            foreach(var hit in hits)
            {
                if(ExecuteEvents.Execute<IGamePointerDownHandler>(hit.collider.gameObject,
                   new GamePointerDownEventData(eventSystem,touches[fingerId].screenPosition, touches[fingerId].groundPosition),
                   GameInputEvents.GamePointerDownEventHandler))
                {
                    if(GameInputEvents.OnGamePointerDownResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }
        /// <summary>
        /// Sends a pointer up to each hit, nearest first, with the finger id and the cached ground
        /// point; a handler that leaves OnGamePointerUpResult at Eaten stops the rest.
        /// </summary>
        private void ProcessPointerUpEvent(RaycastHit[] hits, int fingerId)
        {
            foreach(var hit in hits)
            {
                GamePointerUpEventData data = new GamePointerUpEventData(eventSystem, fingerId, touches[fingerId].screenPosition,touches[fingerId].groundPosition);

                if(ExecuteEvents.Execute<IGamePointerUpHandler>(hit.collider.gameObject,data, GameInputEvents.GamePointerUpEventHandler))
                {
                    if(GameInputEvents.OnGamePointerUpResult == Princess.Utils.EatResponse.Eaten)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes both ground points instead of using the cache: the current one from
        /// screenPosition and the step start from prevDragScreenPosition. The baseline then moves
        /// to the current point, so the next drag covers only new motion.
        /// </summary>
        private void ProcessDragEvent(RaycastHit[] hits, int fingerId)
        {
            if(InMultitouch)
            {
                return;
            }

            var groundPosition = CalculateGroundPosition(touches[fingerId].screenPosition);
            var groundPressPosition = CalculateGroundPosition(prevDragScreenPosition);

            prevDragScreenPosition = touches[fingerId].screenPosition;

            foreach(var hit in hits)
            {
                if(ExecuteEvents.Execute<IGameDragHandler>(hit.collider.gameObject,
                   new GameDragEventData(
                       eventSystem,
                       touches[fingerId].pressPosition,
                       touches[fingerId].screenPosition,
                       groundPosition,
                       groundPressPosition),
                    GameInputEvents.GameDragEventHandler) )
                {
                    if(GameInputEvents.OnGameDragResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        /// <summary>
        /// A hold of 0.4 seconds with holdThreshold 0.25 sends holdTime 0.15, and a hold under the
        /// threshold sends nothing. Uses the finger's cached ground point.
        /// </summary>
        private void ProcessHoldEvent(RaycastHit[] hits, int fingerId, float holdTime)
        {
            if(InMultitouch)
            {
                return;
            }

            if( holdTime < holdThreshold)
            {
                return;
            }

            foreach(var hit in hits)
            {
                if(ExecuteEvents.Execute<IGameHoldHandler>(hit.collider.gameObject,
                   new GameHoldEventData(
                       eventSystem,
                       touches[fingerId].screenPosition,
                       holdTime - holdThreshold,
                       touches[fingerId].groundPosition), 
                    GameInputEvents.GameHoldEventHandler) )
                {
                    if(GameInputEvents.OnGameHoldResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        /// <summary>
        /// No screen bounds check is made; the pinch delta goes to hits nearest first until one
        /// reports Eaten.
        /// </summary>
        private void ProcessZoomEvent(RaycastHit[] hits, float delta)
        {
            foreach(var hit in hits)
            {
                if(ExecuteEvents.Execute<IGameZoomHandler>(hit.collider.gameObject,
                    new GameZoomEventData(eventSystem, delta), GameInputEvents.GameZoomEventHandler) )
                {
                    if(GameInputEvents.OnGameZoomResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        /// <summary>
        /// Intersects the camera ray with the plane y = 0 using t = -origin.y / direction.y. For
        /// example, an origin y of 8 and a direction y of -0.4 give t 20 and a point at y 0.
        /// </summary>
        private Vector3 CalculateGroundPosition(Vector3 screenPosition)
        {
            var ray = Camera.main.ScreenPointToRay(screenPosition);
            var rayDirection = ray.direction;
            var dotX = Vector3.Dot((Vector3.zero) - ray.origin, Vector3.up);
            var dotZ = Vector3.Dot(rayDirection, Vector3.up);
            var t = dotX / dotZ;

            //This is the point on the virtual plane
            var result = (ray.origin + (t * rayDirection));
            return result;
        }

        /// <summary>
        /// Returns hits on layerMask along the ray, up to the far-minus-near clip distance, sorted
        /// nearest first so that Eaten stops at the front-most object. A missing camera yields an
        /// empty array.
        /// </summary>
        private void Raycast(Camera eventCamera, Vector2 screenPosition, int layerMask, out RaycastHit[] hits)
        {
            if ((UnityEngine.Object)eventCamera == (UnityEngine.Object)null)
            {
                hits = new RaycastHit[0];
                return;
            }

            Ray ray = eventCamera.ScreenPointToRay((Vector3)screenPosition);
            var tanfov = eventCamera.farClipPlane - eventCamera.nearClipPlane;
            hits = Physics.RaycastAll(ray, tanfov, layerMask);
            
            if (hits.Length > 1)
            {
                Array.Sort(hits, (RaycastHit r1, RaycastHit r2) => { return r1.distance.CompareTo(r2.distance);} );
            }
        }
    }
}
