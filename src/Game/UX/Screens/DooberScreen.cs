/*
 * Shows a short-lived popup for an earned reward, with an icon plus either "+amount" or the item's
 * title, and flies it to the HUD. A world doober is anchored to a temporary container object
 * placed at the source position, while a UI doober is placed directly at a screen position. After
 * loading, Collect runs after 1.5 seconds for world doobers and immediately for UI ones. Collect
 * removes the world anchor and, for special doobers, waits before FinishDooberCollect moves the
 * screen to the HUD layer. FinishDooberCollect then tweens the screen to the matching HUD button
 * and closes it on arrival.
 */
namespace Princess.Game.UX.Screens {
    using Game;
    using Game.Data;
    using Game.Events;
    using Game.World;
    using System;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;

    public class DooberScreen : WorldScreen {
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_doober";

        private const string ICON_TEXTURE = "icon";
        private const string ICON_ANIMATOR = "ui_doober_container";
        private const string AMOUNT_EARNED_TEXT = "doober_text";

        private const DepthLayer COLLECTION_LAYER = DepthLayer.HUD;

        private const string CONTAINER_PREFAB_PATH = "UI/Prefab/Doober/dooberContainer";
        /// <summary>
        /// Shared by every instance and loaded from Resources by the first world doober; later
        /// doobers reuse the cached prefab.
        /// </summary>
        private static GameObject dooberContainerPrefab = null;

        private string icon         = null;
        private string dooberUid    = null;
        private int amount        = 0;
        private float direction      = 0f;
        /// <summary>
        /// Temporary parent created in OnScreenLoaded for world doobers only; Collect destroys it,
        /// so it lives until collection starts.
        /// </summary>
        private GameObject containerTarget = null;
        /// <summary>
        /// Set only in FinishDooberCollect; it switches Layer from WORLD to the HUD collection
        /// layer.
        /// </summary>
        private bool startedCollecting      = false;

        private string targetName = null;
        private Vector3 targetPosition;

        private Vector2 uiPosition;

        private bool specialAnim = false;
        private bool uiDoober = false;

        private AudioManager audioManager;

        /// <summary>
        /// When uiDoober is true, the target must be a RectTransform or the cast throws. Its
        /// position is kept as the screen position used instead of a world container.
        /// </summary>
        public DooberScreen( Transform target, string icon, string dooberUid, float direction, bool specialAnim, bool uiDoober, int amount ) : base( PREFAB_PATH, target, false ) {
            this.targetName = target.name;
            this.targetPosition = target.position;
            this.icon = icon;
            this.dooberUid = dooberUid;
            this.direction = direction;
            this.specialAnim = specialAnim;
            this.amount = amount;
            this.uiDoober = uiDoober;

            if( uiDoober ) {
                RectTransform rect = (RectTransform)target;
                this.uiPosition = rect.position;
            }
        }

        /// <summary>
        /// Anchors to the scene object's InfoAttach point rather than to its own transform; this
        /// form never builds a UI doober.
        /// </summary>
        public DooberScreen( SceneObject target, string icon, string dooberUid, float direction, bool specialAnim, int amount ) : base( PREFAB_PATH, target, false ) {
            this.targetName = target.Name;
            this.targetPosition = target.ActiveObject.InfoAttach.position;
            this.icon = icon;
            this.dooberUid = dooberUid;
            this.direction = direction;
            this.specialAnim = specialAnim;
            this.amount = amount;
        }

        /// <summary>
        /// Builds a doober from a bare world position. The cast picks the Transform base
        /// constructor with no target, and name only labels the container object.
        /// </summary>
        public DooberScreen( Vector3 position, string name, string icon, string dooberUid, float direction, bool specialAnim, int amount ) : base( PREFAB_PATH, (Transform)null, false ) {
            this.targetName = name;
            this.targetPosition = position;
            this.icon = icon;
            this.dooberUid = dooberUid;
            this.direction = direction;
            this.specialAnim = specialAnim;
            this.amount = amount;
        }

        /// <summary>
        /// FinishDooberCollect reads this before setting startedCollecting, so at that moment it
        /// still reports WORLD as the layer being left.
        /// </summary>
        protected override DepthLayer Layer {
            get {
                return this.startedCollecting ? COLLECTION_LAYER : DepthLayer.WORLD;
            }
        }

        protected override bool LoadAsync {
            get {
                return true;
            }
        }

        public override string ScreenTypeName {
            get {
                return "DooberScreen";
            }
        }

