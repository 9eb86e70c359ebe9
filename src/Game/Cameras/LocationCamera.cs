/*
 * Drives a world camera that orbits a flat aim point on the ground at a smoothed zoom distance,
 * with a second object carrying the audio listener. Game events call FrameUpdate each frame, and
 * it runs the active state object in fixed steps. Each state moves AimTarget by dragging with
 * inertia, following an entity, gliding to a point, or framing a character between two UI anchors.
 * Each step's PostUpdate eases the zoom and places the listener, and the frame then moves the
 * harness and camera to match. Input methods (Drag, EndDrag, Zoom*, MoveTo) only change shared
 * fields such as velocity, zoomDistance and the active state.
 */
using System;
using UnityEngine;
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.DLC;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Debug = UnityEngine.Debug;
using GUI = Princess.Utils.GUI;
using Screen = UnityEngine.Screen;

namespace Princess.Game.Cameras
{
    public class LocationCamera : IDisposable, IDebugGUI
    {
        /// <summary>
        /// Base for the four camera states; each instance is built once and holds the owning camera
        /// so it can read and write that camera's private fields directly.
        /// </summary>
        private abstract class BaseCameraState
        {
            public abstract CameraState CameraState {get;}

            protected LocationCamera camera;

            public BaseCameraState(LocationCamera cam)
            {
                this.camera = cam;
            }

            public abstract void Update(float dt);

            /// <summary>
            /// Eases the shown zoom toward the requested one at a rate of dt*8, so a 1/15 s step
            /// covers about half the remaining gap.
            /// </summary>
            public virtual void PostUpdate(float dt)
            {
                this.camera.currentZoomDistance = Mathf.Lerp(this.camera.currentZoomDistance, this.camera.zoomDistance, dt * 8f);
                AdjustAudioListener();
            }

            /// <summary>
            /// Puts the listener over the aim point at a height of the max-Y value times the zoom
            /// fraction; with a max Y of 100 and zoom at 40% it sits at y=40.
            /// </summary>
            private void AdjustAudioListener()
            {
                if(camera.audioListener != null)
                {
                    camera.SetAudioListenerMaxY();
                    camera.audioListener.transform.position = new Vector3(camera.AimTarget.x, camera.locationCameraAudioListenerMaxY * camera.currentZoomPercentage, camera.AimTarget.z);
                }
            }
        }

        /// <summary>
        /// Handles free panning: finger drags move the aim point directly, and after release the
        /// stored velocity carries it on with friction or auto-pan.
        /// </summary>
        private class CameraDefaultState : BaseCameraState
        {
            public CameraDefaultState(LocationCamera cam) : base(cam){}

            public override CameraState CameraState
            {
                get
                {
                    return CameraState.Default;
                }
            }

            public override void Update(float dt)
            {
                // While a finger is dragging, inertia forces are dropped and the aim point is kept
                // inside the location.
                if (camera.IsDragging)
                {
                    camera.acceleration = Vector3.zero;

                    Location loc = Service.Get<Location>();
                    if(loc != null)
                    {
                        camera.AimTarget = loc.LimitPositionXZ(camera.AimTarget);
                    }
                }
                else
                {
                    // Re-enables dragging, which the follow state turns off.
                    camera.canDrag = true;

                    // Apply Forces
                    if (camera.acceleration.sqrMagnitude > 0.0001f)
                    {
                        camera.velocity += camera.acceleration * dt;
                    }
    
                    //Apply accelerating one time
                    camera.acceleration = Vector3.zero;
    
                    // Pan
                    bool shouldApplyFriction = true;
                    // Auto-pan steers toward the ground point under the held screen position and
                    // also drags the entity being edited there.
                    if (camera.AutoPanning)
                    {
                        Vector3 groundPosition;
                        float groundDistance = 0f;
                        Utilities.ScreenPointToGroundPlane(camera.MainCamera, camera.AutoPanScreenPosition, out groundPosition, out groundDistance);

                        // Move Entity
                        EntityPlacementModule entityPlacementModule = Service.Get<GamePlayer>().EditTarget.GetModule<EntityPlacementModule>();
                        if (entityPlacementModule != null)
                        {
                            entityPlacementModule.UserDrag(camera.AutoPanScreenPosition, groundPosition);
                        }

                        Vector3 panDirection = groundPosition - camera.AimTarget;

                        // Pan Acceleration
                        camera.velocity += panDirection.normalized * Cheats.CameraAutoPanAcceleration * Cheats.CameraAutoPanMaxSpeed * dt;

                        // Pan Deceleration
                        camera.velocity = Vector3.ClampMagnitude(camera.velocity, Cheats.CameraAutoPanMaxSpeed * (panDirection.magnitude * 0.01f));

                        // Auto-pan sets its own speed each step, so friction is skipped.
                        shouldApplyFriction = false;
                    }
    
                    ApplyVelocity(dt);
    
                    if (shouldApplyFriction)
                    {
                        // Friction is queued as acceleration opposite the velocity and is applied
                        // at the start of the next step, then cleared.
                        camera.addForce(camera.velocity * -Cheats.LocationCameraPanFriction);
                    }

                    Debug.DrawRay(camera.AimTarget, camera.velocity, Color.green);
                }
            }

