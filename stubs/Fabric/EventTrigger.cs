// Stand-in for the Fabric audio middleware's EventTrigger component and EventTriggerType: no sound is played; the trigger only records that it fired.
using UnityEngine;

namespace Fabric
{
	/// <summary>
	/// When an EventTrigger posts its event.
	/// </summary>
	public enum EventTriggerType
	{
		Awake
	}

	/// <summary>
	/// Posts the Fabric event _eventName at the moment _eventTriggerType names. There is no audio:
	/// posting sets HasFired and logs. An Awake trigger whose name is set only after it was added
	/// (its Awake saw no name) posts when it starts.
	/// </summary>
	public class EventTrigger : MonoBehaviour
	{
		public string _eventName;
		public EventTriggerType _eventTriggerType;

		/// <summary>
		/// Whether the event was posted.
		/// </summary>
		public bool HasFired { get; private set; }

		private void Awake()
		{
			if (_eventTriggerType == EventTriggerType.Awake)
			{
				Post();
			}
		}

		private void Start()
		{
			if (_eventTriggerType == EventTriggerType.Awake && !HasFired)
			{
				Post();
			}
		}

		private void Post()
		{
			if (string.IsNullOrEmpty(_eventName))
			{
				return;
			}
			HasFired = true;
			Debug.Log("Fabric (stand-in): posted event " + _eventName);
		}
	}
}
