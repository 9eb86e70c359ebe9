/*
 * Extends StandaloneInputModule so that, after the standard UI processing each frame, raw input
 * also becomes game-level pointer down, up, drag, hold and zoom events. On mobile platforms the
 * input is touches with finger id 0 or 1; elsewhere it is the left mouse button and the scroll
 * wheel. Each event is raycast against gameEventLayer and sent through ExecuteEvents to the hit
 * objects, nearest first, until a handler reports Eaten, unless ShouldUIConsumeEvent keeps it for
 * the UI. Shared state includes the per-finger TouchState array, the mouse press time and drag
 * flag, the pressedHitUI latch, and prevDragScreenPosition, which every drag step reads and then
 * moves forward.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using Princess.Utils;
using Princess.Game.Events;

namespace Princess.Game.UserInput
{
    public class GameInputModule : StandaloneInputModule
    {
        /// <summary>
        /// Per-finger record indexed by fingerId 0 or 1. pressPosition is the origin for the drag
        /// threshold, previousScreenPosition is last frame's position used for the pinch distance,
        /// and a pointerDownTime of -1 means no timed press.
        /// </summary>
        private struct TouchState
        {
            public bool pressed;
            public Vector2 pressPosition;
            public Vector2 previousScreenPosition;
            public Vector2 screenPosition;
            public float pointerDownTime;
            public bool startedDrag;

            /// <summary>
            /// Measures the straight-line distance from the press point, not per-frame motion,
            /// divided by Utilities.ScreenDpi. With a ScreenDpi of 320, a 0.1 threshold needs more
            /// than 32 pixels, and 0 means any movement at all.
            /// </summary>
            public bool DidPointerChangePosition(float threshold)
            {
                var positionDeltaInches = (pressPosition - screenPosition).magnitude / Utilities.ScreenDpi;
                
                return positionDeltaInches > threshold;
            }

            /// <summary>
            /// Clears only the press and drag flags; positions and pointerDownTime stay until the
            /// next Began overwrites the whole struct.
            /// </summary>
            public void Reset()
            {
                pressed = false;
                startedDrag = false;
            }
        }

        /// <summary>
        /// Finger ids at or above this are ignored by every touch pass.
        /// </summary>
        private const int MAX_FINGERS = 2;

        /// <summary>
        /// Layers that ShouldUIConsumeEvent treats as UI; a pointer over one of these can be
        /// withheld from game handlers.
        /// </summary>
        [SerializeField] private LayerMask uiEventLayer = 0;
        /// <summary>
        /// Physics layers raycast for game handlers; colliders on other layers never receive game
        /// events.
        /// </summary>
        [SerializeField] private LayerMask gameEventLayer = 0;
        /// <summary>
        /// Seconds a still press must last before hold events start; handlers get the time held
        /// beyond it.
        /// </summary>
        [SerializeField] private float holdThreshold = 0.25f;

        /// <summary>
        /// Drag flag for the mouse path; ShouldUIConsumeEvent also reads it for touch events.
        /// </summary>
        private bool startedDrag;
        /// <summary>
        /// Screen point of the last drag sample or pointer down. ProcessDragEvent turns it into
        /// groundPressPosition and then overwrites it, so each drag event spans a single step.
        /// </summary>
        private Vector2 prevDragScreenPosition = Vector2.zero;
        /// <summary>
        /// Mouse press time from GameEvents.RealTimeSinceStartup; -1 means no press is in progress,
        /// and drag and hold logic run only while the value is positive.
        /// </summary>
        private float pointerDownTime = -1;
        private TouchState[] touches = new TouchState[MAX_FINGERS];
        
        private bool pressedHitUI;
        
        private bool InMultitouch
        {
            get
            {
                // True only when both tracked fingers are down on a mobile platform. Elsewhere it
                // always reads false, so drag and hold are never suppressed there.
                return Application.isMobilePlatform && touches[0].pressed && touches[1].pressed;
            }
        }

        /// <summary>
        /// Runs on both pause and resume and clears the press and drag flags, so a finger held when
        /// the app paused is not treated as still pressed afterwards.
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
            // Tests the layer of the UI raycast hit against uiEventLayer as a bit mask. An object
            // on layer 5 gives 1 << 5 = 32, which matches only if bit 5 is set in the mask; no hit
            // at all counts as not UI.
            return eventData.pointerCurrentRaycast.gameObject != null &&
                ((1 << eventData.pointerCurrentRaycast.gameObject.layer) & uiEventLayer) != 0;
        }

        /// <summary>
        /// Checks run in order and the first match wins. Trace: a press on a UI button latches
        /// pressedHitUI true and is eaten. Releasing over it without a drag is also eaten and
        /// clears the latch. Releasing over the game scene returns false, so game handlers get the
        /// pointer up.
        /// </summary>
        private bool ShouldUIConsumeEvent(PointerEventData eventData, bool pressed, bool released, bool scrolled, bool hold)
        {
            // A held pointer that the base module is already carrying as a UI drag stays with the
            // UI.
            if(hold && eventData.pointerDrag != null)
            {
                return true;
            }

            // We don't consume game events for holds once we've started dragging.
            if(hold && startedDrag)
            {
                return false;
            }

            // Latched when a press starts on UI and tested on release. Each press sets it afresh,
            // and an eaten release clears it.
            var hittingUI = CurrentRaycastHitUi(eventData);
            if(pressed)
            {
                pressedHitUI = hittingUI;
            }

            // If we press down on UI, but release on a different game object,
            // we eat the event if we haven't dragged. 
            if(released && !startedDrag && hittingUI && pressedHitUI)
            {
                pressedHitUI = false;
                return true;
            }

            // On non-released events, handle the event if we're touching the UI.
            return !released && hittingUI;
        }

        /// <summary>
        /// base.Process runs the standard UI event handling first, and the game pass then runs in
        /// the same frame. Mobile platforms use touches only; other platforms use the mouse only.
        /// </summary>
        public override void Process()
        {
            base.Process();

            if (Application.isMobilePlatform)
            {
                ProcessTouchEvents();
            }
            else
            {
                ProcessMouseEvents();
            }
        }

        /// <summary>
        /// One-shot flag set from outside: the next pointer event that the UI does not eat is
        /// treated as a pointer down, and the flag then clears itself.
        /// </summary>
        public bool FakePointerDown { private get; set; }

        /// <summary>
        /// Runs three passes over the frame's touches. The first updates TouchState from each
        /// phase, the second raycasts and dispatches game events, and the third copies
        /// screenPosition into previousScreenPosition for the next frame's pinch measurement. The
        /// order matters because the second pass reads pressed flags that the first has already set
        /// for every finger.
        /// </summary>
        private void ProcessTouchEvents()
        {
            var count = Input.touchCount;
            for (int i = 0 ; i < count ; i++)
            {
                var touch = Input.GetTouch(i);
                var fingerId = touch.fingerId;

                if (fingerId < 0 || fingerId >= MAX_FINGERS)
                {
                    // Only the first two fingers are tracked.
                    continue;
                }

                // A new press replaces the finger's whole state; pointerDownTime stays -1 until
                // the second pass stamps it.
                if (touch.phase == TouchPhase.Began)
                {
                    touches[fingerId] = new TouchState {
                        pressed = true,
                        pressPosition = touch.position,
                        screenPosition = touch.position,
                        previousScreenPosition = touch.position,
                        pointerDownTime = -1,
                        startedDrag = false,
                    };
                }

                if (touch.phase == TouchPhase.Moved)
                {
                    // position change computed below in multitouch handling, since we can have
                    // multiple Moved events per frame, including after lifting off a finger.
                    var groundPosition = CalculateGroundPosition(touch.position);
                    touches[fingerId].screenPosition = touch.position;
                }

                // Canceled is treated like Ended here, but the second pass skips Canceled touches,
                // so no pointer up is sent for them.
                if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                {
                    touches[fingerId].pressed = false;
                    touches[fingerId].startedDrag = false;

                    // If one finger was lifted and the other is pressed. Start dragging the pressed finger
                    var otherFingerId =  fingerId == 0 ? 1 : 0;
                    if(touches[otherFingerId].pressed)
                    {
                        // Reset whenever the pressed finger changes
                        touches[otherFingerId].pressPosition = touches[otherFingerId].screenPosition;
                        // Moving the drag baseline to the remaining finger keeps its next drag
                        // step from spanning the gap from the lifted finger's last position.
                        prevDragScreenPosition = touches[otherFingerId].screenPosition;

                        var gameEvents = Service.Get<GameEvents>();
                        if( gameEvents != null)
                        {
                            // If no GameEvents service exists, the finger keeps its earlier press
                            // stamp.
                            touches[otherFingerId].pointerDownTime = gameEvents.RealTimeSinceStartup;
                        }

                        // Marked as already dragging, so the remaining finger skips the 0.1
                        // threshold and the hold branch and drags as soon as it moves.
                        touches[otherFingerId].startedDrag = true;
                    }
                }
            }

            // Dispatch pass: only Began, Ended, Moved and Stationary touches continue.
            count = Input.touchCount;
            for (int i = 0 ; i < count ; i++)
            {
                var touch = Input.GetTouch(i);
                var fingerId = touch.fingerId;

                if (fingerId < 0 || fingerId >= MAX_FINGERS)
                {
                    // Only the first two fingers are tracked.
                    continue;
                }

                var pointerDown = touch.phase == TouchPhase.Began;
                var pointerUp = touch.phase == TouchPhase.Ended;
                var pointerMoved = touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary;

                // Canceled touches stop here.
                if(!pointerDown && !pointerUp && !pointerMoved)
                {
                    continue;
                }

                var eatEvent = false;

                var newPointer = false;
                var released = false;

                // Pointer data comes from the base module, including its UI raycast. On release
                // that data is removed before the eat check, so eaten releases are cleaned up too.
                var eventData = GetTouchPointerEventData(touch, out newPointer, out released);
                // pointerMoved is passed as the hold flag, so a still finger in the Stationary
                // phase also counts.
                if(ShouldUIConsumeEvent(eventData, pointerDown, pointerUp, false, pointerMoved))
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

                // Raycasts from the stored screenPosition, which for a Stationary touch is the
                // last Moved position.
                RaycastHit[] hits;
                // Raycast for events
                Raycast(Camera.main, touches[fingerId].screenPosition, gameEventLayer, out hits);

                if(pointerDown)
                {
                    var gameEvents = Service.Get<GameEvents>();
                    if( gameEvents != null)
                    {
                        // If GameEvents is missing, pointerDownTime stays at -1 from Began, so
                        // this press gets no drag, hold or zoom handling.
                        touches[fingerId].pointerDownTime = gameEvents.RealTimeSinceStartup;
                    }

                    ProcessPointerDownEvent(hits, touches[fingerId].screenPosition);
                }

                if(pointerUp)
                {
                    // Wait to process pointer up until we're no longer in multi finger, so we're receiving
                    // right finger's information. Don't know why this is, but whatever.
                    if(!touches[0].pressed && !touches[1].pressed)
                    {
                        ProcessPointerUpEvent(hits, touches[fingerId].screenPosition);
                    }
                    
                    // Cleared on every Ended touch, even when no pointer up went out, which stops
                    // the drag and hold checks below for this finger.
                    touches[fingerId].pointerDownTime = -1;
                }

                // Finger is pressed down
                if( touches[fingerId].pointerDownTime > 0)
                {
                    // Start drag once the finger leaves the threshold area
                    if( !touches[fingerId].startedDrag && touches[fingerId].DidPointerChangePosition(0.1f))
                    {
                        touches[fingerId].startedDrag = true;
                        
                        // Only finger 0 moves the drag baseline here; finger 1 keeps whatever
                        // baseline was last set.
                        if( fingerId == 0)
                        {
                            prevDragScreenPosition = touches[0].screenPosition;
                        }
                    }
                    
                    // Check for multi-touch state, otherwise process drag logic
                    if ( InMultitouch)
                    {
                        // Pinch: the zoom delta is the change in distance between the two fingers
                        // since last frame. Fingers 200 pixels apart last frame and 230 now give
                        // +30; moving them closer gives a negative value.
                        if( touches[fingerId].startedDrag && touches[fingerId].DidPointerChangePosition(0))
                        {
                            var otherFinger =  fingerId == 0 ? 1 : 0;
                            
                            var thisTouch = touches[fingerId];
                            var otherTouch = touches[otherFinger];
                            
                            var prevScreenDelta = thisTouch.previousScreenPosition - otherTouch.previousScreenPosition;
                            var screenDelta = thisTouch.screenPosition - otherTouch.screenPosition;

                            float deltaMagnitudeDiff = screenDelta.magnitude - prevScreenDelta.magnitude;

                            ProcessZoomEvent(hits, deltaMagnitudeDiff, touches[fingerId].screenPosition);
                        }
                    }
                    else if(touches[fingerId].startedDrag)
                    {
                        // prevents drag events with no movement
                        if(touches[fingerId].DidPointerChangePosition(0))
                        {
                            // Sends the finger's current and press screen points; ProcessDragEvent
                            // supplies the ground step from prevDragScreenPosition.
                            ProcessDragEvent(hits, touches[fingerId].screenPosition, touches[fingerId].pressPosition);
                        }
                    }
                    else
                    {
                        var gameEvents = Service.Get<GameEvents>();
                        if( gameEvents != null)
                        {
                            // Not yet dragging, so this reports seconds since the press;
                            // ProcessHoldEvent drops it until holdThreshold has passed.
                            ProcessHoldEvent(hits, touches[fingerId].screenPosition, gameEvents.RealTimeSinceStartup - touches[fingerId].pointerDownTime);
                        }
                    }
                }
            }

            // Records this frame's positions as the previous ones. It runs after dispatch so that
            // the pinch above always compares against last frame.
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
        /// Handles the left mouse button, with the scroll wheel used as zoom. Press and release
        /// reset the drag state before pointer down and up are sent. The release also clears
        /// pointerDownTime, so no drag or hold follows it in the same frame.
        /// </summary>
        private void ProcessMouseEvents()
        {
            MouseState mouseState = GetMousePointerEventData(0);
            ButtonState leftButtonState = mouseState.GetButtonState(PointerEventData.InputButton.Left);
            // Base-module pointer data for the left button, carrying position, pressPosition,
            // scrollDelta and the UI raycast.
            PointerEventData leftButtonPointerEventData = leftButtonState.eventData.buttonData;

            var pointerDown = Input.GetMouseButtonDown(0);
            var pointerUp = Input.GetMouseButtonUp(0);
            // A vertical scroll above 0.001 in magnitude counts as zoom input.
            var scrollDelta = Mathf.Abs(leftButtonPointerEventData.scrollDelta.y) >  0.001f;
            // True on every frame the button is held, moving or not; passed to
            // ShouldUIConsumeEvent as the hold flag.
            var pointerMoved = Input.GetMouseButton(0);

            if(!pointerDown && !pointerUp && !scrollDelta && !pointerMoved)
            {
                return;
            }            

            // An eaten event returns before drag and zoom, so scrolling over UI with the button up
            // never zooms the game.
            if(ShouldUIConsumeEvent(leftButtonPointerEventData, pointerDown, pointerUp, scrollDelta, pointerMoved))
            {
                return;
            }

            if(FakePointerDown)
            {
                FakePointerDown = false;
                pointerDown = true;
            }

            RaycastHit[] hits;
            // Raycast for events
            Raycast(Camera.main, leftButtonPointerEventData.position, gameEventLayer, out hits);

            if(pointerDown)
            {
                var gameEvents = Service.Get<GameEvents>();
                if( gameEvents != null)
                {
                    // If GameEvents is missing, pointerDownTime stays -1 from the last release, so
                    // this press gets no drag or hold.
                    pointerDownTime = Service.Get<GameEvents>().RealTimeSinceStartup;
                }

                startedDrag = false;
            }

            if(pointerUp)
            {
                startedDrag = false;
                pointerDownTime = -1;
            }

            if(pointerDown)
            {
                ProcessPointerDownEvent(hits, leftButtonPointerEventData.position);
            }

            if(pointerUp)
            {
                ProcessPointerUpEvent(hits, leftButtonPointerEventData.position);
            }

            if( pointerDownTime > 0)
            {
                // Start drag once the finger leaves the threshold area
                if( !startedDrag && DidPointerChangePosition(leftButtonPointerEventData, 0.1f))
                {
                    // The baseline restarts where the threshold was crossed, so the first drag
                    // event has a zero ground step and motion before the threshold is never
                    // reported.
                    startedDrag = true;
                    prevDragScreenPosition = leftButtonPointerEventData.position;
                }
                
                // Process the drags 
                if( startedDrag)
                {
                    // prevents drag events with no movement
                    if(DidPointerChangePosition(leftButtonPointerEventData, 0))
                    {
                        ProcessDragEvent(hits, leftButtonPointerEventData.position, leftButtonPointerEventData.pressPosition);
                    }
                }
                else
                {
                    var gameEvents = Service.Get<GameEvents>();
                    if( gameEvents != null)
                    {
                        ProcessHoldEvent(hits, leftButtonPointerEventData.position, gameEvents.RealTimeSinceStartup - pointerDownTime);
                    }
                }
            }

            if(scrollDelta)
            {
                // The zoom delta is the wheel's vertical scroll value as given, with no scaling.
                ProcessZoomEvent(hits, leftButtonPointerEventData.scrollDelta.y, leftButtonPointerEventData.position);
            }
        }

        /// <summary>
        /// Same measure as TouchState.DidPointerChangePosition, but uses the base module's
        /// pressPosition and position.
        /// </summary>
        private bool DidPointerChangePosition(PointerEventData eventData, float threshold)
        {
            var positionDeltaInches = (eventData.pressPosition - eventData.position).magnitude / Utilities.ScreenDpi;
            var didMove = positionDeltaInches > threshold;

            return didMove;
        }

        /// <summary>
        /// Drops presses outside the camera's pixel rect. Otherwise it sets the drag baseline and
        /// sends pointer down with the ground point.
        /// </summary>
        private void ProcessPointerDownEvent(RaycastHit[] hits, Vector2 screenPosition)
        {
            if(!IsPointOnScreen(screenPosition))
            {
                return;
            }

            // store the position 
            prevDragScreenPosition = screenPosition;

            var groundPosition = CalculateGroundPosition(screenPosition);

            var numHits = hits.Length;
            for(int iterHit = 0; iterHit < numHits; ++iterHit)
            {
                var hit = hits[iterHit];
                // Execute returns true when the object had a handler; only then is the shared
                // result read. Eaten stops delivery to farther hits, so an object in front can
                // shadow those behind it.
                if(ExecuteEvents.Execute<IGamePointerDownHandler>(hit.collider.gameObject, 
                    new GamePointerDownEventData(
                        eventSystem,
                        screenPosition,
                        groundPosition),
                        GameInputEvents.GamePointerDownEventHandler))
                {
                    if(GameInputEvents.OnGamePointerDownResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        private void ProcessPointerUpEvent(RaycastHit[] hits, Vector2 screenPosition)
        {
            if(hits == null)
            {
                return;
            }

            var groundPosition = CalculateGroundPosition(screenPosition);
            for(int iterHit = 0, numHits = hits.Length; iterHit < numHits; ++iterHit)
            {
                // The second argument is 0 here; the touch module passes the finger id in this
                // place.
                GamePointerUpEventData data = new GamePointerUpEventData(eventSystem, 0, screenPosition, groundPosition);
                var hit = hits[iterHit];
                if(ExecuteEvents.Execute<IGamePointerUpHandler>(hit.collider.gameObject, data, GameInputEvents.GamePointerUpEventHandler))
                {
                    if(GameInputEvents.OnGamePointerUpResult == Princess.Utils.EatResponse.Eaten)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each drag event spans from the last baseline to now: groundPressPosition is the ground
        /// point under prevDragScreenPosition, which then moves to the current point. Example: a
        /// baseline at x 100 and a current x of 120 give the ground step for those 20 pixels, and
        /// the next call starts from 120.
        /// </summary>
        private void ProcessDragEvent(RaycastHit[] hits, Vector2 screenPosition, Vector2 pressPosition)
        {
            // Suppressed while two fingers are down, which is the state pinch zoom handles.
            if(InMultitouch)
            {
                return;
            }

            var groundPosition = CalculateGroundPosition(screenPosition);
            var groundPressPosition = CalculateGroundPosition(prevDragScreenPosition);
 
            prevDragScreenPosition = screenPosition;

            var numHits = hits.Length;
            for(int iterHit = 0; iterHit < numHits; ++iterHit)
            {
                var hit = hits[iterHit];
                if(ExecuteEvents.Execute<IGameDragHandler>(hit.collider.gameObject, 
                        new GameDragEventData(
                            eventSystem, 
                            pressPosition,
                            screenPosition,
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
        /// With holdThreshold 0.25, a press held 0.4 seconds sends holdTime 0.15, and one held 0.2
        /// seconds sends nothing.
        /// </summary>
        private void ProcessHoldEvent(RaycastHit[] hits, Vector2 screenPosition, float holdTime)
        {
            if(InMultitouch)
            {
                return;
            }

            if( holdTime < holdThreshold)
            {
                return;
            }

            var groundPosition = CalculateGroundPosition(screenPosition);

            var numHits = hits.Length;
            for(int iterHit = 0; iterHit < numHits; ++iterHit)
            {
                var hit = hits[iterHit];
                if(ExecuteEvents.Execute<IGameHoldHandler>(hit.collider.gameObject, 
                    new GameHoldEventData(
                        eventSystem,
                        screenPosition,
                        holdTime - holdThreshold,
                        groundPosition),
                 GameInputEvents.GameHoldEventHandler) )
                {
                    if(GameInputEvents.OnGameHoldResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        private void ProcessZoomEvent(RaycastHit[] hits, float delta, Vector2 screenPosition)
        {
            // Only non-mobile positions are checked against the screen; touch zoom goes through
            // unchecked.
            if( !Application.isMobilePlatform && !IsPointOnScreen(screenPosition) )
            {
                return;
            }
            
            var numHits = hits.Length;
            for(int iterHit = 0; iterHit < numHits; ++iterHit)
            {
                var hit = hits[iterHit];
                if(ExecuteEvents.Execute<IGameZoomHandler>(hit.collider.gameObject, 
                    new GameZoomEventData(eventSystem, delta), GameInputEvents.GameZoomEventHandler) )
                {
                    if(GameInputEvents.OnGameZoomResult == Princess.Utils.EatResponse.Eaten)
                        break;
                }
            }
        }

        /// <summary>
        /// Bounds are inclusive at both ends, so an x equal to pixelWidth still counts as on
        /// screen. With no main camera, every point counts as off screen.
        /// </summary>
        private bool IsPointOnScreen(Vector2 screenPosition)
        {
            if(Camera.main == null)
            {
                return false;
            }

            if( screenPosition.x < 0 || screenPosition.y < 0 || screenPosition.x > Camera.main.pixelWidth || screenPosition.y > Camera.main.pixelHeight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Intersects the camera ray with the horizontal plane y = 0, using t = -origin.y /
        /// direction.y. A camera at y 10 with direction.y -0.5 gives t = 20, and origin + 20 *
        /// direction lands at y 0. Returns Vector3.zero when there is no main camera.
        /// </summary>
        private Vector3 CalculateGroundPosition(Vector3 screenPosition)
        {
            if(Camera.main == null)
            {
                return Vector3.zero;
            }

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
        /// Collects every collider on layerMask along the camera ray, up to the far-minus-near clip
        /// distance, then sorts the hits nearest first because RaycastAll returns them in no set
        /// order. Dispatch relies on this order so that Eaten stops at the front-most object. A
        /// missing camera gives an empty array.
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
                Array.Sort(hits, (RaycastHit r1, RaycastHit r2) => { return r1.distance.CompareTo(r2.distance); } );
            }
        }
    }
}
