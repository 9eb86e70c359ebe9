using System;
using UnityEngine;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Events;
using Boomlagoon.JSON;
using Princess.Utils.Extensions;
using Princess.Network.Packets;
using Princess.Utils.Network.Packets;
using Princess.Game.Asset;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Princess.Game.UX.Components;
using Princess.REST;
using Princess.Utils.AI;
using Princess.FX;
using Princess.Game.Player.Module.BackpackModule;

/*****

CONTENT BEGINS

*****/

namespace Princess.Game.Player.Module.TutorialModule
{
    // this handles actually "visualizing" the guidance - it's really the only part of this tutorial system
    // that's tied to production assets
    public class UITutorialGuidance
    {
        /// <summary>
        /// Loaded through AssetManager once per instance; the path has to match the prefab's
        /// location in the asset bundle.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/tutorial/ui_tutorial_drag";
        private const string STOP_ANIMATION = "stopState";
        /// <summary>
        /// Child object name searched for inside the prefab, because the Animator sits on this
        /// container and not on the root.
        /// </summary>
        private const string ANIMATION_OBJECT = "ui_tutorial_drag_container";

        // assets
        private GameObject guidanceObject;
        private Animator animator;
        private string animationName;

        /// <summary>
        /// Loading is asynchronous, so IsReady stays false and Attach must not be called until
        /// onReady fires. If the prefab fails to load, onReady is never invoked.
        /// </summary>
        public UITutorialGuidance(Action onReady)
        {
            Service.Get<AssetManager>().LoadAsset<GameObject>(PREFAB_PATH, 
                (AssetEntry EntryPointNotFoundException, GameObject prefab) =>
                {
                    if(prefab == null)
                    {
                        Log.Error("Unable to load tutorial guidance prefab {0}", PREFAB_PATH);
                        return;
                    }

                    guidanceObject = GameObject.Instantiate(prefab) as GameObject;

                    // hide it to start
                    guidanceObject.SetActive(false);

                    // find animator, it exists on container with animations
                    var animationTarget = UnityUtils.FindGameObject(guidanceObject, ANIMATION_OBJECT);
                    // Any animator found here has not been enabled yet, because the object is
                    // still inactive, so isInitialized can be false until after Attach activates
                    // it.
                    this.animator = animationTarget.GetComponent<Animator>();


                    if(onReady != null)
                    {
                        onReady();
                    }
                });
        }

        public bool IsReady
        {
            get
            {
                // Readiness only checks the instantiated object; the animator may still be null or
                // uninitialized at this point.
                return guidanceObject != null;
            }
        }

        /// <summary>
        /// Requires IsReady; guidanceObject is dereferenced without a null check.
        /// </summary>
        public void Attach(GameObject parent, string animationName)
        {
            // some attributes are reset when reparenting, so do that first
            guidanceObject.transform.localPosition = Vector3.zero;

            // worldPositionStays is false, so the local values are kept as they are instead of
            // being converted into the new parent's space.
            guidanceObject.transform.SetParent(parent.transform, false);

            guidanceObject.transform.localPosition = Vector3.zero;
            // Copies the parent's own scale so the hand matches the scaled control it points at.
            guidanceObject.transform.localScale = parent.transform.localScale;

            guidanceObject.SetActive(true);

            // animator isn't guaranteed to have been initialized by now, if not we'll have to animate next frame
            if (animator != null && animator.isInitialized)
            {
                animator.Play(animationName);
            }
            else
            {
                // animate a frame after we've been revealed - need to wait till everythings been initialized
                Service.Get<GameEvents>().FrameUpdate += UITutorialGuidance_FrameUpdate;
            }
            // The sound plays on every Attach, even when the animation has been deferred to the
            // next frame.
            Service.Get<AudioManager>().PlaySound("UI/Arrow", "#10 Show Tutorial Hand");
            
            // Stored after the subscription, which is still fine because FrameUpdate fires on a
            // later frame and reads this field only then.
            this.animationName = animationName;
        }

        void UITutorialGuidance_FrameUpdate(float deltaTime)
        {
            // check if we were destroyed in the past frame
            if (animator == null && guidanceObject != null)
            {
                Log.Error("UITutorialGuidance animator is null, but the object itself is not");
                // Unsubscribes so the error is logged once instead of every frame.
                Service.Get<GameEvents>().FrameUpdate -= UITutorialGuidance_FrameUpdate;
            }
            // check to see if animator is ready
            else if (animator != null && animator.isInitialized)
            {
                // it's ready to animate, start it
                animator.Play(animationName);
                // The handler removes itself, so the animation starts exactly once per deferred
                // Attach.
                Service.Get<GameEvents>().FrameUpdate -= UITutorialGuidance_FrameUpdate;
            }

        }

        public void Detach()
        {
            // gotta make sure we don't screw up timing on our callback
            Service.Get<GameEvents>().FrameUpdate -= UITutorialGuidance_FrameUpdate;

            // guard against last minute (oh no) destruction
            if (guidanceObject != null)
            {
                guidanceObject.SetActive(false);
                // Unparenting keeps the hand from being destroyed along with the screen it was
                // attached to, so it can be reused.
                guidanceObject.transform.SetParent(null, false);
            }
        }

        // destroy the underlying gameobject (this forever ends the usage of this object)
        public void Destroy()
        {
            Service.Get<GameEvents>().FrameUpdate -= UITutorialGuidance_FrameUpdate;
            // Nulling the animator first keeps a late frame callback from treating the object as
            // pending animation.
            animator = null;

            // Once this runs, IsReady is false and Attach would throw, so the instance must be
            // discarded.
            GameObject.Destroy(guidanceObject);
            guidanceObject = null;
        }

        public void Hide()
        {
            // Unlike Detach, this keeps the current parent and any pending frame subscription.
            if (guidanceObject != null)
            {
                guidanceObject.SetActive(false);
            }
        }
    }
}
