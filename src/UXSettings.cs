/*
 * Provides named UI colours and a length-based font size. Colours set in the inspector list are
 * copied into a name lookup at Start, and any name not found gives black. GetFontSize reads four
 * ConstantItem entries from the GameData service and shrinks the font linearly as a string grows
 * between the minimum and maximum name lengths. It falls back to 32 when any of its inputs is
 * missing.
 */
using System;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Config;
using Princess.Utils.Diagnostics;
using Boomlagoon.JSON;
using UnityEngine;

public class UXSettings : MonoBehaviour
{

	public List<UXColorValue> ColorValueList = new List<UXColorValue>();
	private Dictionary<string, UXColorValue> Colors = new Dictionary<string, UXColorValue>();

	public Color InvalidTextColor { get { return GetColor("text.invalid"); } }
	public Color ValidTextColor { get { return GetColor("text.valid"); } }
	public Color NormalTextColor { get { return GetColor("text"); } }

	[Serializable]
	public class UXColorValue
	{
		public string Name;
		public Color Color;
	}

	public void Start()
	{
		// Dictionary.Add throws if two entries share a name. Lookups made before Start find
		// nothing and return black.
		foreach(UXColorValue item in ColorValueList)
			Colors.Add(item.Name, item);
	}

	public Color GetColor(string name)
	{
		UXColorValue colorValue = null;
		
		// A missing name and a null entry both give black.
		if(!Colors.TryGetValue(name, out colorValue) || colorValue == null)
			return Color.black;
		return colorValue.Color;
	}

	public int GetFontSize(string str)
	{
		ConstantItem MAX_FONT_SIZE, MIN_FONT_SIZE, MAX_NAME_LENGTH, MIN_NAME_LENGTH;
		float factor;
		GameData gd = Service.Get<GameData>();
		if( gd != null )
		{
			gd.TryGetItem("UI_MAX_FONT_SIZE", out MAX_FONT_SIZE);
			gd.TryGetItem("UI_MIN_FONT_SIZE", out MIN_FONT_SIZE);
			gd.TryGetItem("UI_MAX_NAME_LENGTH", out MAX_NAME_LENGTH);
			gd.TryGetItem("UI_MIN_NAME_LENGTH", out MIN_NAME_LENGTH);

			// If any of the four items is missing, the size falls back to 32.
			if(null == MIN_NAME_LENGTH || null == MAX_NAME_LENGTH || null == MIN_FONT_SIZE || null == MAX_FONT_SIZE)
				return 32;
		}
		else
		{
			return 32;
		}

		if(null == str)
			return 32;
		// Strings at or below the minimum length get the maximum size, and those at or above the
		// maximum length get the minimum size. Neither end has the 4 subtracted below.
		if(str.Length <= MIN_NAME_LENGTH.IntValue)
			return MAX_FONT_SIZE.IntValue;
		if(str.Length >= MAX_NAME_LENGTH.IntValue)
			return MIN_FONT_SIZE.IntValue;

		factor = (float)(MAX_FONT_SIZE.IntValue - MIN_FONT_SIZE.IntValue) / (MAX_NAME_LENGTH.IntValue-MIN_NAME_LENGTH.IntValue);
		// Example with lengths 5 to 15 and sizes 40 to 20: factor = 20/10 = 2, so a 10-character
		// string gives 40 + 2×(5−10) − 4 = 26. The cast to int truncates any fraction.
		return (int)(MAX_FONT_SIZE.IntValue + (factor * (MIN_NAME_LENGTH.IntValue-str.Length)) - 4);
	}
}
