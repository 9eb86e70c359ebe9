/*
 * Dispatches pointer press, drag, hold, release and zoom calls to registered observers in
 * registration order, stopping at the first observer that returns Eaten and reporting whether any
 * did. Each send walks the shared observer list through a MutableIterator that is initialised on
 * entry and reset on every exit path. Unregistering removes the observer and passes its former
 * index to both iterators.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Princess.Utils;

namespace Princess.Game.UserInput
{
	public class UserInputManager
	{
		protected bool enabled;
		protected List<IUserInputObserver> observers = new List<IUserInputObserver>();

		private MutableIterator miter;
		private MutableIterator niter;
		private int maxFingers;
		
		/// <summary>
		/// Defaults to two fingers on mobile platforms and one elsewhere.
		/// </summary>
		public UserInputManager()
			: this( Application.isMobilePlatform ? 2 : 1 )
		{}

		public UserInputManager( int maxFingers )
		{
			this.maxFingers = maxFingers;
			enabled = false;
			miter = new MutableIterator();
			niter = new MutableIterator();
		}
		
		public int MaxFingers
		{
			get { return maxFingers; }
		}

		/// <summary>
		/// True only when more than one finger is allowed, for example two on mobile, and false for
		/// the single-finger default elsewhere.
		/// </summary>
		public bool SupportsMultiTouch
		{
			get { return maxFingers > 1; }
		}

		public void RegisterObserver(IUserInputObserver observer)
		{
			// Null is ignored and an observer already in the list is not added again, so the list
			// holds no duplicates.
			if ( observer == null ) return;

			int idx = observers.IndexOf( observer );
			if ( idx < 0 )
				observers.Add( observer );
		}

		public void UnregisterObserver( IUserInputObserver observer )
		{
			// An observer that is not in the list, including null, leaves the list and both
			// iterators untouched.
			int idx = observers.IndexOf( observer );
			if ( idx >= 0 )
			{
				observers.RemoveAt( idx );
				miter.OnRemove( idx );
				niter.OnRemove( idx );
			}
		}

		public EatResponse SendOnPress( int touchIndex, GameObject target, Vector2 screenPosition, Vector3 groundPosition )
		{
			// Observers are asked in list order, and the first Eaten ends the walk, so later
			// observers never see this press; the iterator is reset on both exits.
			miter.Init( observers );
			while ( miter.Active() )
			{
				IUserInputObserver observer = observers[miter.Index];
				if ( observer.OnPress( touchIndex, target, screenPosition, groundPosition ) == EatResponse.Eaten )
				{
					miter.Reset();
					return EatResponse.Eaten;
				}
				miter.Next();
			}
			miter.Reset();
			return EatResponse.NotEaten;
		}

		public EatResponse SendOnDrag( int touchIndex, Vector2 screenPosition, Vector3 groundPosition )
		{
			miter.Init( observers );
			while ( miter.Active() )
			{
				IUserInputObserver observer = observers[miter.Index];
				if ( observer.OnDrag( touchIndex, screenPosition, groundPosition ) == EatResponse.Eaten )
				{
					miter.Reset();
					return EatResponse.Eaten;
				}
				miter.Next();
			}
			miter.Reset();
			return EatResponse.NotEaten;
		}

		public EatResponse SendOnHold( int touchIndex, float holdTime, Vector2 screenPosition, Vector3 groundPosition  )
		{
			miter.Init( observers );
			while ( miter.Active() )
			{
				IUserInputObserver observer = observers[miter.Index];
				if ( observer.OnHold( touchIndex, holdTime, screenPosition, groundPosition ) == EatResponse.Eaten )
				{
					miter.Reset();
					return EatResponse.Eaten;
				}
				miter.Next();
			}
			miter.Reset();
			return EatResponse.NotEaten;
		}

		public EatResponse SendOnRelease( int touchIndex, GameObject target, Vector3 hitPoint, Vector2 screenPosition, Vector3 groundPosition  )
		{
			miter.Init( observers );
			while ( miter.Active() )
			{
				IUserInputObserver observer = observers[miter.Index];
				if ( observer.OnRelease( touchIndex, target, hitPoint, screenPosition, groundPosition ) == EatResponse.Eaten )
				{
					miter.Reset();
					return EatResponse.Eaten;
				}
				miter.Next();
			}
			miter.Reset();
			return EatResponse.NotEaten;
		}

		/// <summary>
		/// Same first-Eaten-wins loop as the pointer sends, carrying only the touch index and zoom
		/// delta.
		/// </summary>
		public EatResponse SendOnZoom( int touchIndex, float delta )
		{
			miter.Init( observers );
			while ( miter.Active() )
			{
				IUserInputObserver observer = observers[miter.Index];
				if ( observer.OnZoom( touchIndex, delta ) == EatResponse.Eaten )
				{
					miter.Reset();
					return EatResponse.Eaten;
				}
				miter.Next();
			}
			miter.Reset();
			return EatResponse.NotEaten;
		}
	}
}
