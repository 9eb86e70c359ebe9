/*
 * Copies the main camera's rotation to this object each frame, when a main camera exists.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
	public void Update()
	{
		if (Camera.main != null)
		{
			base.transform.rotation = Camera.main.transform.rotation;
		}
	}
}
