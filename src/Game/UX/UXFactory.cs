/*
 * Base class for UX screens and elements that build themselves from a prefab. Load fetches the
 * prefab through the AssetManager, async or sync depending on LoadAsync, and LoadResource fetches
 * it through Resources; both instantiate a copy and pass it to LoadSuccess. LoadSuccess adopts the
 * instance and walks its whole hierarchy, registering each GameObject by name so callers can fetch
 * parts with GetElement or TryGetElement. A name met a second time goes into a duplicates set
 * instead. The clone, remove and destroy helpers add or drop names in the same maps so lookups
 * follow the live hierarchy.
 */
using Princess.Game.Asset;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Elements.Container;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
namespace Princess.Game.UX
{
    public abstract class UXFactory : UXElement
    {
        private const string DEGENERATE_ELEMENT_NAME = "Degenerate";

        /// <summary>
        /// Stored by Load or LoadResource and read when loading completes, so a second load started
        /// before the first finishes replaces the callbacks the first one will call.
        /// </summary>
        private UXFactoryLoadDelegate uxOnSuccess = null;
        private UXFactoryLoadDelegate uxOnFailure = null;

        /// <summary>
        /// Maps an object's name, or its appended name for some clones, to the first GameObject
        /// registered under it; later objects with the same name are not stored here.
        /// </summary>
        private Dictionary<string, GameObject> elements  = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names met more than once. The generic lookups refuse these names, but the non-generic
        /// GetElement and TryGetElement still return the first object.
        /// </summary>
        private HashSet<string> duplicates  = new HashSet<string>();

        protected bool visible = false;

        private bool debugShowDuplicates = false;
        private bool debugShowElements = false;

        protected abstract DepthLayer Layer { get; }

        public int OriginalDepth { get; protected set; }
        public bool IsClosed { get; protected set; }

        /// <summary>
        /// Subclasses override this to load through AssetManager.LoadAsset instead of
        /// LoadAssetSync.
        /// </summary>
        protected virtual bool LoadAsync { get { return false; } }

        public IEnumerable<KeyValuePair<string, GameObject>> Elements { get { return elements; } }
        public IEnumerable<string> Duplicates { get { return duplicates; } }

        protected void Load(string uxAssetName, UXFactoryLoadDelegate onSuccess, UXFactoryLoadDelegate onFailure, object cookie)
        {
            uxOnSuccess = onSuccess;
            uxOnFailure = onFailure;

            IsClosed = false;
            // IsLoading goes back to false in the callback for both success and failure.
            IsLoading = true;
            if(Service.Get<AssetManager>() == null)
            {
                Log.Error("AssetManager does not exist!");
                throw new System.InvalidOperationException("AssetManager does not exist!");
            }
            // Shared by the async and sync paths. A null prefab means failure and calls the
            // failure callback with the cookie.
            System.Action<AssetEntry, GameObject> assetLoaded = (assetEntry, prefabGob) =>
            {
                IsLoading = false;
                if (prefabGob == null)
                {
                    Log.Error("Unable to load Prefab: {0}", uxAssetName);
                    LoadFailure(cookie);
                }
                else
                {
                    GameObject assetGob = GameObject.Instantiate(prefabGob);
                    // Instantiate adds a "(Clone)" suffix, so the prefab's name is restored and
                    // the root registers under the prefab name.
                    assetGob.name = prefabGob.name;
                    LoadSuccess(assetGob, cookie);
                }
            };

            if (LoadAsync)
            {
                Service.Get<AssetManager>().LoadAsset<GameObject>(uxAssetName, assetLoaded);
            }
            else
            {
                Service.Get<AssetManager>().LoadAssetSync<GameObject>(uxAssetName, assetLoaded);
            }
        }

        protected void LoadResource(string uxAssetName, UXFactoryLoadDelegate onSuccess, UXFactoryLoadDelegate onFailure, object cookie)
        {
            uxOnSuccess = onSuccess;
            uxOnFailure = onFailure;

            // This path does not touch IsLoading. A null asset is only logged, and the failure
            // callback is not called.
            Object asset = Resources.Load(uxAssetName);
            if (asset != null)
            {
                GameObject assetGob = Object.Instantiate(asset) as GameObject;
                LoadSuccess(assetGob, cookie);
            }
            else
            {
                Log.Error("NOT LOADING " + uxAssetName);
            }
        }

        protected void Unload(string uxAssetName)
        {
            // IsLoaded depends only on root being set, so nothing is unloaded before a load has
            // succeeded.
            if (!IsLoaded)
            {
                return;
            }

            if (Service.IsSet<AssetManager>())
            {
                Service.Get<AssetManager>().UnloadAsset(uxAssetName, true);
            }
        }

