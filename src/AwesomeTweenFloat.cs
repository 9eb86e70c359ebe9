/*
 * Animates one float as a component on a GameObject, from the getter's value at creation to a
 * final value, and writes each step through the setter. Create configures the component. Update
 * adds the core service's delta time and samples an eased curve, and End writes the exact final
 * value, runs onFinished and removes the component.
 */
using UnityEngine;
using System;
using Princess.Utils;

public class AwesomeTweenFloat : MonoBehaviour
{
    public enum Method
    {
        Linear,
        EaseIn,
        EaseOut,
        EaseInOut
    }

    private float from;
    private float to;
    private Action<float> setter;
    private Action onFinished;

    public Method method;
    private float duration;
    private float elapsedTime;

    public static AwesomeTweenFloat Create(GameObject root, float finalValue, float duration, Method method,
        Func<float> getter, Action<float> setter, Action onFinished)
    {
        var tween = root.AddComponent<AwesomeTweenFloat>();
        tween.duration = duration;
        tween.method = method;
        tween.onFinished = onFinished;
        tween.setter = setter;

        // The start value is read only once, here, so any outside change to the value is
        // overwritten on the next sample.
        tween.from = getter();
        tween.to = finalValue;

        return tween;
    }

    void Start()
    {
        // A zero or negative duration finishes at once, before any Update runs.
        if (duration <= 0f)
        {
            End();
            return;
        }

        elapsedTime = 0; 
    }
        
    public void Update()
    {
        var dt = Service.Get<ICore>().DeltaTime;
        elapsedTime += dt;

        // the tween is over.
        if (elapsedTime >= duration)
        {
            End();
            return;
        }

        var progress = elapsedTime / duration;
        Sample(progress);
    }

    public void End()
    {
        setter(to);

        if (onFinished != null)
        {
            onFinished();
        }

        // Deferred Destroy applies in play mode; outside it the component is removed with
        // DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(this);
        }
        else
        {
            DestroyImmediate(this);
        }
    }

    private void Sample(float factor)
    {
        float t = Mathf.Clamp01(factor);

        if (method == Method.EaseIn)
        {
            t = 1f - Mathf.Sin(0.5f * Mathf.PI * (1f - t));
        }
        else if (method == Method.EaseOut)
        {
            t = Mathf.Sin(0.5f * Mathf.PI * t);
        }
        else if (method == Method.EaseInOut)
        {
            // This sine-corrected curve gives 0 at t=0, 0.5 at t=0.5 and 1 at t=1, with zero slope
            // at both ends.
            t -= Mathf.Sin(t * 2f * Mathf.PI) / (2f * Mathf.PI);
        }
                
        setter(from * (1f - t) + to * t);
    }
}
