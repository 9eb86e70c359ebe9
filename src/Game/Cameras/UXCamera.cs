/*
 * Finds or creates the UI root, takes its canvas, rect and UI camera, and registers the UI
 * settings and a screen manager as services. The click-and-hold screen is created only when the
 * location has loaded, through a handler that removes itself after its first call. Dispose
 * destroys the root, removes that handler and clears the click-and-hold screen service.
 */
using System;
using UnityEngine;
using Princess.Game.Asset;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;

namespace Princess.Game.Cameras
{
    public class UXCamera : IDisposable
    {
        #region Public Properties
        public Canvas Canvas { get; private set; }
        public RectTransform ScreenRect { get; private set; }
        public Camera UICamera { get; private set; }
        #endregion

        #region Protected Fields
        protected GameObject uxRoot;
        #endregion

        #region Constructor
        public UXCamera()
        {
            // Reuses a root already in the scene by name, and only loads and instantiates the
            // prefab when none exists.
            this.uxRoot = GameObject.Find(UX_ROOT_NAME);
            if(uxRoot == null)
            {
                GameObject prefab = Service.Get<AssetManager>().LoadLocalAsset<GameObject>(PREFAB_PATH);
                this.uxRoot = GameObject.Instantiate(prefab);
                this.uxRoot.name = UX_ROOT_NAME;
            }

            this.Canvas = this.uxRoot.GetComponent<Canvas>();
            this.ScreenRect = this.Canvas.GetComponent<RectTransform>();
            // The prefab must contain a child named UICamera with a Camera component, which the
            // camera states use for screen projection.
            this.UICamera = this.uxRoot.transform.FindChild("UICamera").GetComponent<Camera>();

            UXSettings settings = this.uxRoot.GetComponent<UXSettings>();
            // Adds the settings component when the root lacks one, so the UXSettings service is
            // always set.
            if(settings == null)
            {
                settings = this.uxRoot.AddComponent<UXSettings>();
            }

            Service.Set<UXSettings>(settings);

            GameEvents events = Service.Get<GameEvents>();
            if(events != null)
            {
                this.patchEventListenerId = events.AddEventHandler(GameEventType.LOCATION_LOADED, this.CreateScreens);
            }

            Service.Set<ScreenManager>(new ScreenManager());
        }
        #endregion

        /// <summary>
        /// Removes itself first so a later location load does not create a second screen.
        /// </summary>
        private void CreateScreens(object[] eventData)
        {
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, this.patchEventListenerId);
            Service.Set<ClickAndHoldScreen>(new ClickAndHoldScreen()).Load();
        }

        public float Scale
        {
            get
            {
                return 1f;
            }
        }

        #region IDisposable Methods
        public void Dispose()
        {
            UnityUtils.DestroyGameObject(this.uxRoot);

            if(Service.IsSet<GameEvents>())
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, this.patchEventListenerId);
            }

            Service.Clear<ClickAndHoldScreen>();
        }
        #endregion

        #region Constants

        private const string PREFAB_PATH = "UI/System/UXSystem";
        private const string UX_ROOT_NAME = "UXSystem";
        /// <summary>
        /// Id of the location-loaded handler; CreateScreens and Dispose both use it to remove the
        /// handler.
        /// </summary>
        private int patchEventListenerId;
        #endregion

    }
}
