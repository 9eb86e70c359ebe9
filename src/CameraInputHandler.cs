/*
 * Forwards drag, zoom and pointer-up input to the LocationCamera service, skipping the call when
 * that service is unset, and always answers NotEaten so other handlers still receive each event.
 */
using Princess.Game.Cameras;
using Princess.Game.UserInput;
using Princess.Utils;
using UnityEngine;
using UnityEngine.EventSystems;

public class CameraInputHandler : MonoBehaviour, IEventSystemHandler, IGameDragHandler, IGamePointerUpHandler, IGameZoomHandler
{
	public EatResponse OnGamePointerUp(GamePointerUpEventData eventData)
	{
		LocationCamera locationCamera = Service.Get<LocationCamera>();
		if (locationCamera == null)
		{
			return EatResponse.NotEaten;
		}
		locationCamera.EndDrag();
		return EatResponse.NotEaten;
	}

	public EatResponse OnGameZoom(GameZoomEventData eventData)
	{
		LocationCamera locationCamera = Service.Get<LocationCamera>();
		if (locationCamera == null)
		{
			return EatResponse.NotEaten;
		}
		locationCamera.Zoom(eventData.delta);
		return EatResponse.NotEaten;
	}

	public EatResponse OnGameDrag(GameDragEventData eventData)
	{
		LocationCamera locationCamera = Service.Get<LocationCamera>();
		if (locationCamera == null)
		{
			return EatResponse.NotEaten;
		}
		// The vector points from the current ground point back to where the press began; moves
		// with squared length at or below 1e-5 are ignored.
		Vector3 vector = eventData.groundPressPosition - eventData.groundPosition;
		if (vector.sqrMagnitude > 1E-05f)
		{
			locationCamera.Drag(vector);
		}
		return EatResponse.NotEaten;
	}
}
