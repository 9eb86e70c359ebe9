using System;
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.UX.Elements;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens.ScreenHelpers
{
	/// <summary>
	/// The "required resources" panel of a screen that makes something from resources (a
	/// character unlock, an outfit, a facade). It lists each resource of the cost with the amount
	/// held against the amount needed, starts the completion when the player drags onto the drop
	/// target or presses the unlock button (only while CanComplete says yes), and for a resource
	/// that is short fills the show-me grid with the places that produce it.
	/// All elements are looked up with the prefix given to the constructor and are optional:
	/// prefix + "request_grid" (UXGrid, template prefix + "request_grid_item_template"),
	/// prefix + "request_unlock_button", prefix + "request_drag_item" (UXDragDropItem),
	/// prefix + "request_drop_target", and the ResourceGeneratorGrid's prefix +
	/// "request_taptip_grid". Each row has prefix + "request_item_icon" (Image),
	/// "request_item_amount_text" (Text), "request_item_checkmark", "request_item_button" (Button)
	/// and "request_item_drag" (UXDragDropItem).
	/// </summary>
	public class ResourceDragGrid<TParentScreen> where TParentScreen : ScreenBase
	{
		private const string REQUEST_GRID = "request_grid";
		private const string REQUEST_GRID_ITEM_TEMPLATE = "request_grid_item_template";
		private const string UNLOCK_BUTTON = "request_unlock_button";
		private const string DRAG_ITEM = "request_drag_item";
		private const string DROP_TARGET = "request_drop_target";
		private const string ICON_FOLDER = "UI/Textures/Icons/";

		private readonly string elementPrefix;
		private readonly TParentScreen screen;
		private readonly string characterUid;
		private readonly Action completeCallback;

		private readonly UXGrid requestGrid;
		private readonly Button unlockButton;
		private readonly ResourceGeneratorGrid resourceGeneratorGrid;

		private readonly List<RequiredResource> requiredResources = new List<RequiredResource>();
		private readonly List<UXRequiredResourceItem> rows = new List<UXRequiredResourceItem>();

		/// <summary>
		/// Asked before every completion; the grid completes only when it returns true. A null
		/// value counts as false.
		/// </summary>
		public Func<bool> CanComplete;

		/// <summary>
		/// Whether the show-me grid may list the tasks of this grid's own character too.
		/// </summary>
		public bool IncludeCharacterInShowMeGrid { get; set; }

		/// <summary>
		/// One entry of the cost: the resource uid and how much of it is needed.
		/// </summary>
		private struct RequiredResource
		{
			public string Uid;
			public int Amount;
		}

		/// <param name="elementPrefix">Prefix of every element name of this panel.</param>
		/// <param name="screen">The screen holding the elements.</param>
		/// <param name="canComplete">The first CanComplete.</param>
		/// <param name="characterUid">The owner (character or entity) the show-me grid is built for.</param>
		/// <param name="completeCallback">Called when the player completes while CanComplete is true.</param>
		public ResourceDragGrid(string elementPrefix, TParentScreen screen, Func<bool> canComplete, string characterUid, Action completeCallback)
		{
			this.elementPrefix = elementPrefix ?? string.Empty;
			this.screen = screen;
			this.CanComplete = canComplete;
			this.characterUid = characterUid;
			this.completeCallback = completeCallback;

			if (screen == null)
			{
				Log.Error("ResourceDragGrid created without a screen");
				return;
			}

			UXGrid grid;
			if (screen.TryGetElement<UXGrid>(this.elementPrefix + REQUEST_GRID, out grid))
			{
				GameObject template;
				if (screen.TryGetElement(this.elementPrefix + REQUEST_GRID_ITEM_TEMPLATE, out template))
				{
					grid.SetTemplateItem(this.elementPrefix + REQUEST_GRID_ITEM_TEMPLATE);
					requestGrid = grid;
				}
				else
				{
					Log.Warning("ResourceDragGrid: grid {0} has no item template", this.elementPrefix + REQUEST_GRID);
				}
			}

			if (screen.TryGetElement<Button>(this.elementPrefix + UNLOCK_BUTTON, out unlockButton))
			{
				unlockButton.onClick.AddListener(Complete);
			}

			UXDragDropItem dragItem;
			if (screen.TryGetElement<UXDragDropItem>(this.elementPrefix + DRAG_ITEM, out dragItem))
			{
				SetupDragItem(dragItem);
			}

			UXGrid generatorGrid;
			if (screen.TryGetElement<UXGrid>(this.elementPrefix + ResourceGeneratorGrid.RESOURCE_GENERATOR_GRID, out generatorGrid))
			{
				resourceGeneratorGrid = new ResourceGeneratorGrid(this.elementPrefix, screen, (showMeUid, taskUid, resourceUid) =>
				{
					Log.Debug("ResourceDragGrid: show-me {0} ({1}) for resource {2}", showMeUid, taskUid, resourceUid);
				});
			}
		}

		/// <summary>
		/// Shows the cost of itemUid: one row per cost entry ("amount:uid" strings as
		/// GameData.ParseReward reads them), replacing the previous rows, then refreshes the
		/// completion state.
		/// </summary>
		public void LoadRequiredItems(string itemUid, IEnumerable<string> cost)
		{
			requiredResources.Clear();

			if (cost != null)
			{
				foreach (string entry in cost)
				{
					if (string.IsNullOrEmpty(entry))
					{
						continue;
					}

					int amount;
					string uid;
					GameData.ScalarOperation operation;
					GameData.ParseReward(entry, out amount, out uid, out operation);
					if (string.IsNullOrEmpty(uid))
					{
						Log.Warning("ResourceDragGrid: unreadable cost '{0}' for {1}", entry, itemUid);
						continue;
					}
					requiredResources.Add(new RequiredResource { Uid = uid, Amount = amount });
				}
			}

			BuildRows();
			Refresh();
		}

		/// <summary>
		/// Updates the held amounts, the checkmarks and the unlock button from the player's
		/// current resources.
		/// </summary>
		private void Refresh()
		{
			foreach (UXRequiredResourceItem row in rows)
			{
				row.UpdateAmount();
			}

			if (unlockButton != null)
			{
				unlockButton.interactable = IsCompletable();
			}
		}

		/// <summary>
		/// How much of the resource the player holds; 0 without player data.
		/// </summary>
		private static int GetHeldAmount(string resourceUid)
		{
			PlayerData playerData = Service.Get<PlayerData>();
			return (playerData != null) ? playerData.GetScalar(resourceUid) : 0;
		}

		/// <summary>
		/// The first resource of the cost the player holds too little of, or null.
		/// </summary>
		private string FirstMissingResourceUid()
		{
			foreach (RequiredResource resource in requiredResources)
			{
				if (GetHeldAmount(resource.Uid) < resource.Amount)
				{
					return resource.Uid;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs the completion callback when CanComplete allows it; otherwise shows the sources of
		/// the first missing resource.
		/// </summary>
		private void Complete()
		{
			if (IsCompletable())
			{
				if (completeCallback != null)
				{
					completeCallback();
				}
				return;
			}

			string missing = FirstMissingResourceUid();
			if (missing != null)
			{
				ShowResourceSources(missing);
			}
		}

		/// <summary>
		/// Fills the show-me grid with the places that produce the resource; does nothing when the
		/// screen has no show-me grid.
		/// </summary>
		private void ShowResourceSources(string resourceUid)
		{
			if (resourceGeneratorGrid == null || string.IsNullOrEmpty(resourceUid))
			{
				return;
			}

			resourceGeneratorGrid.Enable(resourceUid, characterUid, IncludeCharacterInShowMeGrid);
		}

		private bool IsCompletable()
		{
			return CanComplete != null && CanComplete();
		}

		private void BuildRows()
		{
			if (requestGrid == null)
			{
				return;
			}

			requestGrid.Clear();
			rows.Clear();

			int order = 0;
			foreach (RequiredResource resource in requiredResources)
			{
				UXRequiredResourceItem row = new UXRequiredResourceItem(this, requestGrid, resource);
				if (row.UXItem == null)
				{
					continue;
				}
				requestGrid.AddItem(row.UXItem, row, order++, row.elementId);
				rows.Add(row);
			}
		}

		private void SetupDragItem(UXDragDropItem dragItem)
		{
			dragItem.OnDragStart = item => true;
			dragItem.OnDragRelease = (item, surface) =>
			{
				if (IsDropTarget(surface))
				{
					Complete();
				}
				return true;
			};
		}

		private bool IsDropTarget(GameObject surface)
		{
			string targetName = elementPrefix + DROP_TARGET;
			for (Transform xform = (surface != null) ? surface.transform : null; xform != null; xform = xform.parent)
			{
				if (xform.name == targetName)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// One row of the grid: a resource with its icon and held / needed amounts. Tapping it
		/// shows where the resource comes from; dragging it onto the drop target completes.
		/// </summary>
		private class UXRequiredResourceItem : UXGridItem<TParentScreen>
		{
			private const string ITEM_ICON = "request_item_icon";
			private const string ITEM_AMOUNT_TEXT = "request_item_amount_text";
			private const string ITEM_CHECKMARK = "request_item_checkmark";
			private const string ITEM_BUTTON = "request_item_button";
			private const string ITEM_DRAG = "request_item_drag";

			private readonly ResourceDragGrid<TParentScreen> owner;
			private readonly string resourceUid;
			private readonly int amountNeeded;
			private Text amountText;
			private GameObject checkmark;

			public UXRequiredResourceItem(ResourceDragGrid<TParentScreen> owner, UXGrid grid, RequiredResource resource)
				: base(owner.elementPrefix + "request_" + resource.Uid, resource.Uid, grid, owner.screen)
			{
				this.owner = owner;
				resourceUid = resource.Uid;
				amountNeeded = resource.Amount;

				BuildMainElements();
			}

			protected override void BuildMainElements()
			{
				if (uxItem == null)
				{
					return;
				}

				Image icon;
				if (TryGetSubElement(ITEM_ICON, out icon))
				{
					if (Item != null && !string.IsNullOrEmpty(Item.Icon))
					{
						LoadIcon(icon, ICON_FOLDER + Item.Icon);
					}
					else
					{
						icon.gameObject.SetActive(false);
					}
				}

				TryGetSubElement(ITEM_AMOUNT_TEXT, out amountText);

				screen.TryGetElement(SubElementName(ITEM_CHECKMARK), out checkmark);

				Button button;
				if (TryGetSubElement(ITEM_BUTTON, out button))
				{
					button.onClick.AddListener(() => owner.ShowResourceSources(resourceUid));
				}

				UXDragDropItem drag;
				if (TryGetSubElement(ITEM_DRAG, out drag))
				{
					owner.SetupDragItem(drag);
				}
			}

			/// <summary>
			/// Shows "held/needed" and the checkmark once enough is held.
			/// </summary>
			public void UpdateAmount()
			{
				int held = GetHeldAmount(resourceUid);
				if (amountText != null)
				{
					amountText.text = string.Format("{0}/{1}", held, amountNeeded);
				}
				if (checkmark != null)
				{
					checkmark.SetActive(held >= amountNeeded);
				}
			}

			private string SubElementName(string name)
			{
				return UXUtils.FormatAppendedName(owner.elementPrefix + name, elementId);
			}

			private bool TryGetSubElement<T>(string name, out T element) where T : MonoBehaviour
			{
				return screen.TryGetElement<T>(SubElementName(name), out element);
			}
		}
	}
}
