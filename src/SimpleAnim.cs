/*
 * Plays or freezes one Animator state on this object at start, depending on playOnStart.
 */
using UnityEngine;

public class SimpleAnim : MonoBehaviour
{
	public string 	animState;
	public float 	normalizedStartTime;
	public bool 	playOnStart 	= true;
	public float	speed			= 1f;

	void Start()
	{
		if( playOnStart )
		{
			Play ();
		}
		else
		{
			Stop();
		}
	}

	public void Play()
	{
		playOnStart = true;
		
		Animator animator = GetComponent<Animator>();
		if(animator!=null)
		{
			animator.Play(animState, 0, normalizedStartTime);
			animator.speed = speed;
		}
	}
	
	public void Stop()
	{
		Animator animator = GetComponent<Animator>();
		if(animator!=null)
		{
			// Restarting the state at normalizedStartTime with zero speed holds that starting
			// pose.
			animator.Play(animState, 0, normalizedStartTime);
			animator.speed = 0;
		}
	}
}
