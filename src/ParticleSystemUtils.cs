/*
 * Collects the particle systems below this object once at start. Callers can then play, stop or
 * clear them all or by name, or spawn an extra effect from Resources. The object can also remove
 * itself after a delay, or once every tracked system has finished.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ParticleSystemUtils : MonoBehaviour {
		
	public bool TimedKillSelf{
		get{ return timedKillSelf; }
		set{ timedKillSelf = value; }
	}
	public float TimedKillSelfTime{
		get{ return timedKillSelfTime; }
		set{ timedKillSelfTime = value; }
	}
	
	public bool DestroyWhenDone{
		get { return destroyWhenDone; }
		set { destroyWhenDone = value; }
	}

	[SerializeField]
	private bool timedKillSelf = false;
	[SerializeField]
	private float timedKillSelfTime = 1f;
	[SerializeField]
	private bool destroyWhenDone = false;
	/// <summary>
	/// Filled only in Start, so systems added later aren't tracked. Destroyed ones stay as null
	/// entries, which each loop skips.
	/// </summary>
	List<ParticleSystem> psRecursive = new List<ParticleSystem>();
	
	// Use this for initialization
	private void Start () {	
		// Get all particle systems of this GameObject and its child
		FindChildParticleSystems(transform);
		
		//Our below code:
		if(timedKillSelf){		
			StartCoroutine(KillSelf());
		}
	}
	
	private IEnumerator KillSelf(){
		//wait for the time specified:		
		if(timedKillSelfTime > Mathf.Epsilon)
			yield return new WaitForSeconds(timedKillSelfTime);
		//kill the game object:
		DestroyObject(gameObject);
	}

	// Update is called once per frame
	public void Update () {
		if( destroyWhenDone )
		{
			bool alive = true;
			foreach( ParticleSystem ps in psRecursive )
			{
				if( ps != null && ps.IsAlive() )
				{
					// Cleared whenever a tracked system is still alive, so the object is destroyed
					// only when none are, including when the list is empty.
					alive = false;
				}
			}

			if( alive )
			{
				GameObject.Destroy(gameObject);
			}
		}
	}

	//Trigger Method:
	public void PSPlay(string name){
		// By-name calls act only on the first match in collection order.
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null && ps.name == name){
				ps.Play();
				return;
			}
		}
	}
	
	public void PSPlayAll(){
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null){
				ps.Play();
			}
		}
	}
	
	public void PSStop(string name){
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null && ps.name == name){
				ps.Stop();
				return;
			}
		}
	}
	
	public void PSStopAll(){
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null){
				ps.Stop();
			}
		}
	}
	
	public void PSClear(string name){
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null && ps.name == name){
				ps.Clear();
				return;
			}
		}
	}
	
	public void PSClearAll(){
		foreach(ParticleSystem ps in psRecursive){
			if(ps!=null){
				ps.Clear();
			}
		}
	}

	public void PSCreateParticlePrefab(string prefabName)
	{
		if( string.IsNullOrEmpty(prefabName) )
		{
			return;
		}

		UnityEngine.Object prefab = Resources.Load("UI/Prefab/Particle/" + prefabName);
		if( prefab == null )
		{
			return;
		}
		
		// Spawned at the parent's position and re-parented there, so this object needs a parent.
		GameObject particleSystemGO = (GameObject)Instantiate(prefab, transform.parent.position, Quaternion.identity);
		particleSystemGO.transform.SetParent(transform.parent, true);
	}

	private void FindChildParticleSystems(Transform parent)
	{
		foreach (Transform child in parent)
		{
			// Only descendants are searched, depth first; a system on this object itself isn't
			// added.
			ParticleSystem ps = child.GetComponent<ParticleSystem>();
			if (ps != null)
			{
				psRecursive.Add(ps);
			}
			FindChildParticleSystems(child);
	
		}
	}
}
