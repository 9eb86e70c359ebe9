using Princess.Game.UX.Elements;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Base for screens that block input to everything beneath them. Subclasses get a full-screen
    /// click sink as the first child of Root once the screen has loaded.
    /// </summary>
    public abstract class ModalScreen : ClosableScreen
    {
        protected ModalScreen(string assetName, bool closeOthers=true)
            : base(assetName, closeOthers)
        {
        }

        //-------------
        // Screen
        //
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            // Must run after base loading, because the sink is parented under Root, which has to
            // exist by then.
            CreateModalSink();
        }

        //------------
        // Creation
        //
        /// <summary>
        /// Modal screens have a sink prefab that absorbs clicks
        /// while modal screens are open to prevent the screen below
        /// getting tap events. Create it here and move it to back.
        /// </summary>
        private void CreateModalSink()
        {
            Object modalSinkPrefab = Resources.Load("UI/System/UXModalSink");
            GameObject instance = (GameObject)GameObject.Instantiate(modalSinkPrefab);
            instance.transform.SetParent(Root.transform);
            instance.name = "MODAL_SINK";
            RectTransform modalSinkTransform = instance.GetComponent<RectTransform>();
            UXUtils.StretchFull(instance.GetComponent<RectTransform>());
            // Scaled past full stretch so that edges and safe-area gaps still swallow taps that
            // fall outside the stretched rect.
            modalSinkTransform.localScale = new Vector3(1.5f, 1.5f, 1.0f);

            // send modal to back of stack, again so it does not
            // interfere with the HUD depth.
            instance.transform.SetAsFirstSibling();
        }
    }
}
