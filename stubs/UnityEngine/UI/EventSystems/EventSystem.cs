// Stand-in for the Unity engine's EventSystem: selection, raycasts over all raycasters, and the per-frame run of the input module.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Keeps the selected object, raycasts through every enabled raycaster and, each frame,
	/// runs the first enabled input module on its GameObject.
	/// </summary>
	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();

		GameObject m_CurrentSelected;
		bool m_SelectionGuard;
		BaseInputModule m_CurrentInputModule;

		/// <summary>The event system in use (the first enabled one).</summary>
		public static EventSystem current
		{
			get
			{
				systems.RemoveAll(s => s == null);
				return systems.Count > 0 ? systems[0] : null;
			}
			set
			{
				int index = systems.IndexOf(value);
				if (index > 0)
				{
					systems.RemoveAt(index);
					systems.Insert(0, value);
				}
			}
		}

		/// <summary>Pixels a pointer must move before a drag starts.</summary>
		public int pixelDragThreshold = 5;

		/// <summary>Object selected when the system starts.</summary>
		public GameObject firstSelectedGameObject;

		/// <summary>The selected object.</summary>
		public GameObject currentSelectedGameObject
		{
			get { return m_CurrentSelected; }
		}

		/// <summary>True while a selection change is being sent.</summary>
		public bool alreadySelecting
		{
			get { return m_SelectionGuard; }
		}

		/// <inheritdoc/>
		protected override void OnEnable()
		{
			base.OnEnable();
			if (!systems.Contains(this))
			{
				systems.Add(this);
			}
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			if (m_CurrentInputModule != null)
			{
				m_CurrentInputModule.DeactivateModule();
				m_CurrentInputModule = null;
			}
			systems.Remove(this);
			base.OnDisable();
		}

		/// <inheritdoc/>
		protected override void Start()
		{
			base.Start();
			if (firstSelectedGameObject != null && m_CurrentSelected == null)
			{
				SetSelectedGameObject(firstSelectedGameObject);
			}
		}

		/// <summary>Selects an object, sending deselect to the old one and select to the new one.</summary>
		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (m_SelectionGuard)
			{
				Debug.LogError("Attempting to select " + (selected == null ? "null" : selected.name) + " while already selecting an object.");
				return;
			}
			m_SelectionGuard = true;
			try
			{
				if (selected == m_CurrentSelected)
				{
					return;
				}
				ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
				m_CurrentSelected = selected;
				ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
			}
			finally
			{
				m_SelectionGuard = false;
			}
		}

		/// <summary>Selects an object.</summary>
		public void SetSelectedGameObject(GameObject selected)
		{
			SetSelectedGameObject(selected, new BaseEventData(this));
		}

		/// <summary>
		/// Raycasts through every enabled raycaster and fills the list, topmost first:
		/// higher sort priority first, then higher draw depth, then nearer.
		/// </summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			foreach (BaseRaycaster raycaster in BaseRaycaster.GetAll())
			{
				if (raycaster == null || !raycaster.IsActive())
				{
					continue;
				}
				raycaster.Raycast(eventData, raycastResults);
			}
			List<KeyValuePair<int, RaycastResult>> ordered = new List<KeyValuePair<int, RaycastResult>>();
			for (int i = 0; i < raycastResults.Count; i++)
			{
				ordered.Add(new KeyValuePair<int, RaycastResult>(i, raycastResults[i]));
			}
			ordered.Sort((a, b) =>
			{
				int c = CompareResults(a.Value, b.Value);
				return c != 0 ? c : a.Key.CompareTo(b.Key);
			});
			raycastResults.Clear();
			foreach (KeyValuePair<int, RaycastResult> pair in ordered)
			{
				RaycastResult result = pair.Value;
				result.index = raycastResults.Count;
				raycastResults.Add(result);
			}
		}

		static int CompareResults(RaycastResult a, RaycastResult b)
		{
			if (a.module != b.module && a.module != null && b.module != null)
			{
				int priority = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
				if (priority != 0)
				{
					return priority;
				}
			}
			if (a.sortingOrder != b.sortingOrder)
			{
				return b.sortingOrder.CompareTo(a.sortingOrder);
			}
			if (a.depth != b.depth)
			{
				return b.depth.CompareTo(a.depth);
			}
			return a.distance.CompareTo(b.distance);
		}

		/// <summary>Runs one frame of the first enabled, supported input module on this object.</summary>
		protected virtual void Update()
		{
			if (current != this)
			{
				return;
			}
			BaseInputModule module = null;
			foreach (BaseInputModule candidate in GetComponents<BaseInputModule>())
			{
				if (candidate.IsActive() && candidate.IsModuleSupported())
				{
					module = candidate;
					break;
				}
			}
			if (module != m_CurrentInputModule)
			{
				if (m_CurrentInputModule != null)
				{
					m_CurrentInputModule.DeactivateModule();
				}
				m_CurrentInputModule = module;
				if (module != null)
				{
					module.ActivateModule();
				}
			}
			if (m_CurrentInputModule != null)
			{
				m_CurrentInputModule.UpdateModule();
				m_CurrentInputModule.Process();
			}
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return "<EventSystem selected=" + (m_CurrentSelected == null ? "null" : m_CurrentSelected.name) + " module=" + (m_CurrentInputModule == null ? "null" : m_CurrentInputModule.GetType().Name) + ">";
		}
	}
}