        public bool IsLoaded { get { return root != null; } }
        protected void LoadSuccess(GameObject asset, object cookie)
        {
            // If the factory was closed while the asset was loading, the instance is not adopted,
            // OnDestroyElement runs instead and the instance is destroyed.
            if (IsClosed)
            {
                OnDestroyElement();
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
                return;
            }

            InternalSetRoot(asset);

            // The hierarchy is registered before uxOnSuccess runs, so the callback can already
            // look elements up by name.
            CreateElements(root, null, true);
            SetupRootCollider();

            if (uxOnSuccess != null)
            {
                uxOnSuccess(cookie);
            }

            // A root tagged "UI-AutoClose" closes a ScreenBase right after the success callback,
            // so the callback still sees the loaded screen.
            if (Root != null && Root.CompareTag("UI-AutoClose"))
            {
                ScreenBase screen = this as ScreenBase;
                if (screen != null)
                {
                    screen.Close(true);
                }
            }
        }

        private void LoadFailure(object cookie)
        {
            if (uxOnFailure != null)
            {
                uxOnFailure(cookie);
            }
        }

        public virtual void SetupRootCollider()
        {

        }

        public override bool Visible
        {
            get
            {
                // Visible only when both this factory's own flag and the base element report
                // visible.
                return visible && base.Visible;
            }
            set
            {
                visible = value;
                base.Visible = visible;
                // RefreshView runs each time the setter receives true, even if the factory was
                // already visible.
                if (visible)
                {
                    RefreshView();
                }
            }
        }

        public virtual void RefreshView()
        { }

        /// <summary>
        /// No duplicate check here, so a repeated name returns the first object registered under
        /// it. A missing name is logged and throws UXElementNotFoundException.
        /// </summary>
        public GameObject GetElement(string name)
        {
            GameObject gob;

            if (elements.TryGetValue(name, out gob))
            {
                return gob;
            }

            Log.Error("Could not find {0} named {1} in {2}", typeof(GameObject), name, root == null ? "NULL" : root.name);
            throw new UXElementNotFoundException(typeof(GameObject), name, root);
        }

        public bool TryGetElement(string name, out GameObject gob)
        {
            return elements.TryGetValue(name, out gob);
        }

        public bool TryGetElement<T>(string name, out T element) where T : MonoBehaviour
        {
            // Unlike the GameObject overload, a duplicated name fails with an error. A missing
            // name, or a missing component, returns false without logging.
            if (duplicates.Contains(name))
            {
                Log.Error("UX bundle {0} contains duplicate elements named {1}", root.name, name);
                element = null;
                return false;
            }

            GameObject gob;
            if (elements.TryGetValue(name, out gob))
            {
                // A Unity object that has been destroyed compares equal to null, so a stale entry
                // can still be present in the dictionary.
                if (gob == null)
                {
                    Log.Error("elements dictionary currently contains null element {0} from UX bundle {1}", name, root.name);
                    element = null;
                    return false;
                }

                T component = gob.GetComponent<T>();
                if (component != null)
                {
                    element = component;
                    return true;
                }
            }

            element = null;
            return false;
        }