            /// <summary>
            /// Moves the aim point by velocity*dt; below a squared speed of 0.0001 the camera is
            /// treated as still and nothing moves.
            /// </summary>
            private void ApplyVelocity(float dt)
            {
                if(camera.velocity.sqrMagnitude <= 0.0001f)
                {
                    return;
                }

                Vector3 newPosition = camera.AimTarget + camera.velocity * dt;
                camera.AimTarget = newPosition;

                Location loc = Service.Get<Location>();
                if (loc == null)
                {
                    return;
                }

                float newX = 0f;
                float newZ = 0f;
                // When the limiter reports the point was outside, the velocity components are
                // scaled by the two factors it returns, the step is replayed from the limited
                // point, and the result is clamped again.
                if (!loc.LimitPositionXZ(ref newPosition, out newX, out newZ))
                {
                    return;
                }

                camera.velocity.x *= newZ;
                camera.velocity.z *= newX;

                camera.AimTarget = newPosition + camera.velocity * dt;
                camera.AimTarget = loc.LimitPositionXZ(camera.AimTarget);

                Debug.DrawRay(camera.AimTarget, camera.velocity, Color.blue, 3f);
            }
        }

        /// <summary>
        /// Keeps the aim point easing toward the followed entity's footprint center and drops back
        /// to the default state if the entity or its scene objects are gone.
        /// </summary>
        private class CameraFollowTargetState : BaseCameraState
        {
            public CameraFollowTargetState(LocationCamera cam) : base(cam){}

            public override CameraState CameraState
            {
                get
                {
                    return CameraState.FollowTarget;
                }
            }

            public override void Update(float dt)
            {
                if(camera.FollowTarget == null)
                {
                    Log.Warning("FollowTarget was null! Clearing camera tracking.");
                    camera.SetCameraState(CameraState.Default);
                }
                else if(camera.FollowTarget.UnityObject == null || camera.FollowTarget.SceneObject == null ||camera.FollowTarget.SceneObject.RootObject == null)
                {
                    Log.Warning("FollowTarget gameObject was null! Clearing camera tracking.");
                    camera.FollowTarget.ClearCameraTrack();
                    camera.SetCameraState(CameraState.Default);
                }
                else
                {
                    // Dragging stays off while following; Drag clears the follow, but canDrag only
                    // becomes true on the default state's next update, so that drag call itself
                    // does not pan.
                    camera.canDrag = false;
                    // A lerp factor of dt*2 closes about 13% of the gap in a 1/15 s step, giving a
                    // trailing follow.
                    camera.AimTarget = Vector3.Lerp(camera.AimTarget, camera.FollowTarget.Position + camera.FollowTarget.FootprintCenter, dt * 2f);
                }
            }
        }

        /// <summary>
        /// Glides the aim point to moveToPosition and returns to the default state on arrival or
        /// when the user starts dragging.
        /// </summary>
        private class CameraMovingToState : BaseCameraState
        {
            public CameraMovingToState(LocationCamera cam) : base(cam){}

            public override CameraState CameraState
            {
                get
                {
                    return CameraState.MovingTo;
                }
            }

            public override void Update(float dt)
            {
                camera.AimTarget = Vector3.Lerp(camera.AimTarget, camera.moveToPosition, dt * 2f);

                // Snaps once within 0.1 units, since the lerp alone only approaches the target and
                // never reaches it.
                if((Vector3.Distance(camera.AimTarget, camera.moveToPosition) <= 0.1f || camera.IsDragging))
                {
                    camera.AimTarget = camera.moveToPosition;
                    camera.SetCameraState(CameraState.Default);
                }
            }
        }

