/*
 * Animates a Vector3 from its current reading to a target over a set time, reading and writing it
 * through caller-supplied delegates. Create attaches one tween component and records the start
 * value; Unity then runs Start and Update, which sample an eased fraction each frame until the
 * duration passes. End writes the exact target, runs the finish callback and removes the
 * component; Clear drops the callback before ending.
 */
using System;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;

public class AwesomeTweenVector3 : MonoBehaviour
{
	public enum Method
	{
		Linear,
		EaseIn,
		EaseOut,
		EaseInOut
	}

	private Vector3 from;

	private Vector3 to;

	private Action<Vector3> setter;

	private Func<Vector3> getter;

	private Action onFinished;

	public Method method;

	private float duration;

	private float elapsedTime;

	/// <summary>
	/// Every failure path (null root, a tween already on root, or an exception such as a null
	/// getter) still calls onFinished and returns null, so callers waiting on the callback
	/// continue.
	/// </summary>
	public static AwesomeTweenVector3 Create(GameObject root, Vector3 finalValue, float duration, Method method, Func<Vector3> getter, Action<Vector3> setter, Action onFinished)
	{
		try
		{
			if (root == null)
			{
				Log.Warning("Null root sent to AwesomeTweenVector3 create");
				if (onFinished != null)
				{
					onFinished();
				}
				return null;
			}
			AwesomeTweenVector3 awesomeTweenVector = root.GetComponent<AwesomeTweenVector3>();
			if (awesomeTweenVector != null)
			{
				Log.Warning("Attempted to add more than one AwesomeTweenVector3 component to root: {0}", root.name);
				if (onFinished != null)
				{
					onFinished();
				}
				return null;
			}
			awesomeTweenVector = root.AddComponent<AwesomeTweenVector3>();
			awesomeTweenVector.duration = duration;
			awesomeTweenVector.method = method;
			awesomeTweenVector.onFinished = onFinished;
			awesomeTweenVector.getter = getter;
			awesomeTweenVector.setter = setter;
			awesomeTweenVector.from = getter();
			awesomeTweenVector.to = finalValue;
			return awesomeTweenVector;
		}
		catch (Exception ex)
		{
			Log.Error(string.Format("AwesomeTweenVector3 encountered exception: Error: {0}, StackTrace: {1}", ex.Message, ex.StackTrace));
			if (onFinished != null)
			{
				onFinished();
			}
			return null;
		}
	}

	private void Start()
	{
		// A zero or negative duration snaps straight to the target, so Update never divides by
		// zero.
		if (duration <= 0f)
		{
			End();
		}
		else
		{
			elapsedTime = 0f;
		}
	}

	public void Update()
	{
		// Time comes from the ICore service, so a Core subclass that overrides DeltaTime changes
		// the tween's pace.
		float deltaTime = Service.Get<ICore>().DeltaTime;
		elapsedTime += deltaTime;
		if (elapsedTime >= duration)
		{
			End();
		}
		else
		{
			// Example: duration 2 and elapsedTime 0.5 give factor 0.25.
			float factor = elapsedTime / duration;
			Sample(factor);
		}
	}

	public void End()
	{
		setter(to);
		if (onFinished != null)
		{
			onFinished();
		}
		if (Application.isPlaying)
		{
			UnityEngine.Object.Destroy(this);
		}
		else
		{
			UnityEngine.Object.DestroyImmediate(this);
		}
	}

	public void Clear()
	{
		// Dropping the callback first means Clear snaps to the target without notifying the
		// caller.
		onFinished = null;
		elapsedTime = -1f;
		End();
	}

	private void Sample(float factor)
	{
		float t = Mathf.Clamp01(factor);
		if (method == Method.EaseIn)
		{
			// At t 0.5, EaseIn gives 1 - sin(pi/4), about 0.29, while EaseOut below gives about
			// 0.71.
			t = 1f - Mathf.Sin((float)Math.PI / 2f * (1f - t));
		}
		else if (method == Method.EaseOut)
		{
			t = Mathf.Sin((float)Math.PI / 2f * t);
		}
		else if (method == Method.EaseInOut)
		{
			// Subtracting one sine period divided by 2pi keeps 0, 0.5 and 1 fixed and flattens
			// both ends; t 0.25 becomes about 0.09.
			t -= Mathf.Sin(t * ((float)Math.PI * 2f)) / ((float)Math.PI * 2f);
		}
		setter(from * (1f - t) + to * t);
	}
}