        /// <summary>
        /// Throws DuplicateUXElementException for a repeated name. A missing object or missing
        /// component T throws UXElementNotFoundException.
        /// </summary>
        public T GetElement<T>(string name) where T : MonoBehaviour
        {
            if (duplicates.Contains(name))
            {
                Log.Error("UX bundle {0} contains duplicate elements named {1}", root.name, name);
                throw new DuplicateUXElementException(name, root);
            }

            GameObject gob;

            if (elements.TryGetValue(name, out gob))
            {
                T component = gob.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            Log.Error("Could not find {0} named {1} in {2}", typeof(T), name, root == null ? "NULL" : root.name);
            throw new UXElementNotFoundException(typeof(T), name, root);
        }

        /// <summary>
        /// Registers parent, lets UXGrid and ItemContainer components initialise against this
        /// factory, then recurses depth-first into each child. Every child is registered under the
        /// same appendName.
        /// </summary>
        private void CreateElements(GameObject parent, string appendName = null, bool setRootName = true)
        {
            // setRootName only affects the top object: recursive calls always pass true, so
            // descendants get the appended name whenever appendName is non-null.
            if (appendName != null && setRootName)
            {
                AddElement(UXUtils.FormatAppendedName(parent.name, appendName), parent);
            }
            else
            {
                AddElement(parent.name, parent);
            }

            // Specialized components that need to "Init()"
            UXGrid grid = parent.GetComponent<UXGrid>();
            if (grid != null)
            {
                grid.Init(this);
            }

            ItemContainer container = parent.GetComponent<ItemContainer>();
            if (container != null)
            {
                container.Init(this);
            }

            // Recurse Children
            for (int i = 0, icount = parent.transform.childCount; i < icount; ++i)
            {
                CreateElements(parent.transform.GetChild(i).gameObject, appendName, true);
            }
        }

        /// <summary>
        /// The first object keeps its dictionary slot. Example: with two children named "Icon", the
        /// first is stored and "Icon" is added to duplicates.
        /// </summary>
        private void AddElement(string name, GameObject gob)
        {
            if (elements.ContainsKey(name))
            {
                duplicates.Add(name);
            }
            else
            {
                elements.Add(name, gob);
            }
        }

        public GameObject CloneElement(GameObject template, string name, GameObject parent, string newName, bool appendName = true)
        {
            if(template == null || parent == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            GameObject cloned = UXUtils.CloneGameObject(template, name, parent, appendName);
            if(cloned == null)
            {
                return null;
            }

            // When appendName is false, the caller's name is appended to every registered key in
            // the clone's subtree. When it is true, keys are the names the objects have now.
            CreateElements(cloned, (appendName) ? null : name, true);
            // The rename happens after registration, so the dictionary key for the clone root
            // remains its name at registration time, not newName.
            cloned.name = newName;

            return cloned;
        }

        public void AddClonedElement(GameObject clone, GameObject template, string name, GameObject parent, string newName, bool appendName = true, bool setCloneName = true)
        {
            if (clone == null || template == null || parent == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            UXUtils.SetupCloneGameObject(clone, template, name, parent, appendName);
            if (clone == null)
            {
                return;
            }

            // Same registration scheme as CloneElement but for an already instantiated clone;
            // setCloneName false registers the clone root under its plain name.
            CreateElements(clone, (appendName) ? null : name, setCloneName);
            clone.name = newName;
        }

        public void DestroyFactory()
        {
            DestroyElement(this);
        }

        /// <summary>
        /// OnDestroyElement runs before the names are dropped. Names are removed immediately, while
        /// Unity's Destroy only takes effect later in the frame.
        /// </summary>
        public virtual void DestroyElement(UXElement element)
        {
            if (element != null)
            {
                element.OnDestroyElement();
                if (element.Root != null)
                {
                    RemoveElementsRecursively(element.Root, true, true);
                    UnityEngine.Object.Destroy(element.Root);
                }
            }
        }

        /// <summary>
        /// appendName must match the one used when the subtree was registered, or the appended keys
        /// stay in the dictionary.
        /// </summary>
        public virtual void DestroyElement(GameObject element, string appendName = "")
        {
            if (element != null)
            {
                RemoveElementsRecursively(element, true, true, true, appendName);
                UnityEngine.Object.Destroy(element);
            }
        }

        /// <summary>
        /// Unregisters the subtree's names without destroying anything. With appendNameToRoot
        /// false, the root is looked up by its plain name while its descendants use appended names.
        /// </summary>
        public void RemoveElement(GameObject element, bool appendNameToRoot = true, string appendName = "")
        {
            RemoveElementsRecursively(element, true, false, appendNameToRoot, appendName);
        }

        /// <summary>
        /// Acts only if the object's current name is registered. It drops the subtree's keys, then
        /// renames the subtree using the name plus the instance id.
        /// </summary>
        public void RenameAndRemoveElement(GameObject gameObject)
        {
            if (elements.ContainsKey(gameObject.name))
            {
                RemoveElementsRecursively(gameObject, true, false);
                UXUtils.AppendNameRecursively(gameObject, gameObject.name + gameObject.GetInstanceID(), true);
            }
        }

        /// <summary>
        /// Each name is removed from both elements and duplicates. Example: appendName "A" with
        /// appendNameToRoot false removes the root's plain name and each child's
        /// FormatAppendedName(child, "A").
        /// </summary>
        private void RemoveElementsRecursively(GameObject gameObject, bool isRootObject, bool callOnDestroy, bool appendNameToRoot = true, string appendName = "")
        {
            string nameToRemove = gameObject.name;
            if (appendNameToRoot || !isRootObject)
            {
                if (!string.IsNullOrEmpty(appendName))
                {
                    nameToRemove = UXUtils.FormatAppendedName(gameObject.name, appendName);
                }
            }
            elements.Remove(nameToRemove);
            duplicates.Remove(nameToRemove);

            Transform children = gameObject.transform;
            for (int i = 0, icount = children.childCount; i < icount; ++i)
            {
                RemoveElementsRecursively(children.GetChild(i).gameObject, false, callOnDestroy, appendNameToRoot, appendName);
            }
        }

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Debug panel showing the load flags, the layer and collapsible lists of registered and
        /// duplicate names. The fold state is kept across frames through the ref fields.
        /// </summary>
        public override void DrawGUI()
        {
            base.DrawGUI();
            Princess.Utils.GUI.DebugGUI.Field("Loading", IsLoading);
            Princess.Utils.GUI.DebugGUI.Field("Loaded", IsLoaded);
            Princess.Utils.GUI.DebugGUI.Field("Layer", Layer.ToString());

            //Object and Text Elements
            if (Princess.Utils.GUI.DebugGUI.Section(string.Format("  Elements [{0}]", elements.Count), ref debugShowElements))
            {
                foreach (KeyValuePair<string, GameObject> kvp in elements)
                {
                    Princess.Utils.GUI.DebugGUI.Field<GameObject>(kvp.Key, kvp.Value);
                }
            }

            //Duplicate IDs
            if (Princess.Utils.GUI.DebugGUI.Section(string.Format("  Duplicates [{0}]", duplicates.Count), ref debugShowDuplicates))
            {
                foreach (string name in duplicates)
                {
                    Princess.Utils.GUI.DebugGUI.Field("Name", name);
                }
            }
        }
    }
}
