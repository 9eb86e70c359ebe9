/*
 * Drives a stitch effect on top of a PatchStitchMesh trail. Each frame it bobs the stitch handle
 * while the trail head sits above this object's height plus minimumParticleHeight. It switches the
 * head particles' sub-emitters on and off when that condition flips, and moves the tail particles
 * to a point along the trail. When the handle leaves the hierarchy, a coroutine shrinks the trail
 * to zero width and then deactivates this object.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PatchStitch : MonoBehaviour
{
	Transform cachedTransform;
	Vector3 stitchOriginalLocalPosition = Vector3.zero;

	public Transform stitchHandle;

	public PatchStitchMesh patchStitchMesh;

	public ParticleSystem fx_trailHead;
	/// <summary>
	/// Every ParticleSystem under fx_trailHead, including its own, collected in Start so that
	/// emission can be toggled together.
	/// </summary>
	ParticleSystem[] fx_trailHeadSubs;
	public float minimumParticleHeight = 0;
	
	public ParticleSystem fx_trailTail;
	/// <summary>
	/// Fraction along the trail for the tail effect, from 0 at the newest point toward 1 at the
	/// oldest live one.
	/// </summary>
	public float fxTailInterp = 1;

	/// <summary>
	/// Starts false, so emission is only switched once the head first rises above the threshold.
	/// </summary>
	bool lastParticleAllowed = false;

	/// <summary>
	/// A value of zero or more means the bob is running, and -1 means it is stopped. It defaults to
	/// 0, so the bob runs from the first frame.
	/// </summary>
	float animationT;
	public float animationDuration = 1;
	public float animationStrength = 1;
	public Vector3 animationDirection = Vector3.up;
	public AnimationCurve animationCurve;

	public Vector3 stitchOffset = Vector3.zero;

	bool animatingOut = false;
	public float animateOutDuration = 1;

	// Use this for initialization
	void Start()
	{
		cachedTransform = transform;

		stitchOriginalLocalPosition = Vector3.zero;

		fx_trailHeadSubs = fx_trailHead.GetComponentsInChildren<ParticleSystem>();
		

		// Makes the mesh trail sample the stitch handle.
		patchStitchMesh.followPoint = stitchHandle;
	}

	// Update is called once per frame
	void Update()
	{
		// The animatingOut flag keeps this from starting a second shrink coroutine on later
		// frames.
		if(!stitchHandle.gameObject.activeInHierarchy && !animatingOut)
		{
			StartCoroutine(AnimateOut());
		}

		if(animationT >= 0)
		{
			animationT += Time.deltaTime;

			float interp = Mathf.Clamp(animationT / animationDuration, 0, 1);
			if(animationCurve.length > 0)
				interp = animationCurve.Evaluate(interp);

			// The offset is centred on the original position. An interp of 0 gives
			// -0.5×animationStrength along animationDirection, and 1 gives +0.5×.
			Vector3 animationOffset = (animationDirection * (interp-0.5f) * animationStrength);
			animationOffset += stitchHandle.InverseTransformDirection(stitchOffset);
			stitchHandle.localPosition = stitchOriginalLocalPosition + animationOffset;

			if(animationT >= animationDuration)
			{
				// Subtracting the duration, instead of resetting to 0, loops the bob and keeps any
				// overshoot.
				animationT -= animationDuration;
			}
		}

		fx_trailTail.transform.position = patchStitchMesh.GetPosition(fxTailInterp);




		Vector3 headPosition = patchStitchMesh.GetPosition(0);
		Vector3 middlePoint = cachedTransform.position + Vector3.up * minimumParticleHeight;

		bool particleAllowed = headPosition.y > middlePoint.y;
		if(particleAllowed)
		{
			Vector3 p = headPosition;
			// The head effect follows the trail head's x and z but stays at this object's own
			// height.
			p.y = cachedTransform.position.y;
			fx_trailHead.transform.position = p;
		}
			
		if(particleAllowed != lastParticleAllowed)
		{
			for(int i=0; i<fx_trailHeadSubs.Length; ++i)
			{
				fx_trailHeadSubs[i].enableEmission = particleAllowed;
			}

			lastParticleAllowed = particleAllowed;

			if(particleAllowed)
			{
				// Restarting from 0 makes each rise of the head begin the bob from its low end.
				animationT = 0;
			}
			else
			{
				animationT = -1;
			}
		}


	}

	/// <summary>
	/// Scales the trail width linearly from 1 toward 0 through overrideScale. For example, with
	/// animateOutDuration 2 and outT 0.5, the width factor is 0.75. The object is deactivated once
	/// outT reaches the duration.
	/// </summary>
	IEnumerator AnimateOut()
	{

		animatingOut = true;
		float outT = 0;
		while(outT < animateOutDuration)
		{
			float interp = (outT / animateOutDuration);
			float widthFactor = Mathf.Lerp(1, 0, interp);

			patchStitchMesh.overrideScale = widthFactor;

			yield return null;
			outT += Time.deltaTime;
		}

		this.gameObject.SetActive(false);
	}
}