        /// <summary>
        /// Frames a character for UI: the aim point is offset from the character position by the
        /// ground-plane vector between two UI anchor points.
        /// </summary>
        private class CameraUIMoveAndZoomState : BaseCameraState
        {
            public CameraUIMoveAndZoomState(LocationCamera cam) : base(cam){}

            public override CameraState CameraState
            {
                get
                {
                    return CameraState.UIMoveAndZoom;
                }
            }

            public override void Update(float dt)
            {
                UXCamera uxCamera = Service.Get<UXCamera>();
                // The anchors are UI-space world positions, so they go through the UI camera to
                // screen space and then through the main camera onto the ground.
                Vector3 p1 = uxCamera.UICamera.WorldToScreenPoint(camera.screenPositionOne);
                Vector3 point1 = Utilities.ScreenPointToGroundPlane(camera.MainCamera, p1);

                Vector3 p2 = uxCamera.UICamera.WorldToScreenPoint(camera.screenPositionTwo);
                Vector3 point2 = Utilities.ScreenPointToGroundPlane(camera.MainCamera, p2);

                Vector3 diff = point2 - point1;
                camera.AimTarget = Vector3.Lerp(camera.AimTarget, camera.characterPosition + diff, dt * Cheats.LocationCameraUICharacterMovementSpeed);
            }

            /// <summary>
            /// Same as the base step but eases zoom at the UI-specific speed instead of dt*8.
            /// </summary>
            public override void PostUpdate(float dt)
            {
                float targetZoom = camera.zoomDistance;
                camera.currentZoomDistance = Mathf.Lerp(camera.currentZoomDistance, targetZoom, dt * Cheats.LocationCameraUICharacterZoomSpeed);
                AdjustAudioListener();
            }

            private void AdjustAudioListener()
            {
                if(camera.audioListener != null)
                {
                   camera.SetAudioListenerMaxY();
                   camera.audioListener.transform.position = new Vector3(camera.AimTarget.x, camera.locationCameraAudioListenerMaxY * camera.currentZoomPercentage, camera.AimTarget.z);
                }
            }
        }

        #region Fields

        /// <summary>
        /// Child transform holding the Camera component; set in Initialize, and SetClipPlanes
        /// throws while it is null.
        /// </summary>
        private Transform cameraTransform;
        /// <summary>
        /// Root object found or instantiated by the constructor; FrameUpdate places it at AimTarget
        /// and Dispose destroys it.
        /// </summary>
        private GameObject harness;
        private GameObject audioListener;
        private Vector3 moveToPosition;
        private int editModeHandler;
        /// <summary>
        /// Zoom distance actually shown, eased each step toward zoomDistance; zoomDistance is the
        /// requested value set by the zoom methods.
        /// </summary>
        private float currentZoomDistance;
        private BaseCameraState activeState;
        /// <summary>
        /// Indexed by the numeric value of CameraState, so this array's order has to match that
        /// enum.
        /// </summary>
        private BaseCameraState[] stateInstances;
        private Vector3 screenPositionOne;
        private Vector3 screenPositionTwo;
        private Vector3 characterPosition;
        /// <summary>
        /// Zoom distance restored by EndCharacterMoveAndZoom.
        /// </summary>
        private float startingZoomValue;
        private int gameDataReadyHandlerRemovalKey;
        /// <summary>
        /// Time of the last Pan call; EndDrag uses it to decide whether to keep the fling velocity.
        /// </summary>
        private float lastPanTime;
        private float zoomDistance;
        private Vector3 aimTarget;
        private Entity followTarget;
        private Vector3 velocity;
        /// <summary>
        /// Forces summed by addForce since the last default-state step; that step applies them once
        /// and resets them to zero.
        /// </summary>
        private Vector3 acceleration;
        private bool canDrag = true;
        /// <summary>
        /// Listener height at full zoom-out; SetAudioListenerMaxY may replace this starting value
        /// each step.
        /// </summary>
        private float locationCameraAudioListenerMaxY = 100f;

        public ViewBounds ViewBounds = new ViewBounds();

        #endregion

