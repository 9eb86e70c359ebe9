/*
 * Darkens the screen except one rectangle, the mask, placed over either a RectTransform on another
 * screen or an entity's bounds in screen coordinates, and resizes four shroud rectangles around
 * it. SetTargets stores the mask position, size and pivot, and once the prefab is loaded ApplyMask
 * moves the mask and sizes the shrouds. An Update handler on GameEvents.FrameUpdate calls
 * SetTargets again each frame with the current target so the mask follows it, and unsubscribes
 * itself when there is no target or the screen is hidden. Visibility mirrors the target screen
 * through its VisibleEvent, or is on while an entity is targeted.
 */
using UnityEngine;
using Fabric;
using Princess.Utils;
using UnityEngine.UI;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.UX.Elements;

namespace Princess.Game.UX.Screens
{
    public class InputShroudScreen : ScreenBase
    {
        private const string PREFAB_PATH = "UI/Prefab/tutorial/ui_input_shroud";
        
        private Image mask;
        /// <summary>
        /// Centre pivot until a RectTransform target supplies its own; entity targets reset it to
        /// the centre each time.
        /// </summary>
        private Vector2 MaskPivot = new Vector2(.5f, .5f);
        private Vector2 MaskPosition;
        private Vector2 MaskSize;

        /// <summary>
        /// At most one of TargetScreen and TargetEntity is set: SetTargetScreen clears the entity
        /// and SetTargetEntity clears the screen.
        /// </summary>
        private ScreenBase TargetScreen;
        private Entity TargetEntity;
        private RectTransform Target;
        /// <summary>
        /// Keeps Update subscribed at most once, since StartFrameUpdate runs on every SetTargets
        /// call, including those Update makes each frame.
        /// </summary>
        private bool frameUpdateRegistered;

        /// <summary>
        /// Mask size recorded on the first measurement of the current entity; zero means nothing
        /// recorded yet.
        /// </summary>
        private Vector2 originalEntityMaskSize;

        /// <summary>
        /// Slot order matters: ApplyMask gives slots 0 to 3 different strips around the mask.
        /// </summary>
        private string[] shroudNames = new string[] { "shroud_0", "shroud_1", "shroud_2", "shroud_3", };
        private RectTransform[] shrouds = new RectTransform[4];

        public InputShroudScreen()
            : base(PREFAB_PATH, true)
        {
            // Subscribes before the prefab loads; with no target yet, the first Update call
            // unsubscribes again.
            StartFrameUpdate();
        }

        protected override DepthLayer Layer => DepthLayer.SHROUD;
        public override bool FilterEntityInputWhenOpen => false;

        public override string ScreenTypeName { get { return "InputShroudScreen"; } }

        public override void Close( object modalResult )
        {
            // Detaching first stops the target screen's VisibleEvent from changing this closed
            // screen.
            SetTargetScreen( null );

            StopFrameUpdate();

            base.Close( modalResult );
        }

        private void StartFrameUpdate()
        {
            if ( frameUpdateRegistered )
            {
                return;
            }
            
            frameUpdateRegistered = true;

            Service.Get<GameEvents>().FrameUpdate += Update;
        }

        private void StopFrameUpdate()
        {
            if ( !frameUpdateRegistered )
            {
                return;
            }

            frameUpdateRegistered = false;

            Service.Get<GameEvents>().FrameUpdate -= Update;
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            mask = GetElement<Image>( "mask" );

            // A name with no matching element leaves its slot null.
            for ( var iShroud = 0; iShroud < 4; iShroud += 1 )
            {
                var shroudGameObject = GetElement( shroudNames[ iShroud ] );

                if ( shroudGameObject == null )
                {
                    continue;
                }

                shrouds[ iShroud ] = shroudGameObject.transform as RectTransform;
            }

            // Applies values stored by SetTargets calls made before loading; with none, the mask
            // sits at position zero with zero size.
            ApplyMask();

            // Starts hidden unless a target was set before loading. Visibility then follows the
            // target screen, or becomes true when an entity target is set.
            Visible = TargetScreen != null ? TargetScreen.Visible : TargetEntity != null;

            if ( Visible )
            {
                StartFrameUpdate();
            }
        }

        public void SetTargets( ScreenBase targetScreen, RectTransform target )
        {
            Target = target;

            // Clears any entity target and copies the screen's visibility, even when target is
            // null.
            SetTargetScreen( targetScreen );

            if ( Target == null )
            {
                return;
            }

            MaskPosition = Target.transform.position;
            MaskSize = target.rect.size;
            MaskPivot = target.pivot;

            StartFrameUpdate();

            // Before loading the values are only stored; OnScreenLoaded applies them.
            if ( IsLoaded )
            {
                ApplyMask();
            }
        }

        public void SetTargets(Entity targetEntity)
        {
            // Clearing the RectTransform target makes Update take the entity branch.
            Target = null;
            SetTargetEntity( targetEntity );

            if ( TargetEntity == null )
            {
                originalEntityMaskSize = Vector2.zero;

                return;
            }

            TargetEntity.GetBoundsScreenCoordinates( out MaskPosition, out MaskSize );
            MaskPivot = new Vector2( .5f, .5f );

            //Since the target entity method for bounds calcualtion is messing up the size, we keep the first found sizes and reuse it.
            if ( originalEntityMaskSize != Vector2.zero )
            {
                MaskSize = originalEntityMaskSize;
            }
            else
            {
                originalEntityMaskSize = MaskSize;
            }

            StartFrameUpdate();

            if ( IsLoaded )
            {
                ApplyMask();
            }
        }

