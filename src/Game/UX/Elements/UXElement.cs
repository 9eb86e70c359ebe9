using Princess.Game.Data;
using Princess.Utils;
using Princess.Utils.GUI;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Elements
{
    /// <summary>
    /// UX element class.
    /// </summary>
    public class UXElement : IDebugGUI
    {
        #region Events
        /// <summary>
        /// Used to extend the event handlers for when the element visibility changes.
        /// </summary>
        public delegate void VisibilityEventHandler(bool visible);
        
        /// <summary>
        /// Fires when the element visibility changes.
        /// </summary>
        public event VisibilityEventHandler VisibleEvent;
        #endregion
        
        #region Vars
        /// <summary>
        /// GameObject assigned reference to the ux element.
        /// </summary>
        protected GameObject root;

        /// <summary>
        /// Keeps track of the position of the element before assigning the UI Object.
        /// </summary>
        private Vector3 PendingPosition;
        #endregion
        
        #region Methodss
        /// <summary>
        /// Internal call to set root gameobject reference. Sets the pending position after root is set.
        /// </summary>
        /// <param name="root">Root.</param>
        public void InternalSetRoot(GameObject root)
        {
            this.root = root;
            // A position set before the root exists is held and applied once the root is attached.
            Position = PendingPosition;
        }
        
        /// <summary>
        /// Gets the root GameObject reference.
        /// </summary>
        /// <value>The root.</value>
        public GameObject Root
        {
            get { return root; }
        }

        /// <summary>
        /// Gets the rect transform.
        /// </summary>
        /// <value>The rect transform.</value>
        public RectTransform RectTransform
        {
            get
            {
                return root.transform as RectTransform;
            }
        }

        /// <summary>
        /// Defines if the element is visible, and sets its visibility.
        /// </summary>
        /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
        public virtual bool Visible
        {
            get
            {
                // Only activeSelf is checked, so an element with an inactive parent still reports
                // visible.
                return root != null && root.activeSelf;
            }
            set
            {
                if (root != null)
                {
                    var visible = value;

                    if (visible && !root.activeSelf)
                    {
                        root.SetActive(true);
                    }
                    else if (!visible && root.activeSelf)
                    {
                        root.SetActive(false);
                    }
                    else return;

                    if (VisibleEvent != null)
                    {
                        VisibleEvent(visible);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the root parent transform.
        /// </summary>
        /// <value>The parent transform.</value>
        public UXElement Parent
        {
            set
            {
                if (root != null)
                {
                    // Passing null detaches the root to the scene top level. Because SetParent
                    // keeps world position by default, the element stays where it appears on
                    // screen.
                    root.transform.SetParent(value == null ? null : value.Root.transform);
                }
            }
        }

        /// <summary>
        /// Sets the root parent transform using a gameobject.
        /// </summary>
        /// <param name="parent">Parent.</param>
        public void SetParent(GameObject parent)
        {
            // This needs a root and a non-null parent. Unlike the Parent setter, it does no null
            // check.
            root.transform.SetParent(parent.transform);
        }

        /// <summary>
        /// Gets or sets the element position.
        /// </summary>
        /// <value>The position.</value>
        public Vector3 Position
        {
            get
            {
                return root == null ? PendingPosition : root.transform.position;
            }
            
            set
            {
                if (root == null)
                {
                    PendingPosition = value;
                    return;
                }

                // Skipping an unchanged position avoids touching the transform.
                if (value == root.transform.position)
                {
                    return;
                }

                root.transform.position = value;
            }
        }

        /// <summary>
        /// Gets or sets the local position of the root transform.
        /// </summary>
        /// <value>The local position.</value>
        public Vector3 RootLocalPosition
        {
            get
            {
                return root != null ? root.transform.localPosition : Vector3.zero;
            }
            set
            {
                if (root != null)
                {
                    root.transform.localPosition = value;
                }
            }
        }

        /// <summary>
        /// Raises the destroy element event.
        /// </summary>
        public virtual void OnDestroyElement()
        {
            
        }
        #endregion
        
        #region IDebugGUI
        /// <summary>
        /// Gets the display name of the UXElement. Uses the gameobject name by default.
        /// </summary>
        /// <value>The name of the display.</value>
        public string DisplayName
        {
            get
            {
                return root != null ? root.name : "Unkown";
            }
        }

        /// <summary>
        /// Draws the elements debug gui.
        /// </summary>
        public virtual void DrawGUI()
        {
            DebugGUI.ToggleField("Visible", Visible);
            DebugGUI.Field("Root", root);
        }
        #endregion
    }
}
