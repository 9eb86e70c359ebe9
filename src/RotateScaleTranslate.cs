/*
 * Applies constant per-second rotation, translation and scale changes to this transform's local
 * values every frame.
 */
using UnityEngine;

public class RotateScaleTranslate : MonoBehaviour 
{
	public Vector3 rotationAmount = Vector3.zero;
	public Vector3 scaleAmount = Vector3.zero;
	public Vector3 translationAmount = Vector3.zero;

	private const float MIN_SCALE = 0.05f;

	private void Update()
	{
		// Capping the step at 0.1 s keeps a long frame from causing one large jump.
		float dt = Mathf.Min(0.1f, Time.deltaTime);
			
		transform.localEulerAngles += rotationAmount * dt; 
		transform.localPosition += translationAmount * dt;

		// Once x drops to the bound, all axes snap to MIN_SCALE.
		if( transform.localScale.x > (MIN_SCALE + (scaleAmount.x * dt)) )
		{
			transform.localScale += scaleAmount * dt;
		}
		else
		{
			transform.localScale = new Vector3(MIN_SCALE, MIN_SCALE, MIN_SCALE);
		}
	}
}
