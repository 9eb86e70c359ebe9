// Stand-in for the Unity engine's event-system handler interfaces (pointer, drag, scroll, selection, submit).
namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Marker base of every interface the event system can deliver to.
	/// </summary>
	public interface IEventSystemHandler
	{
	}

	/// <summary>Receives the pointer entering the object.</summary>
	public interface IPointerEnterHandler : IEventSystemHandler
	{
		/// <summary>Called when the pointer enters.</summary>
		void OnPointerEnter(PointerEventData eventData);
	}

	/// <summary>Receives the pointer leaving the object.</summary>
	public interface IPointerExitHandler : IEventSystemHandler
	{
		/// <summary>Called when the pointer leaves.</summary>
		void OnPointerExit(PointerEventData eventData);
	}

	/// <summary>Receives a press on the object.</summary>
	public interface IPointerDownHandler : IEventSystemHandler
	{
		/// <summary>Called on press.</summary>
		void OnPointerDown(PointerEventData eventData);
	}

	/// <summary>Receives the release of a press that started on the object.</summary>
	public interface IPointerUpHandler : IEventSystemHandler
	{
		/// <summary>Called on release.</summary>
		void OnPointerUp(PointerEventData eventData);
	}

	/// <summary>Receives a press and release on the same object.</summary>
	public interface IPointerClickHandler : IEventSystemHandler
	{
		/// <summary>Called on click.</summary>
		void OnPointerClick(PointerEventData eventData);
	}

	/// <summary>Receives the moment a drag target is found, before the drag starts.</summary>
	public interface IInitializePotentialDragHandler : IEventSystemHandler
	{
		/// <summary>Called when a drag may start.</summary>
		void OnInitializePotentialDrag(PointerEventData eventData);
	}

	/// <summary>Receives the start of a drag.</summary>
	public interface IBeginDragHandler : IEventSystemHandler
	{
		/// <summary>Called when the drag starts.</summary>
		void OnBeginDrag(PointerEventData eventData);
	}

	/// <summary>Receives each drag move.</summary>
	public interface IDragHandler : IEventSystemHandler
	{
		/// <summary>Called on each drag move.</summary>
		void OnDrag(PointerEventData eventData);
	}

	/// <summary>Receives the end of a drag.</summary>
	public interface IEndDragHandler : IEventSystemHandler
	{
		/// <summary>Called when the drag ends.</summary>
		void OnEndDrag(PointerEventData eventData);
	}

	/// <summary>Receives a drag released over the object.</summary>
	public interface IDropHandler : IEventSystemHandler
	{
		/// <summary>Called on drop.</summary>
		void OnDrop(PointerEventData eventData);
	}

	/// <summary>Receives scroll-wheel input.</summary>
	public interface IScrollHandler : IEventSystemHandler
	{
		/// <summary>Called on scroll.</summary>
		void OnScroll(PointerEventData eventData);
	}

	/// <summary>Receives a per-frame call while selected.</summary>
	public interface IUpdateSelectedHandler : IEventSystemHandler
	{
		/// <summary>Called each frame while selected.</summary>
		void OnUpdateSelected(BaseEventData eventData);
	}

	/// <summary>Receives becoming the selected object.</summary>
	public interface ISelectHandler : IEventSystemHandler
	{
		/// <summary>Called on select.</summary>
		void OnSelect(BaseEventData eventData);
	}

	/// <summary>Receives losing the selection.</summary>
	public interface IDeselectHandler : IEventSystemHandler
	{
		/// <summary>Called on deselect.</summary>
		void OnDeselect(BaseEventData eventData);
	}

	/// <summary>Receives the submit action.</summary>
	public interface ISubmitHandler : IEventSystemHandler
	{
		/// <summary>Called on submit.</summary>
		void OnSubmit(BaseEventData eventData);
	}
}
