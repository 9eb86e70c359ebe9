/*
 * Stores the serialized setup of one moment: its type, out delay, hide, epic and exterior flags, a
 * task id and animation name, and a list of actors, each with starting and reward outfits, a prop,
 * an attachment point and four animation slots.
 */
using UnityEngine;
using System.Collections.Generic;

public class MomentInfo : MonoBehaviour
{
    public MomentType momentType;

	public 	int 	outDelay;
	
    public bool hide = false;
	public bool epic = false;
	public bool exterior = true;

	[System.Serializable]
	public class MomentActorAttached
	{
		public 	GameObject outfitStarting;
		public 	GameObject outfitReward;
		public 	GameObject prop;
		public 	Transform attachment;
		/// <summary>
		/// The name fields start empty rather than null, so code reading a default instance gets an
		/// empty string.
		/// </summary>
		public 	string actorName = string.Empty;
		public 	string outfitStartingName = string.Empty;
		public 	string outfitRewardName = string.Empty;
		public 	string propName = string.Empty;

        // Use getter properties, not the actual elements below.
        public AnimationClip[] clips = new AnimationClip[4];
		/// <summary>
		/// Both arrays are read by fixed index through the getters below: 0 in, 1 loop, 2 out, 3
		/// walk. Each array must keep at least four entries or those getters throw.
		/// </summary>
		public string[] animationNames = new string[]{string.Empty, string.Empty, string.Empty, string.Empty};

		public AnimationClip inClip
		{
			get
			{
				return clips[0];
			}
		}

		public AnimationClip loopClip
		{
			get
			{
				return clips[1];
			}
		}
		
		public AnimationClip outClip
		{
			get
			{
				return clips[2];
			}
		}
		
		public AnimationClip walkClip
		{
			get
			{
				return clips[3];
			}
		}

		public string inClipName
		{
			get
			{
				return animationNames[0];
			}
		}

		public string loopClipName
		{
			get
			{
				return animationNames[1];
			}
		}
		
		public string outClipName
		{
			get
			{
				return animationNames[2];
			}
		}
		
		public string walkClipName
		{
			get
			{
				return animationNames[3];
			}
		}

	}

    [System.Serializable]
    public enum MomentType
    {
        Single,
        Tandem,
        Wandering
    }

	public 	List<MomentActorAttached> 	TaskActors = new List<MomentActorAttached>();

	public 	string 				TaskUID = string.Empty;
	public 	string 				taskAnimation = string.Empty;
}
