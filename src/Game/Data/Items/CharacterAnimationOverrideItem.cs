using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
	/// <summary>
	/// Associates character animations with replacement animations.  The lookup key will be the original animation.
	/// </summary>
	public class CharacterAnimationOverrideItem : BaseItem
	{
		public List<KeyValuePair<string, string>> Animations;

		public CharacterAnimationOverrideItem (Row row, Catalog catalog)
			: base(row, catalog)
		{
			Animations = new List<KeyValuePair<string, string>>();
			// Every column except uid becomes an override pair, with the column name as the
			// original animation and the cell as its replacement.
			JSONObject allFields = row.GetAllFields();
			foreach (var e in allFields)
			{
				// skip uid field - it has already been read.
				if (e.Key.ToLower() == "uid")
					continue;

				Animations.Add(new KeyValuePair<string, string>(e.Key, (string) e.Value));
			}

		}
	}
}