        public void ToggleVisibility(bool visible)
        {
            // Never show if there aren't valid targets
            if ( TargetEntity != null )
            {
                Visible = visible;
            }
        }

        private void SetTargetScreen(ScreenBase screen)
        {
            if ( TargetScreen != null )
            {
                TargetScreen.VisibleEvent -= TargetScreen_VisibleEvent;
            }

            TargetScreen = screen;
            TargetEntity = null;

            if ( TargetScreen != null )
            {
                TargetScreen.VisibleEvent += TargetScreen_VisibleEvent;

                // Takes the screen's current visibility at once instead of waiting for its
                // VisibleEvent.
                Visible = TargetScreen.Visible;
            }
        }

        private void SetTargetEntity(Entity entity)
        {
            // Repeating the same entity, as Update does every frame, changes nothing here, so the
            // visibility is set only when the target actually changes.
            if ( ReferenceEquals(TargetEntity, entity) )
            {
                return;
            }

            // A different entity measures its own bounds again.
            originalEntityMaskSize = Vector2.zero;

            // Detaches from any target screen's VisibleEvent before taking the entity target.
            SetTargetScreen( null );
            TargetEntity = entity;
            
            Visible = TargetEntity != null;
        }

        private void TargetScreen_VisibleEvent( bool visible )
        {
            Visible = visible;

            return;
        }

        /// <summary>
        /// Re-reading the target each frame keeps the mask on it as it moves or resizes.
        /// </summary>
        private void Update( float dt )
        {
            // Once hidden or untargeted, frame updates stop and resume only when SetTargets or
            // OnScreenLoaded calls StartFrameUpdate.
            if ( ( Target == null && TargetEntity == null ) || !Visible )
            {
                StopFrameUpdate();

                return;
            }

            if ( TargetScreen != null )
            {
                // Repeats the stored targets, so SetTargetScreen unhooks and rehooks VisibleEvent
                // and resets visibility from the screen each frame.
                SetTargets( TargetScreen, Target );
            }
            else if ( TargetEntity != null )
            {
                // Same entity, so SetTargetEntity returns early and the recorded size is reused.
                SetTargets( TargetEntity );
            }
        }

        /// <summary>
        /// Reports whether the RectTransform target moved, resized or changed pivot since
        /// SetTargets stored it; position uses a tolerance, size and pivot compare exactly, and
        /// entity targets give false.
        /// </summary>
        private bool HasMaskChanged()
        {
            if ( Target == null )
            {
                return false;
            }

            // Note using target is applying the anchor position correctly
            if ( ! Mathf.Approximately( Target.position.x, MaskPosition.x ) )
            {
                return true;
            }

            if ( ! Mathf.Approximately( Target.position.y, MaskPosition.y ) )
            {
                return true;
            }

            if ( Target.rect.size != MaskSize )
            {
                return true;
            }

            if ( Target.pivot != MaskPivot )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sizes the shrouds from the mask's bottom-left and top-right corners, measured from the
        /// screen's bottom-left. Example: screen 1000x600, mask corner (400,200), size 100x50, end
        /// (500,250): shrouds are (400,400), (600,350), (500,250) and (500,200), which with the
        /// mask's 5000 add up to the 600000 screen area.
        /// </summary>
        private void ApplyMask()
        {
            mask.rectTransform.position = MaskPosition;

            // Note: this should be done after setting position
            mask.rectTransform.sizeDelta = MaskSize;
            mask.rectTransform.pivot = MaskPivot;

            // rect.min is the bottom-left corner relative to the pivot, so this is the mask's
            // bottom-left in anchored coordinates.
            Vector2 maskAnchorPosition = mask.rectTransform.anchoredPosition + mask.rectTransform.rect.min;
            Vector2 maskAnchorEnd = maskAnchorPosition + MaskSize;

            float screenWidth = RectTransform.rect.width;
            float screenHeight = RectTransform.rect.height;
            Vector2 screenSize = new Vector2( screenWidth, screenHeight );
            Vector2 halfScreenSize = screenSize * .5f;
            // Subtracting this treats anchoredPosition as measured from the screen centre and
            // turns it into a distance from the bottom-left.
            Vector2 screenOrigin = -halfScreenSize;

            Vector2 maskScreenEnd = maskAnchorEnd - screenOrigin;
            Vector2 maskScreenPosition = maskAnchorPosition - screenOrigin;

            // Width up to the mask's left side, height from the mask's bottom to the top edge.
            shrouds[ 0 ].sizeDelta = new Vector2( maskScreenPosition.x, screenHeight - maskScreenPosition.y );

            // Width from the mask's left side to the right edge, height above the mask's top.
            shrouds[ 1 ].sizeDelta = new Vector2( screenWidth - maskScreenPosition.x, screenHeight - maskScreenEnd.y );

            // Width right of the mask, height from the bottom edge up to the mask's top.
            shrouds[ 2 ].sizeDelta = new Vector2( screenWidth - maskScreenEnd.x, maskScreenEnd.y );

            // Width from the left edge to the mask's right side, height below the mask's bottom.
            shrouds[ 3 ].sizeDelta = new Vector2( maskScreenEnd.x, maskScreenPosition.y );
        }
    }
}
