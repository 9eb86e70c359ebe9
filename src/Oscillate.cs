/*
 * Sways this object around its start position using per-axis sine offsets: amount sets the size
 * and rate the angular speed in radians per second.
 */
using UnityEngine;

public class Oscillate : MonoBehaviour 
{
	public Vector3 rate;
	public Vector3 amount;
	private Vector3 startingPosition;
	private Transform xform;
	
	private void Start()
	{
		xform = transform;
		startingPosition = xform.position;
	}
	
	private void Update()
	{
		// Resetting first overwrites any other movement of this transform each frame.
		xform.position = startingPosition;
		xform.position += new Vector3(amount.x * Mathf.Sin(Time.time * rate.x),
		                              amount.y * Mathf.Sin(Time.time * rate.y),
                                      amount.z * Mathf.Sin(Time.time * rate.z));
	}
}
