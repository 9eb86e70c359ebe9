/*
 * Holds a page of sprites in two parallel serialized lists, one of sprites and one of their paths,
 * filled only in editor builds. Load builds a path-to-index map once, and GetSprite resolves
 * through it, so lookups return null until Load has run. Page contents can be compared element by
 * element, or moved wholesale from another page.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Princess
{
	[ExecuteInEditMode]
	public class SpritePage : MonoBehaviour
	{

		public List<Sprite> sprites = new List<Sprite>();
		public List<string> spritePaths = new List<string>();


		Dictionary<string, int> loaded;

		/// <summary>
		/// Calls to this method are compiled out of builds that do not define UNITY_EDITOR, so
		/// pages are filled only in the editor.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void Add(string path, Sprite sprite)
		{
			sprites.Add(sprite);
			spritePaths.Add(path);
		}

		public bool Has(string path)
		{
			// Linear search of the path list, which works whether or not Load has run.
			return spritePaths.Contains(path);
		}

		public void Load()
		{
			// Runs once. Later calls keep the first map, even if the lists have changed since.
			if(loaded != null) return;
			
			loaded = new Dictionary<string, int>();
			for(int i = 0; i < sprites.Count; i++)
			{
				// Paths must be unique, since Dictionary.Add throws on a repeated key. Each path
				// must also sit at the same index as its sprite.
				loaded.Add(spritePaths[i], i);
			}
		}

		public Sprite GetSprite(string name)
		{
			if(loaded == null) return null;

			int index = -1;
			if(!loaded.TryGetValue(name, out index)) return null;
			// Guards against a map entry that no longer fits the sprite list.
			if(index < 0 || index >= sprites.Count) return null;

			Sprite sprite = sprites[index];
			return sprite;
		}

		/// <summary>
		/// Same counts, then the sprites in order compared with Unity's == and the paths in order
		/// compared as strings.
		/// </summary>
		public bool IsDataSameAs(SpritePage other)
		{
			if(other.sprites.Count != sprites.Count) return false;
			if(other.spritePaths.Count != spritePaths.Count) return false;

			for(int i = 0; i < sprites.Count; i++)
			{
				if(sprites[i] != other.sprites[i]) return false;
			}

			for(int i = 0; i < spritePaths.Count; i++)
			{
				if(spritePaths[i] != other.spritePaths[i]) return false;
			}

			return true;
		}

		public void SetDataFrom(SpritePage other)
		{
			// Light!
			sprites = other.sprites;
			// The other page's list objects are taken over rather than copied. The loaded map is
			// not reset, so a map built by an earlier Load stays in place.
			spritePaths = other.spritePaths;
			
			// New empty ones for the other one.
			other.sprites = new List<Sprite>();
			other.spritePaths = new List<string>();
		}

    }
}
