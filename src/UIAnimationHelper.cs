/*
 * Lets a parameterless public method run exitAnimationCallback, doing nothing when none is set.
 */
using UnityEngine;

public class UIAnimationHelper : MonoBehaviour
{

	public System.Action exitAnimationCallback;

	public void ExitScreenAnimationCallback()
	{
		if(exitAnimationCallback != null)
		{
			exitAnimationCallback();
		}
	}

}
