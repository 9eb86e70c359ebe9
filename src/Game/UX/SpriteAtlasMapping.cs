using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;

namespace Princess.Game.UX
{
	/// <summary>
	/// A mapping between sprites and the Atlas in which the sprite lives.
	/// Multiple sprites can live in the same atlas
	/// </summary>
	public class SpriteAtlasMapping : IJsonSerializable
	{
		/// <summary>
		/// key is texture name, value is atlas name
		/// </summary>
		Dictionary<string, string> spriteAssets = new Dictionary<string, string>();

		/// <summary>
		/// key will be the atlas name, value will be a list of all sprites associated with that atlas
		/// </summary>
		Utils.MultiValueDictionary<string, string> pages = new Utils.MultiValueDictionary<string, string>();

		/// <summary>
		/// Gets the pages.
		/// </summary>
		/// <value>The pages.</value>
		public Utils.MultiValueDictionary<string, string> Pages
		{
			get { return pages; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Princess.Game.UX.SpriteAtlasMapping"/> class.
		/// </summary>
		public SpriteAtlasMapping()
		{

		}

		/// <summary>
		/// Adds the sprite path.
		/// </summary>
		/// <param name="page">Atlas page.</param>
		/// <param name="assetPath">Asset path.</param>
		public void AddSpritePath(string page, string assetPath)
		{
			// Dictionary.Add throws on a duplicate asset path, so each sprite can belong to only
			// one atlas.
			spriteAssets.Add(assetPath, page);
			pages.Add(page, assetPath);
		}

		/// <summary>
		/// Adds the page.
		/// </summary>
		/// <param name="page">Page.</param>
		/// <param name="assetName">Asset name.</param>
		public void AddPage(SpritePage page, string assetName)
		{
			// Loops over sprites but indexes spritePaths, so both lists must be the same length.
			for (int i = 0; i < page.sprites.Count; ++i)
			{
				spriteAssets.Add(page.spritePaths[i], assetName);
				pages.Add(assetName, page.spritePaths[i]);
			}
		}

		/// <summary>
		/// Removes the page.
		/// </summary>
		/// <param name="page">Page.</param>
		/// <param name="assetName">Asset name.</param>
		public void RemovePage(SpritePage page, string assetName)
		{
			// Removal must use the same asset name the page was added with, or the reverse list
			// keeps stale entries.
			for (int i = 0; i < page.sprites.Count; ++i)
			{
				spriteAssets.Remove(page.spritePaths[i]);
				pages.Remove(assetName, page.spritePaths[i]);
			}
		}

		/// <summary>
		/// Gets the page of sprite.
		/// </summary>
		/// <returns>The page of sprite.</returns>
		/// <param name="assetName">Asset name.</param>
		public string GetPageOfSprite(string assetName)
		{
			string pageName = null;
			spriteAssets.TryGetValue(assetName, out pageName);
			return pageName;
		}

		/// <summary>
		/// Implementation of IJsonSerializable.ToJson()
		/// </summary>
		/// <returns>The json.</returns>
		public JSONObject ToJson()
		{
			JSONObject output = new JSONObject();
			// Writes one JSON array of sprite paths per atlas; the reverse lookup is rebuilt from
			// these arrays on load.
			foreach (var entry in pages)
			{
				JSONArray spritePaths = new JSONArray();
				output[entry.Key] = spritePaths;
				foreach (var spritePath in entry.Value)
				{
					spritePaths.Add(spritePath);
				}
			}

			return output;
		}

		/// <summary>
		/// Implementation of IJsonSerializable.FromJson(JSONObject)
		/// </summary>
		/// <param name="json">Json.</param>
		public void FromJson(JSONObject json)
		{
			// Each value must be a JSON array of strings, or the casts throw. A sprite listed
			// under two atlases keeps the first and logs an error for the second.
			foreach (KeyValuePair<string, JSONValue> entry in json)
			{
				JSONArray spritePaths = (JSONArray)entry.Value;
				foreach (JSONValue item in spritePaths)
				{
					string sprite = (string)item;
					try
					{
						spriteAssets.Add(sprite, entry.Key);
					}
					catch (System.ArgumentException e)
					{
						Log.Error("Unable to add sprite to assets.  name='" + sprite + "'  entry key='" + entry.Key + "'.  Exception message: " + e.Message);
					}
					try
					{
						pages.Add(entry.Key, sprite);
					}
					catch (System.ArgumentException e)
					{
						Log.Error("Unable to add sprite to page.  name='" + sprite + "'  entry key='" + entry.Key + "'.  Exception message: " + e.Message);
					}
				}
			}
		}
	}
}
