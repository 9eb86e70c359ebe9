/*
 * Resolves sprite names to sprite pages through an atlas mapping and returns sprites either from
 * pages registered in memory or by loading the page's prefab through the AssetManager service.
 * LoadSprite and UnloadSprite both look up the page name in that mapping, which Initialize fills
 * from JSON and AddSpritePage extends. Each LoadSprite served by a registered page adds a
 * reference to it, and each UnloadSprite of one of its sprites removes one. RemoveSpritePage
 * refuses a page that still has references. Sprites on pages that were not registered go through
 * AssetManager load and unload instead.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Asset
{
    /// <summary>
    /// Manager for determining what sprites are contained on what sprite pages, and loading/unloading
    /// sprite pages and individual sprites.
    /// </summary>
    public class SpriteManager : IDebugGUI
    {
        /// <summary>
        /// Counts outstanding LoadSprite hits per registered page; created lazily on the first hit.
        /// </summary>
        private ReferenceCounter<SpritePage> preloadedPageReferences;
        /// <summary>
        /// Pages added through AddSpritePage, keyed by page name; kept null while no page is
        /// registered, which every reader checks first.
        /// </summary>
        private Dictionary<string, SpritePage> preloadedPages;
        private readonly Game.UX.SpriteAtlasMapping atlases = new Game.UX.SpriteAtlasMapping();

        public SpriteManager()
        {
        }

        string IDebugGUI.DisplayName { get { return "Sprites"; } }

        void IDebugGUI.DrawGUI()
        {
        }

        public void Initialize(System.Action<bool> complete)
        {
            // The callback receives false if the JSON asset could not be loaded, and true once the
            // mapping has been filled from it.
            Utils.Json.JsonUtils.LoadJsonAsset(Constants.UI.SPRITE_DATA_FILE, json =>
            {
                if (json == null)
                {
                    Log.Error("Failed to load {0} json file", Constants.UI.SPRITE_DATA_FILE);
                    if (complete != null) complete(false);
                    return;
                }

                atlases.FromJson(json);
                if (complete != null) complete(true);
            });
        }

        public void AddSpritePage(SpritePage page)
        {
            // The page is loaded up front, so LoadSprite can read sprites from it with no asset
            // load; a second page with the same name makes Dictionary.Add throw.
            atlases.AddPage(page, page.name);
            if (preloadedPages == null)
                preloadedPages = new Dictionary<string, SpritePage>();
            page.Load();
            preloadedPages.Add(page.name, page);
        }

        public void RemoveSpritePage(SpritePage page)
        {
            if (preloadedPages == null)
                return;
            // For example, a page hit twice by LoadSprite and unloaded once still has a count of
            // 1, so removing it throws and leaves the mapping unchanged.
            if (preloadedPageReferences != null)
            {
                int numReferences = preloadedPageReferences.NumReferences(page);
                if (numReferences > 0)
                {
                    string err = string.Format("Attempting to remove SpritePage: {0}, with existing reference count: {1}", page.name, numReferences);
                    throw new System.InvalidOperationException(err);
                }
            }
            atlases.RemovePage(page, page.name);
            preloadedPages.Remove(page.name);
            // Going back to null when empty keeps the null checks meaning "no registered pages".
            if (preloadedPages.Count <= 0)
                preloadedPages = null;
        }
        
        /// <summary>
        /// Returns the registered page with this name and adds one reference to it; returns null
        /// when none is registered, so LoadSprite falls back to AssetManager.
        /// </summary>
        private SpritePage LoadOverrideSpritePage(string name)
        {
            if (preloadedPages == null)
                return null;
            SpritePage foundPage = null;
            if (preloadedPages.TryGetValue(name, out foundPage))
            {
                if (foundPage != null)
                {
                    if (preloadedPageReferences == null)
                        preloadedPageReferences = new ReferenceCounter<SpritePage>();
                    preloadedPageReferences.Add(foundPage);
                }
            }
            return foundPage;
        }

        /// <summary>
        /// True means the page is registered, telling UnloadSprite not to unload it as an asset;
        /// the count is only decremented if a counter exists.
        /// </summary>
        private bool UnloadOverrideSpritePage(string name)
        {
            if (preloadedPages == null)
                return false;
            if (string.IsNullOrEmpty(name)) return false;
            SpritePage foundPage = null;
            if (!preloadedPages.TryGetValue(name, out foundPage) || foundPage == null)
                return false;
            if (preloadedPageReferences == null)
                return true;
            preloadedPageReferences.Remove(foundPage);
            return true;
        }

        public void LoadSprite(string name, System.Action<Sprite> completeCallback)
        {
			string pageName = atlases.GetPageOfSprite(name);
			if (pageName == null)
            {
                if (completeCallback != null)
				    completeCallback(null);
				return;
			}

            var preloadedPage = LoadOverrideSpritePage(pageName);
            if (preloadedPage != null)
            {
                if (completeCallback != null)
                    completeCallback(preloadedPage.GetSprite(name));
                return;
            }

            // On every failure branch below the error is logged and the callback still runs, with
            // a null sprite.
            Service.Get<AssetManager>().LoadAsset<GameObject>(pageName, (entry, prefab) =>
			{
				Sprite sprite = null;
				if (prefab != null)
				{
					GameObject pageGO = entry.PrefabInstance as GameObject;
					if (pageGO != null)
					{
						SpritePage pageComponent = pageGO.GetComponent<SpritePage>();
						if (pageComponent != null)
						{
							// The instantiated page is loaded before reading a sprite, as
							// AddSpritePage does for registered pages.
							pageComponent.Load();
							sprite = pageComponent.GetSprite(name);
							if (sprite == null)
								Log.Error("Failed to load sprite {0}, from sprite page: {1}", name, pageName);
						}
						else
						{
							Log.Error("Failed to load sprite: {0}, no sprite page component found on: {1}", name, pageGO.name);
						}
					}
					else
					{
						Log.Error("Failed to load sprite: {0}, unable to create prefab instance of: {1}", name, pageName);
					}
				}
				else
				{
					Log.Error("Failed to load prefab: {0}, for sprite: {1}", pageName, name);
				}

                if (completeCallback != null)
				    completeCallback(sprite);
			});
        }

        public static void AssignSpriteToImage(UnityEngine.UI.Image image, Sprite sprite, bool showImageOnLoad)
        {
            if (image == null)
            {
                Log.Error("AssignSpriteToImage called with null image");
                return;
            }
            // Both the Image component and its GameObject follow showImageOnLoad, so false assigns
            // the sprite but keeps the image hidden.
            image.sprite = sprite;
            image.enabled = showImageOnLoad;
            image.gameObject.SetActive(showImageOnLoad);
            image.enabled = showImageOnLoad;
        }

        public void UnloadSprite(string name)
        {
			string prefabName = atlases.GetPageOfSprite(name);
			if (prefabName == null)
			{
				Log.Warning("UnloadSprite was unable to find a page for sprite named '{0}'", name);
				return;
			}

            // Registered pages stop here and are only dereferenced, never unloaded through
            // AssetManager.
            if (UnloadOverrideSpritePage(prefabName))
                return;
			Service.Get<AssetManager>().UnloadAsset(prefabName, true);
        }
    }
}