        /// <summary>
        /// Setup order matters: the input service must exist, Initialize must run before
        /// SetClipPlanes, and the state array must exist before the default state is chosen.
        /// </summary>
        public LocationCamera(Vector3 aimTarget, float distFromTarget, float fov)
        {
            // Load Prefab

            if(!Service.IsSet<UserInput.UserInputManager>())
            {
               throw new NotSupportedException("LocationCamera requires UserInputManager service be setup before the constructor is called.");
            }

            if(Service.Get<UserInput.UserInputManager>().MaxFingers > 2)
            {
               throw new NotSupportedException("LocationCamera assumes a maximum of two touches");
            }

            // Reuses a harness already in the scene by name, so a camera built again attaches to
            // it instead of adding another.
            this.harness = GameObject.Find("LocationCamera");
            // If already exists, use it
            if (this.harness == null)
            {
                var cameraHarness = Service.Get<AssetManager>().LoadLocalAsset<GameObject>("Cameras/LocationCamera");
                this.harness = GameObject.Instantiate(cameraHarness, aimTarget, Quaternion.Euler(ROTATION));
                this.harness.name = "LocationCamera";
            }
            else
            {
                this.harness.transform.rotation = Quaternion.Euler(ROTATION);
            }
            this.harness.SetActive(true);

            // A listener found by name elsewhere in the scene is used as is; only a newly created
            // one is parented to the harness.
            this.audioListener = GameObject.Find("AudioListener");
            if(audioListener == null)
            {
                this.audioListener = new GameObject("AudioListener");
                this.audioListener.AddComponent<AudioListener>();
                this.audioListener.transform.SetParent(this.harness.transform);
                this.audioListener.transform.localPosition = Vector3.zero;
            }

            Initialize(aimTarget, distFromTarget, fov);


            // Fires once: the handler removes itself, then reads zoom limits from game data.
            gameDataReadyHandlerRemovalKey = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_GAME_DATA_READY, delegate(object[] args)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameDataReadyHandlerRemovalKey);
                InitializeCamaraZoomDistances();
            }
            );


            if (Service.IsSet<GameEvents>())
            {
                Service.Get<GameEvents>().FrameUpdate += FrameUpdate;
                
                 editModeHandler = Service.Get<GameEvents>().AddEventHandler(GameEventType.EDIT_MODE, editModeEvent);
            }

            // Near is half the minimum zoom and far is 1.9 times the maximum, from the limits at
            // this moment; with 300 and 1500 that gives 150 and 2850.
            SetClipPlanes((Cheats.LocationCameraMinZoomDistance * 0.5f), Cheats.LocationCameraMaxZoomDistance * 1.9f);

            if(stateInstances == null)
            {
                stateInstances = new BaseCameraState[]
                {
                    new CameraDefaultState(this),
                    new CameraFollowTargetState(this),
                    new CameraMovingToState(this),
                    new CameraUIMoveAndZoomState(this)
                };
            }

            this.activeState = this.GetStateInstance(CameraState.Default);
        }

        public static readonly Vector3 ROTATION = new Vector3(30f, 45f, 0f);

        string IDebugGUI.DisplayName
        {
            get
            {
                return "Camera";
            }
        }

        void IDebugGUI.DrawGUI()
        {
            GUI.DebugGUI.Field("CameraState", this.activeState.CameraState.ToString());
            GUI.DebugGUI.Field("AimTarget", this.AimTarget);
            GUI.DebugGUI.Field("MoveToPosition", this.moveToPosition);

            if(this.FollowTarget != null)
            {
                GUI.DebugGUI.Field("FollowTarget", this.FollowTarget.Item.Uid);
                GUI.DebugGUI.Field("FollowTarget Location", this.FollowTarget.Transform.position);
            }

            GUI.DebugGUI.Field("CharacterPosition", this.characterPosition);
            GUI.DebugGUI.Field("ScreenPositionOne", this.screenPositionOne);
            GUI.DebugGUI.Field("ScreenPositionTwo", this.screenPositionTwo);
            GUI.DebugGUI.ToggleField("AutoPanning", AutoPanning);
            GUI.DebugGUI.Field("AutoPanScreenPosition", AutoPanScreenPosition);
            GUI.DebugGUI.Field("Velocity", this.velocity);
            GUI.DebugGUI.Field("Speed", this.velocity.magnitude);
            GUI.DebugGUI.Field("Acceleration", this.acceleration);
            GUI.DebugGUI.ToggleField("Can Drag", this.canDrag);
            GUI.DebugGUI.ToggleField("Dragging", this.IsDragging);
            GUI.DebugGUI.Field("Zoom Distance", this.ZoomDistance);
            
        }

        private readonly float ZERO_PAN_VELOCITY_YIME_THRESHOLD = 0.1f;

        #region Properties

        public bool IsDragging
        {
            get; private set;
        }

        /// <summary>
        /// Maps the shown zoom distance onto the min–max range as a fraction, not clamped; with
        /// limits 300 and 1500, a distance of 900 gives 0.5. If the range is empty or inverted it
        /// returns 0.
        /// </summary>
        private float currentZoomPercentage
        {
            get
            {
                if(Cheats.LocationCameraMaxZoomDistance - Cheats.LocationCameraMinZoomDistance <= 0f)
                {
                    return 0f;
                }
                return (this.currentZoomDistance - Cheats.LocationCameraMinZoomDistance) / (Cheats.LocationCameraMaxZoomDistance - Cheats.LocationCameraMinZoomDistance);
            }
        }

        public float ZoomPercentage()
        {
            return this.currentZoomPercentage;
        }

        public float ZoomDistance
        {
            get { return this.zoomDistance; }
        }

        public float FieldOfView
        {
            get
            {
                // Returns 10 when no camera has been set up.
                return this.MainCamera != null ? this.MainCamera.fieldOfView : 10f;
            }

            set
            {
                this.MainCamera.fieldOfView = value;
            }
        }

        public Vector3 AimTarget
        {
            get
            {
                return this.aimTarget;
            }

            private set
            {
                // The aim point always lies on the ground plane; any Y given is replaced by 0.
                this.aimTarget = new Vector3(value.x, 0f, value.z);
            }
        }

        public Vector3 Velocity
        {
            get
            {
                return this.velocity;
            }
        }

        public Entity FollowTarget
        {
            get
            {
                return this.followTarget;
            }

            // The state switch comes before the field is set, and any drag in progress is
            // cancelled.
            set
            {
                if (value != null)
                {
                    this.SetCameraState(CameraState.FollowTarget);
                }
                else
                {
                    this.SetCameraState(CameraState.Default);
                }

                this.followTarget = value;
                this.IsDragging = false;
            }
        }

        public bool RenderWorld
        {
            get
            {
                return this.MainCamera.enabled;
            }

            set
            {
                this.MainCamera.enabled = value;
            }
        }
        #endregion

        #region private functions

        /// <summary>
        /// A Cheats value other than 200 takes priority; at 200 the game data constant is used, and
        /// if that item is missing the previous height stays.
        /// </summary>
        private void SetAudioListenerMaxY()
        {
            if(Cheats.LocationCameraAudioMaxY != 200f)
            {
                locationCameraAudioListenerMaxY = Cheats.LocationCameraAudioMaxY;
            }
            else
            {
                ConstantItem item = null;
                Service.Get<GameData>().TryGetItem("AUDIO_LISTENER_MAX_Y", out item);
                if(item != null)
                {
                    locationCameraAudioListenerMaxY = item.FloatValue;
                }
            }
        }

        /// <summary>
        /// Casts the enum to an array index; negative values fall back to the default state at
        /// index 0.
        /// </summary>
        private BaseCameraState GetStateInstance(CameraState stateValue)
        {
            int index = (int)stateValue;
            if (index >= 0)
            {
                return this.stateInstances[index];
            }

            return this.stateInstances[0];
        }

        private void SetCameraState(CameraState state)
        {
            this.activeState = this.GetStateInstance(state);
        }

        /// <summary>
        /// The child named EventCollider is kept one unit beyond the near plane so it stays inside
        /// the visible range.
        /// </summary>
        private void SetClipPlanes(float near, float far)
        {
            this.MainCamera.farClipPlane = far;
            this.MainCamera.nearClipPlane = near;

            if(this.cameraTransform == null)
            {
                throw new InvalidOperationException("Must call LocationCamera.Initialize before setting clip planes");
            }

            // must also adjust the event collider
            Transform eventColliderTransform = this.cameraTransform.FindChild("EventCollider");
            if (eventColliderTransform != null)
            {
                eventColliderTransform.localPosition = new Vector3(0, 0, near + 1);
            }
        }

        private void editModeEvent(object[] data)
        {
            this.AutoPanning = false;
        }

        /// <summary>
        /// Turns auto-pan on when the dragged entity is at least a quarter of the screen height
        /// from the center; on 1920x1080 that is 270 px from (960,540).
        /// </summary>
        public void EditEntityMove(Vector2 screenPosition, Vector3 groundPosition)
        {
            Vector2 screenCenter = new Vector2(Screen.width / 2, Screen.height / 2);
            float borderConstant = Screen.height * 0.25f;

            this.AutoPanning = (screenPosition - screenCenter).magnitude >= borderConstant;
            this.AutoPanScreenPosition = screenPosition;
        }

        public bool AutoPanning { get; set; }
        public Vector3 AutoPanScreenPosition { get; set; }

        #endregion

        #region INTERNAL functions

        /// <summary>
        /// Places the harness at the aim point and pulls the camera back along its own forward axis
        /// by distFromTarget; this is also where MainCamera is set.
        /// </summary>
        public void Initialize(Vector3 aimTarget, float distFromTarget, float fov)
        {
            if (this.harness == null)
            {
                Log.Error("Camera is not instantiated yet");
                return;
            }

            this.AimTarget = aimTarget;
            this.zoomDistance = distFromTarget;
            this.currentZoomDistance = distFromTarget;
            
            // Position the camera (setup to zoom and orbit)
            this.harness.transform.localPosition = this.AimTarget;
            this.cameraTransform = this.harness.transform.FindChild("Camera");
            this.cameraTransform.transform.localPosition = Vector3.zero;
            this.cameraTransform.Translate(Vector3.forward * -distFromTarget);

            // Camera settings
            this.MainCamera = this.cameraTransform.GetComponent<Camera>();
            this.MainCamera.fieldOfView = fov;

            this.UpdateViewBounds();
        }
        #endregion

        /// <summary>
        /// A zero constant is treated as missing and replaced by a built-in limit, for both the
        /// normal and the Epic zoom ranges.
        /// </summary>
        void InitializeCamaraZoomDistances()
        {
            GameData data = Service.Get<GameData>();

            Cheats.LocationCameraMinZoomDistance = data.GetConstantItemFloat("CAMERA_MIN_ZOOM");
            if (Cheats.LocationCameraMinZoomDistance == 0)
            {
                Cheats.LocationCameraMinZoomDistance = 300f;
            }
            
            Cheats.LocationCameraMaxZoomDistance = data.GetConstantItemFloat("CAMERA_MAX_ZOOM");
            if (Cheats.LocationCameraMaxZoomDistance == 0)
            {
                Cheats.LocationCameraMaxZoomDistance = 1500f;
            }

            Cheats.LocationCameraEpicMinZoomDistance = data.GetConstantItemFloat("CAMERA_MOMENT_MIN_ZOOM");
            if (Cheats.LocationCameraEpicMinZoomDistance == 0)
            {
                Cheats.LocationCameraEpicMinZoomDistance = 250f;
            }

            Cheats.LocationCameraEpicMaxZoomDistance = data.GetConstantItemFloat("CAMERA_MOMENT_MAX_ZOOM");
            if (Cheats.LocationCameraEpicMaxZoomDistance == 0)
            {
                Cheats.LocationCameraEpicMaxZoomDistance = 500f;
            }
        }

        #region virtual functions
        
        public virtual Vector3 WorldToScreenPoint(Vector3 position)
        {
            return this.MainCamera.WorldToScreenPoint(position);
        }
        #endregion

        #region inherited IDisposable functions

        public Camera MainCamera
        {
            get; private set;
        }


        /// <summary>
        /// Unhooks the edit-mode and frame events before destroying the harness, so FrameUpdate no
        /// longer runs against destroyed objects.
        /// </summary>
        public void Dispose()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                gameEvents.RemoveEventHandler(GameEventType.EDIT_MODE, this.editModeHandler);
                gameEvents.FrameUpdate -= FrameUpdate;
            }

            // Destroy our game object
            GameObject.DestroyImmediate(this.harness);

            this.SetCameraState(CameraState.Default);
        }
        #endregion

        #region Functions

        private void addForce(Vector3 force)
        {
            this.acceleration += force;
        }

        /// <summary>
        /// Only ever zooms out: with limits 300 and 1500, 0.5 targets 900, which applies if the
        /// shown distance is 600 but is ignored at 1000.
        /// </summary>
        public void ZoomOut(float percentZoom)
        {
            float camDelta = Cheats.LocationCameraMaxZoomDistance - Cheats.LocationCameraMinZoomDistance;
            float zoomDistanceTarget = Cheats.LocationCameraMinZoomDistance + percentZoom * camDelta;

            if(this.currentZoomDistance < zoomDistanceTarget)
            {
                this.zoomDistance = Mathf.Clamp(zoomDistanceTarget, Cheats.LocationCameraMinZoomDistance, Cheats.LocationCameraMaxZoomDistance);
            }
        }

        /// <summary>
        /// Maps 0..1 onto the normal zoom range, so 0.25 with limits 300 and 1500 gives 600; values
        /// outside 0..1 are clamped to the limits.
        /// </summary>
        public void ZoomBy(float percentZoom)
        {
            float camDelta = Cheats.LocationCameraMaxZoomDistance - Cheats.LocationCameraMinZoomDistance;
            float zoomDistanceTarget = Cheats.LocationCameraMinZoomDistance + percentZoom * camDelta;
            this.zoomDistance = Mathf.Clamp(zoomDistanceTarget, Cheats.LocationCameraMinZoomDistance, Cheats.LocationCameraMaxZoomDistance);
            
        }

        /// <summary>
        /// Same mapping as ZoomBy but over the Epic range; with 250 and 500, 0.4 gives 350.
        /// </summary>
        public void ExteriorDefaultZoomTo(float percentZoom)
        {
            float epicDelta = Cheats.LocationCameraEpicMaxZoomDistance - Cheats.LocationCameraEpicMinZoomDistance;
            float zoomDistanceTarget = Cheats.LocationCameraEpicMinZoomDistance + percentZoom * epicDelta;
            this.zoomDistance = Mathf.Clamp(zoomDistanceTarget, Cheats.LocationCameraEpicMinZoomDistance, Cheats.LocationCameraEpicMaxZoomDistance);
        }

        public void ZoomToValue(float zoomValue)
        {
            this.zoomDistance = Mathf.Clamp(zoomValue, Cheats.LocationCameraMinZoomDistance, Cheats.LocationCameraMaxZoomDistance);

        }

        public void ZoomToPercent(float percentZoom)
        {
            float camDelta = Cheats.LocationCameraMaxZoomDistance - Cheats.LocationCameraMinZoomDistance;
            float zoomDistanceTarget = Cheats.LocationCameraMinZoomDistance + camDelta * percentZoom;
            this.zoomDistance = Mathf.Clamp(zoomDistanceTarget, Cheats.LocationCameraMinZoomDistance, Cheats.LocationCameraMaxZoomDistance);

        }

        /// <summary>
        /// Positive delta moves closer: delta 10 lowers the requested distance by 20, then clamps
        /// it to the limits.
        /// </summary>
        public void Zoom(float delta)
        {
            const float ScaleFactor = 2.0f;
            this.zoomDistance -= delta * ScaleFactor;
            this.zoomDistance = Mathf.Clamp(this.zoomDistance, Cheats.LocationCameraMinZoomDistance, Cheats.LocationCameraMaxZoomDistance);

            // if panning, cancel the pan out animation, we done with it now
            if(this.IsDragging)
            {
                this.velocity = Vector3.zero;
            }
        }

        private bool IsTutorialComplete()
        {
            var playerData = Service.Get<PlayerData>();
            if (playerData != null)
            {
                // Returns true when the "tutorial_complete" scalar is zero, and true when there is
                // no player data.
                return playerData.GetScalar("tutorial_complete", null) == 0;
            }
            return true;
        }

        /// <summary>
        /// When IsTutorialComplete returns true, any follow or glide is cancelled first; the pan
        /// only happens if dragging is enabled.
        /// </summary>
        public void Drag(Vector3 delta)
        {
            if(IsTutorialComplete())
            {
                this.FollowTarget = null;

                if(this.activeState.CameraState != CameraState.Default)
                {
                    this.SetCameraState(CameraState.Default);
                }
            }

            if (!this.canDrag)
            {
                return;
            }

            this.Pan(delta);
            this.IsDragging = true;
        }

        /// <summary>
        /// If the finger was still for 0.1 s or more before release, velocity is zeroed so the
        /// camera does not fling; a quicker release keeps it for inertia.
        /// </summary>
        public void EndDrag()
        {
            if (IsDragging)
            {
                float timeSinceLastPan = Time.time - this.lastPanTime;
                if (timeSinceLastPan >= this.ZERO_PAN_VELOCITY_YIME_THRESHOLD)
                {
                    this.velocity = Vector3.zero;
                }
            }

            this.IsDragging = false;
        }

        /// <summary>
        /// Moves by the drag delta and, for moves of at least one unit, sets velocity to the delta
        /// per unscaled second, capped at 1000; a delta of 5 over 0.02 s gives 250.
        /// </summary>
        private void Pan(Vector3 delta)
        {
            this.AimTarget += delta;

            Vector3 tempVelocity = delta;
            if(tempVelocity.magnitude >= 1)
            {
                tempVelocity /= Time.unscaledDeltaTime;
                this.velocity = Vector3.Lerp(this.velocity, tempVelocity, 1f);
                this.velocity = Vector3.ClampMagnitude(this.velocity, 1000f);
            }

            this.lastPanTime = Time.time;

        }

        /// <summary>
        /// Y is zeroed because the aim point is kept on the ground plane.
        /// </summary>
        public void MoveTo(Vector3 position)
        {
            this.SetCameraState(CameraState.MovingTo);
            this.moveToPosition = position;
            this.moveToPosition.y = 0f;
        }

        public void MoveUp(Vector3 position)
        {
            this.SetCameraState(CameraState.MovingTo);
           
            this.moveToPosition.z = 0f;
            this.moveToPosition.y = 0f; // disable Y.
        }

        /// <summary>
        /// Keeps the current zoom distance for EndCharacterMoveAndZoom only when its floor differs
        /// from the requested distance; otherwise the stored value stays as it was.
        /// </summary>
        public void SetupUICharacterMoveAndZoom(Vector3 screenPositionOne, Vector3 screenPositionTwo, Vector3 characterPosition, float distance = 350f)
        {
            this.characterPosition = characterPosition;
            this.screenPositionOne = screenPositionOne;
            this.screenPositionTwo = screenPositionTwo;

            if(Math.Floor(this.currentZoomDistance) != Math.Floor(distance))
            {
                this.startingZoomValue = this.currentZoomDistance;
            }
            
            this.zoomDistance = distance;
            this.SetCameraState(CameraState.UIMoveAndZoom);
        }

        public void EndCharacterMoveAndZoom()
        {
            this.zoomDistance = this.startingZoomValue;            
            this.SetCameraState(CameraState.Default);
        }

        /// <summary>
        /// Recomputes the visible bounds from the camera with a 10% border; FrameUpdate calls it
        /// after every move.
        /// </summary>
        public void UpdateViewBounds()
        {
            const float BorderPercent = 0.1f;
            this.ViewBounds.Set(this.MainCamera, BorderPercent);
        }

        #endregion

        #region Frame Update

        /// <summary>
        /// Splits the frame into steps of at most 1/15 s so easing and friction behave the same at
        /// any frame rate; dt=0.1 runs one step of 0.0667 and one of 0.0333.
        /// </summary>
        public void FrameUpdate(float dt)
        {
            const float FixedUpdateFrequency = 1.0f / 15.0f;  

            float deltaTime = dt;
            while (deltaTime > 0f)
            {
                // hardcode fixed timestep at 15 fps
                float time = Mathf.Min(deltaTime, FixedUpdateFrequency);
                this.activeState.Update(time);
                this.activeState.PostUpdate(time);
                deltaTime -= FixedUpdateFrequency;
            }

            // The harness sits at the aim point, and the camera is pulled back along its forward
            // axis by the shown zoom distance.
            this.harness.transform.position = this.AimTarget;
            this.cameraTransform.position = this.AimTarget + this.cameraTransform.forward * -this.currentZoomDistance;


            // Tilts further as the camera zooms out, by the extra angle times the zoom fraction
            // squared; at 50% zoom a quarter of that angle is added to the base 30°.
            this.harness.transform.eulerAngles = ROTATION + new Vector3(Cheats.AdditiveCameraAngleAtMaxZoom * this.currentZoomPercentage * this.currentZoomPercentage, 0f, 0f);

            this.UpdateViewBounds();
        }


        #endregion

        #region "CLICK AND HOLD" logic

        public void AbortDrag()
        {
            this.EndDrag();
        }

        #region HELPER FUNCTIONS

        /// <summary>
        /// Edges count as on screen; bounds are the camera's pixel size.
        /// </summary>
        public bool IsPointOnScreen(Vector2 screenPosition)
        {
            bool isOnScreen = screenPosition.x >= 0.0f
                && screenPosition.y >= 0.0f
                && screenPosition.x <= this.MainCamera.pixelWidth
                && screenPosition.y <= this.MainCamera.pixelHeight;
            return isOnScreen;
        }

        /// <summary>
        /// Same test widened by size on each side, so an object of that size partly off screen
        /// still counts as on screen.
        /// </summary>
        public static bool IsPointOnScreen(Vector2 screenPosition, Vector2 size, Camera unityCamera)
        {
            bool isOnScreen = screenPosition.x >= -size.x
                && screenPosition.y >= -size.y
                && screenPosition.x <= (unityCamera.pixelWidth + size.x)
                && screenPosition.y <= (unityCamera.pixelHeight + size.y);
            return isOnScreen;
        }


      #endregion

      #endregion
    }
}
