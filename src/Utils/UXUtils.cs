using System.Collections.Generic;

using UnityEngine;

using Princess.Game.Cameras;
using Princess.Game.Data.Items;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils.Diagnostics;

namespace Princess.Utils
{
	/// <summary>
	/// UI helpers: the naming of cloned UI elements, cloning templates, sizing and stretching rect
	/// transforms, world-to-screen positions, and opening the "not enough" screens.
	/// </summary>
	public static class UXUtils
	{
		/// <summary>
		/// Separator between an element's name and the name appended to it.
		/// </summary>
		public const string APPENDED_NAME_SEPARATOR = "_";

		#region Names

		/// <summary>
		/// The key of element name inside the clone identified by appendName: "name_appendName",
		/// or name alone when appendName is empty.
		/// </summary>
		public static string FormatAppendedName(string name, string appendName)
		{
			if (string.IsNullOrEmpty(appendName))
			{
				return name;
			}
			return name + APPENDED_NAME_SEPARATOR + appendName;
		}

		/// <summary>
		/// Renames every object below gameObject to FormatAppendedName(its name, appendName), and
		/// gameObject itself too when appendToRoot.
		/// </summary>
		public static void AppendNameRecursively(GameObject gameObject, string appendName, bool appendToRoot)
		{
			if (gameObject == null)
			{
				return;
			}

			if (appendToRoot)
			{
				gameObject.name = FormatAppendedName(gameObject.name, appendName);
			}

			Transform xform = gameObject.transform;
			for (int i = 0, count = xform.childCount; i < count; ++i)
			{
				AppendNameRecursively(xform.GetChild(i).gameObject, appendName, true);
			}
		}

		#endregion

		#region Clones

		/// <summary>
		/// A copy of template (named like it) set up under parent by SetupCloneGameObject; null
		/// when template or parent is missing.
		/// </summary>
		public static GameObject CloneGameObject(GameObject template, string name, GameObject parent, bool appendName)
		{
			if (template == null || parent == null)
			{
				return null;
			}

			GameObject clone = Object.Instantiate(template);
			if (clone == null)
			{
				Log.Error("UXUtils.CloneGameObject: unable to clone {0}", template.name);
				return null;
			}
			clone.name = template.name;

			SetupCloneGameObject(clone, template, name, parent, appendName);
			return clone;
		}

		/// <summary>
		/// Puts clone under parent with template's local placement (and rect layout), appends name
		/// to the names of its whole tree when appendName, and activates it (templates are kept
		/// hidden).
		/// </summary>
		public static void SetupCloneGameObject(GameObject clone, GameObject template, string name, GameObject parent, bool appendName)
		{
			if (clone == null)
			{
				return;
			}

			if (parent != null)
			{
				clone.transform.SetParent(parent.transform, false);
			}

			if (template != null && template != clone)
			{
				Transform from = template.transform;
				Transform to = clone.transform;
				to.localPosition = from.localPosition;
				to.localRotation = from.localRotation;
				to.localScale = from.localScale;

				RectTransform fromRect = from as RectTransform;
				RectTransform toRect = to as RectTransform;
				if (fromRect != null && toRect != null)
				{
					toRect.anchorMin = fromRect.anchorMin;
					toRect.anchorMax = fromRect.anchorMax;
					toRect.pivot = fromRect.pivot;
					toRect.sizeDelta = fromRect.sizeDelta;
					toRect.anchoredPosition = fromRect.anchoredPosition;
				}
			}

			if (appendName)
			{
				AppendNameRecursively(clone, name, true);
			}

			clone.SetActive(true);
		}

		#endregion

		#region Layout

		/// <summary>
		/// The element's scaled width and height (depth 0); Vector3.one when there is no rect.
		/// </summary>
		public static Vector3 CalculateElementSize(RectTransform rectTransform)
		{
			if (rectTransform == null)
			{
				return Vector3.one;
			}

			Rect rect = rectTransform.rect;
			Vector3 scale = rectTransform.localScale;
			return new Vector3(rect.width * scale.x, rect.height * scale.y, 0f);
		}

		/// <summary>
		/// Anchors the rect to its parent's corners with no offsets, so it fills the parent.
		/// </summary>
		public static void StretchFull(RectTransform rectTransform)
		{
			if (rectTransform == null)
			{
				return;
			}

			rectTransform.anchorMin = Vector2.zero;
			rectTransform.anchorMax = Vector2.one;
			rectTransform.offsetMin = Vector2.zero;
			rectTransform.offsetMax = Vector2.zero;
		}

		/// <summary>
		/// Screen position of a world point as the world camera sees it (the LocationCamera
		/// service, else the main camera); the point's x and y when there is no camera.
		/// </summary>
		public static Vector2 WorldToScreenPosition(Vector3 worldPosition)
		{
			LocationCamera locationCamera = Service.Get<LocationCamera>();
			if (locationCamera != null && locationCamera.MainCamera != null)
			{
				return locationCamera.WorldToScreenPoint(worldPosition);
			}

			Camera camera = Camera.main;
			if (camera != null)
			{
				return camera.WorldToScreenPoint(worldPosition);
			}

			Log.Warning("UXUtils.WorldToScreenPosition: no camera");
			return worldPosition;
		}

		#endregion

		#region Screens

		/// <summary>
		/// Opens the "not enough currency" screen for the first entry of cost; actionAttempted is
		/// handed on to the store. Nothing happens while one is already open.
		/// </summary>
		public static void ShowNotEnoughScreen(IEnumerable<string> cost, string actionAttempted, bool closeOthers = false)
		{
			ScreenManager screenManager = Service.Get<ScreenManager>();
			if (screenManager != null && screenManager.GetScreen<NotEnoughScreen>() != null)
			{
				return;
			}

			NotEnoughScreen screen = new NotEnoughScreen(cost ?? new string[0], actionAttempted, closeOthers);
			screen.Load();
		}

		/// <summary>
		/// Opens the "not enough of this entity" screen. Nothing happens while one is already open.
		/// </summary>
		public static void ShowNotEnoughEntityFoundScreen(EntityItem entityItem)
		{
			ScreenManager screenManager = Service.Get<ScreenManager>();
			if (screenManager != null && screenManager.GetScreen<NotEnoughEntitiesFoundScreen>() != null)
			{
				return;
			}

			NotEnoughEntitiesFoundScreen screen = new NotEnoughEntitiesFoundScreen(entityItem);
			screen.Load();
		}

		#endregion
	}
}