        protected override void OnScreenLoaded() {
            Image icon = this.GetElement<Image>( DooberScreen.ICON_TEXTURE );
            if( icon != null ) {
                this.LoadIcon( icon, "UI/Textures/Icons/" + this.icon, true );
            }

            if( !this.uiDoober ) {
                audioManager = Service.Get<AudioManager>();
                // The container prefab is required; if it cannot be loaded, screen loading stops
                // with an exception.
                if( dooberContainerPrefab == null ) {
                    DooberScreen.dooberContainerPrefab = (GameObject)Resources.Load( DooberScreen.CONTAINER_PREFAB_PATH );
                    if( dooberContainerPrefab == null ) {
                        throw new InvalidOperationException( "Missing dooberContainer prefab" );
                    }
                }

                //secondary container
                this.containerTarget = new GameObject();
                this.containerTarget.name = String.Format( "Doober_{0}_{1}", this.targetName, this.icon );
                this.containerTarget.transform.position = this.targetPosition;
                // Direction becomes a yaw in degrees around the Y axis; pitch and roll stay zero.
                this.containerTarget.transform.rotation = Quaternion.Euler( 0, this.direction, 0 );

                GameObject dooberContainer = UnityEngine.Object.Instantiate( dooberContainerPrefab );
                // Passing false keeps the prefab's local offsets relative to the rotated container
                // instead of preserving its world position.
                dooberContainer.transform.SetParent( this.containerTarget.transform, false );
                dooberContainer.SetActive( true );

                // From here the screen follows the instantiated container instead of the original
                // target.
                this.SetTarget( dooberContainer.transform );

                GameObject iconAnimator = this.GetElement( ICON_ANIMATOR );
                Animator anim = iconAnimator.GetComponent<Animator>();

                // Special doobers play the container's special animation, set dooberType 2, show
                // the item title and use the speed-up sound. Others set dooberType 1 and show the
                // amount.
                if( this.specialAnim ) {
                    Animator mainAnim = dooberContainer.GetComponent<Animator>();
                    mainAnim.Play( "UI_dooberSpecialAnim" );
                    anim.SetInteger( "dooberType", 2 );
                    this.SetResourceText();

                    if( audioManager != null ) audioManager.PlaySound( "UI/SpeedUpCharacterResource", string.Empty );
                }
                else {
                    anim.SetInteger( "dooberType", 1 );
                    this.SetAmountText();

                    if( audioManager != null ) audioManager.PlaySound( "UI/Get/Doober", string.Empty );
                }
            }
            else {
                this.SetAmountText();
                // A UI doober is already in screen space, so it is dropped from per-frame position
                // updates and placed once at uiPosition.
                Service.Get<UXScreenUpdater>().Unregister( this );

                this.RefreshScreenPosition( this.uiPosition );
            }

            // Collection is scheduled only after the base load has run.
            base.OnScreenLoaded();
            if( !this.uiDoober ) {
                Service.Get<GameEvents>().StartTimedEvent( 1.5f, () => { this.Collect(); } );
            }
            else {
                this.Collect();
            }
        }

        /// <summary>
        /// Formats the amount with a plus sign: an amount of 25 gives "+25", and zero gives "+0".
        /// </summary>
        private void SetAmountText() {
            Text amountText = this.GetElement<Text>( DooberScreen.AMOUNT_EARNED_TEXT );
            amountText.text = String.Format( "+{0}", this.amount );
            amountText.gameObject.SetActive( true );
        }

        /// <summary>
        /// Shows "+" and the title of the item looked up by dooberUid. If the item is missing or is
        /// not a GameItem, the text element is left as the prefab has it.
        /// </summary>
        private void SetResourceText() {
            Text amountText = this.GetElement<Text>( DooberScreen.AMOUNT_EARNED_TEXT );
            var item = Service.Get<GameData>().GetItem( dooberUid );
            if( item != null ) {
                if( item is Game.Data.Items.GameItem gameItem ) {
                    amountText.text = String.Format( "+{0}", gameItem.Title );
                    amountText.gameObject.SetActive( true );
                }
            }
        }

        /// <summary>
        /// For world doobers, position tracking stops and the container is destroyed before the
        /// fly-out, so the tween starts from the screen's last position.
        /// </summary>
        public void Collect() {
            if( !this.uiDoober ) {
                // stop position updates and get rid of the container
                Service.Get<UXScreenUpdater>().Unregister( this );
                UnityEngine.Object.Destroy( this.containerTarget );
            }

            // Delay before actually doing the finish
            if( this.specialAnim ) {
                // The hold time comes from Cheats.RareDooberCollectDelay; non-special doobers
                // finish at once.
                Service.Get<GameEvents>().StartTimedEvent( Cheats.RareDooberCollectDelay, () => { FinishDooberCollect(); } );
            }
            else {
                FinishDooberCollect();
            }
        }

        private void FinishDooberCollect() {
            // This must run before startedCollecting is set, so that Layer still returns WORLD and
            // the move is WORLD to HUD. Swapping the two lines would pass the HUD layer as both
            // the old and the new layer.
            Service.Get<ScreenManager>().ChangeLayer( this, this.Layer, DooberScreen.COLLECTION_LAYER );
            this.startedCollecting = true;

            // Without a HUD screen, the doober flies to Vector3.zero and no completion reaches a
            // HUD, but the screen still closes.
            Vector3 buttonLocation = Vector3.zero;

            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if( hud != null ) {
                buttonLocation = hud.GetButtonPosition( this.dooberUid );
            }

            // Tweens the world position of Root with ease-in-out, using a duration argument of 1,
            // through the getter and setter lambdas. The completion callback tells the HUD which
            // uid landed and then closes this screen.
            AwesomeTweenVector3.Create( this.Root, buttonLocation, 1,
                AwesomeTweenVector3.Method.EaseInOut, () => this.Root.transform.position, ( val ) => this.Root.transform.position = val, () => {
                    if( hud != null ) {
                        hud.OnDooberFlyComplete( this.dooberUid );
                    }
                    this.Close();
                } );
        }
    }
}
