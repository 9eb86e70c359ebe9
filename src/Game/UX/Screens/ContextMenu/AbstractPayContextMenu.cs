/*
 * Turns the context menu into drag-to-pay. Dropping the resource icon on the target element closes
 * the menu with true when the player holds the cost. Any other release tweens the icon back to its
 * starting position over half a second, then shows the arrow and amount label again, which
 * OnDragStart hid. While dragging, the hotspot animator enlarges over the target and shrinks
 * elsewhere.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Princess.Game.constants;
using Princess.Game.Graphics.Tween;
using Princess.Game.UX.Elements;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Game.World;

namespace Princess.Game.UX.Screens.ContextMenu
{
    public abstract class AbstractPayContextMenu : AbstractContextMenu
    {
        private Animator hotspotAnimator;
        AwesomeTweenVector3 resourceIconTweener;


        public AbstractPayContextMenu(IContextMenuContainer owner, string prefab_path, System.Collections.Generic.IEnumerable<string> cost, bool showTargetIcon=false, bool showTimer=false, float endTime=0)
            : base(owner, prefab_path, cost, showTargetIcon)
        { }

        protected override void OnScreenLoaded()
        {
            // Base loading must run first, since it finds the hotspotImage used here; each class's
            // LoadUIElements is private, so both run.
            base.OnScreenLoaded();
            LoadUIElements();
        }

        private void LoadUIElements()
        {
            hotspotAnimator = hotspotImage.GetComponent<Animator>();
        }


        public override bool OnDragRelease(UXDragDropItem uxDropItem, GameObject surface)
        {
            // Both conditions are needed: the drop must land on the target container and the
            // player must hold the cost items.
            if (targetContainer.gameObject == surface && Service.Get<PlayerData>().Has(cost))
            {
                tutorialSegmentCompleted = true;
                Close(true);
                return false;
            }

            StartTweener();
            return true;
        }

        public void StartTweener()
        {
            // Clears a running tween, so two tweens do not both write the icon position.
            if (resourceIconTweener != null)
            {
                resourceIconTweener.Clear();
            }

            resourceIconTweener = AwesomeTweenVector3.Create(resourceIcon.gameObject, originalResourceLocation, .5f, AwesomeTweenVector3.Method.EaseOut,
                                                 () => resourceIcon.transform.localPosition,
                                                 (val) => resourceIcon.transform.localPosition = val, OnTweenFinished);
        }

        /// <summary>
        /// Restores nothing when there is no arrow icon; SetAmountTextActive keeps the label hidden
        /// for unlimited items.
        /// </summary>
        private void OnTweenFinished()
        {
            if(arrowIcon!=null)
            {
                arrowIcon.gameObject.SetActive(true);
                SetAmountTextActive();
            }
        }

        public override bool OnDragStart(UXDragDropItem uxDropItem)
        {
            arrowIcon.gameObject.SetActive(false);
            amountText.gameObject.SetActive(false);
            return true;
        }

        public override bool OnDragMove(UXDragDropItem uxDropItem, PointerEventData eventData)
        {
            // pointerEnter is null over nothing, and then the hotspot keeps its current state.
            if (eventData.pointerEnter != null)
            {
                if (eventData.pointerEnter.name == TARGET)
                {
                    // Resetting the opposite trigger keeps only one pending, so quick moves across
                    // the target don't queue both animations.
                    hotspotAnimator.SetTrigger("enlarge");
                    hotspotAnimator.ResetTrigger("shrink");
                }
                else
                {
                    hotspotAnimator.SetTrigger("shrink");
                    hotspotAnimator.ResetTrigger("enlarge");
                }
            }
            return true;
        }
    }
}
