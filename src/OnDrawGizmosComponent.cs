/*
 * Forwards Unity's gizmo callbacks to subscribers as events, passing this GameObject so outside
 * code can draw gizmos for it.
 */
using UnityEngine;

public class OnDrawGizmosComponent : MonoBehaviour 
{
	public delegate void OnDrawGizmosHandler(GameObject obj);
	public event OnDrawGizmosHandler DrawGizmos;
	public event OnDrawGizmosHandler DrawGizmosSelected;

	// Use this for initialization
	public void Start() 
	{
	}
	
	public void OnDrawGizmos() 
	{
		if(DrawGizmos != null)
			DrawGizmos(gameObject);
	}

	public void OnDrawGizmosSelected() 
	{
		if(DrawGizmosSelected != null)
			DrawGizmosSelected(gameObject);
	}
}
