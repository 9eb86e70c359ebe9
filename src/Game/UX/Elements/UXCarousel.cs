/*
 * Turns pointer drags into scrolling along one axis by moving this transform's local position,
 * then in LateUpdate lets the motion coast, slow down and settle on a cell. While dragging, OnDrag
 * adds the pointer delta to Position, and LateUpdate estimates velocity from the change in
 * position per unscaled frame. After release, velocity decays; once it is slow enough, the nearest
 * cell becomes TargetPosition, IndexSelected fires, and SmoothDamp springs toward that cell. Past
 * either end, the target is clamped to the first or last cell. All geometry comes from the
 * RectTransform and GridLayoutGroup cached in Start.
 */
using Princess.Game.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Princess.Game.UX.Elements
{
    [AddComponentMenu("UX/Carousel", 33)]
    [RequireComponent (typeof(ContentSizeFitter))]
    [RequireComponent (typeof(GridLayoutGroup))]
    [RequireComponent (typeof(RectTransform))]
    [SelectionBase]
    public class UXCarousel : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public delegate void IndexSelectedHandler (int index);

        public event IndexSelectedHandler IndexSelected;

        public bool Inertia = true;
        public bool Vertical = true;

        /// <summary>
        /// Fraction of velocity kept per second of unscaled time: at 0.35, velocity falls to 35%
        /// after one second.
        /// </summary>
        public float DecelerationRate = 0.35f;
        public float Elasticity = 0.05f;
        public float CenterElasticity = 0.05f;
        public float CenteringDamping = 0.0005f;
        /// <summary>
        /// Compared against velocity squared. Below it, the carousel stops and jumps onto any
        /// pending target.
        /// </summary>
        public float MinSpeedSqr = 0.2f;
        /// <summary>
        /// Also compared against velocity squared. With 10, a cell is picked once |velocity| drops
        /// under about 3.16 units per second.
        /// </summary>
        public float MinItemSnapSpeed = 10f;

        /// <summary>
        /// -1 means no target. Any other value is a local position the spring pulls toward.
        /// </summary>
        public float TargetPosition = -1;
        private bool dragging;
        public float velocity;


        GridLayoutGroup Grid;
        RectTransform Rect;

        float lastPosition;
        bool wasOutOfBounds;

        public int ScrollIndexField;
        public float debugPos;
        public float ScrollIndexFloatField;

        public void Start ()
        {
            Grid = GetComponent<GridLayoutGroup> ();
            Rect = transform as RectTransform;
        }

        #region IBeginDragHandler implementation

        public void OnBeginDrag (PointerEventData eventData)
        {
            if (dragging)
                return;

            dragging = true;
        }

        #endregion

        #region IEndDragHandler implementation

        public void OnEndDrag (PointerEventData eventData)
        {
            dragging = false;
        }

        #endregion

        #region IDragHandler implementation

        public void OnDrag (PointerEventData eventData)
        {
            if (!dragging)
                return;

            // Dropping the target lets the carousel coast freely after release instead of
            // springing back to an old cell.
            TargetPosition = -1;

            Position = Position + ((Vertical) ? eventData.delta.y : eventData.delta.x);
        }

        #endregion

        public void ScrollToIndex (int index)
        {
            TargetPosition = PositionFromIndex (index);
            // Starts the motion with a velocity equal to the full distance. The non -1 target then
            // makes LateUpdate spring toward it each frame.
            velocity = TargetPosition - Position;
        }

        public void LateUpdate ()
        {
            if (!Inertia)
                return;

            // When Inertia is off, LateUpdate returns before this point, so lastPosition is not
            // refreshed and no coasting or snapping happens.
            if (dragging)
            {
                // A zero frame time with no movement gives 0/0, which is NaN; the next check
                // resets it.
                float newVelocity = (Position - lastPosition) / Time.unscaledDeltaTime;

                if (float.IsNaN (newVelocity))
                    newVelocity = 0;

                // Blends toward the measured speed instead of taking it directly. At 60 fps the
                // factor is about 0.17, which smooths out jittery drag deltas.
                velocity = Mathf.Lerp (velocity, newVelocity, Time.unscaledDeltaTime * 10);
            }
            else
            {
                ScrollIndexField = ScrollIndex;
                Position = Position + velocity * Time.unscaledDeltaTime;

                if (float.IsNaN (velocity))
                    velocity = 0;

                velocity *= Mathf.Pow (DecelerationRate, Time.unscaledDeltaTime);

                float speedSqr = velocity * velocity;
                // The speedSqr > 0 test keeps a carousel that has already stopped, with velocity
                // 0, from re-selecting its cell on every frame.
                if (speedSqr > 0f && 
                    speedSqr < MinItemSnapSpeed  &&
                    TargetPosition == -1)
                {
                    int index = ScrollIndex;
                    TargetPosition = PositionFromIndex (index);

                    if (IndexSelected != null)
                    {
                        IndexSelected (index);
                    } 
                }
                
                // Runs after the pick above. If velocity is already tiny, the cell is chosen and
                // snapped to within the same frame.
                if (speedSqr < MinSpeedSqr)
                {
                    if (TargetPosition != -1)
                    {
                        Position = TargetPosition;
                        TargetPosition = -1;
                    }
                    velocity = 0;
                }

                bool outOfBounds = false;
                float elasticity = CenterElasticity;

                if (IsPastUpperBound ())
                {
                    wasOutOfBounds = true;
                    // Fires only when the target is not already the end, so overscroll reports the
                    // end index once rather than every frame.
                    if (TargetPosition != LastPosition)
                        if (IndexSelected != null)
                            IndexSelected.Invoke (IndexFormPosition (LastPosition));
                    
                    TargetPosition = LastPosition;


                    elasticity = Elasticity;
                }
                else if (IsPastLowerBound ())
                {
                    wasOutOfBounds = true;
                    if (TargetPosition != FirstPostion)
                        if (IndexSelected != null)
                            IndexSelected.Invoke (IndexFormPosition (FirstPostion));
                
                    TargetPosition = FirstPostion;

                    elasticity = Elasticity;

                }


                if (TargetPosition != -1)
                    SpringTo (TargetPosition, elasticity);


                wasOutOfBounds = outOfBounds;
            }


            // Recorded every frame, so the next drag frame measures velocity from this position.
            lastPosition = Position;
        }


        public bool IsPastUpperBound ()
        {
            // With CellCount 5, this becomes true once ScrollIndexFloat exceeds 4.1, which allows
            // a little overscroll before clamping.
            return ScrollIndexFloat > CellCount - 1 + 0.1f;
        }

        public bool IsPastLowerBound ()
        {
            return ScrollIndexFloat < 0;
        }

        public float LastPosition
        {
            // This is the position at which the last cell is aligned. For Size 540 and cells of
            // 100, it is 440, or -440 horizontally.
            get{ return (Vertical) ? Size - CellSize : -(Size - CellSize); }
        }

        public float FirstPostion
        {
            get { return 0; }
        }

        public void SpringMovement ()
        {
            if (!Inertia)
                return;

            if (dragging)
            {
                float newVelocity = (Position - lastPosition) / Time.unscaledDeltaTime;

                // Uses a blend factor of just the frame time, so the drag velocity adapts about
                // ten times slower than in LateUpdate.
                velocity = Mathf.Lerp (velocity, newVelocity, Time.unscaledDeltaTime);
            }
            else
            {
                velocity *= Mathf.Pow (DecelerationRate, Time.unscaledDeltaTime);
                
                Position = Position + velocity * Time.unscaledDeltaTime;

                // Announces the index whenever the rounded cell under the position changes while
                // coasting.
                if (ScrollIndexField != ScrollIndex)
                    if (IndexSelected != null)
                        IndexSelected (ScrollIndex);
                
                ScrollIndexField = ScrollIndex;
            }

            // Keeps the target on the current cell on every call.
            TargetPosition = PositionFromIndex (ScrollIndex);

            lastPosition = Position;
        }


        public void SpringTo (float destHeight, float elasticity)
        {
            float vel = velocity;

            // The elasticity is the SmoothDamp smooth time. The velocity is passed by reference
            // and written back, so decay and snapping continue from the damped speed.
            float newPosition = Mathf.SmoothDamp (Position, destHeight, ref vel, elasticity);

            velocity = vel;

            Position = newPosition;
        }

        public float PositionFromIndex (int index)
        {
            // Horizontal content scrolls toward negative x. With cells of 100 and spacing 10,
            // index 3 maps to 330 vertically and -330 horizontally.
            float pos = CellSize + Spacing;

            if (!Vertical)
                pos = -pos;


            return pos * index;
        }

        public int IndexFormPosition (float position)
        {
            float normPos = position / Size;

            if (!Vertical)
                normPos = -normPos;


            debugPos = normPos;

            // With Size 540, CellCount 5 and position 330, this gives 330/540·5 ≈ 3.06, which
            // rounds to 3. The result is clamped to the range 0 to 4.
            return Mathf.Clamp (Mathf.RoundToInt (normPos * CellCount), 0, CellCount - 1);
        }

        public int CellCount
        {
            // Derived from the content size rather than a child count. (540+10)/(100+10) = 5, and
            // the cast truncates any fraction.
            get{ return (int)((Size + Spacing) / (CellSize + Spacing)); }
        }

        public int ScrollIndex 
        {
            get{ return IndexFormPosition (Position); }
        }

        public float ScrollIndexFloat
        {
            get {
                float normPos = Position / Size;
            
                if (!Vertical)
                    normPos = -normPos;

                // Same mapping as IndexFormPosition, but without rounding or clamping, so bound
                // checks can see how far past an end the position is.
                ScrollIndexFloatField = normPos * CellCount;

                return ScrollIndexFloatField;
            }
        }

        public float Size
        {
            get{ return (Vertical) ? Rect.rect.height : Rect.rect.width; }
        }

        public float CellSize
        {
            get{ return (Vertical) ? Grid.cellSize.y : Grid.cellSize.x; }
        }

        public float Spacing
        {
            get{ return (Vertical) ? Grid.spacing.y : Grid.spacing.x; }
        }

        public float Position
        {
            get{ return (Vertical) ? transform.localPosition.y : transform.localPosition.x; }
            set { 
                if (Vertical)
                    transform.localPosition = new Vector3 (transform.localPosition.x, value, transform.localPosition.z);
                else
                {
                    // A NaN is dropped only on the horizontal path. The vertical path writes the
                    // value as given.
                    if (float.IsNaN (value))
                    {
                        return;
                    }

                    transform.localPosition = new Vector3 (value, transform.localPosition.y, transform.localPosition.z);
                }
            }
        }
    }
}
