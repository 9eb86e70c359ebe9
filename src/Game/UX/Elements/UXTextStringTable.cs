namespace Princess.Game.UX.Elements
{
	using UI					= UnityEngine.UI;
	using UnityEngine;
	using Princess.Utils;
	using Princess.Game.Data;

	/// <summary>
	/// Use this instead of UI.Text for text that should come from the string table
	/// </summary>
	[UnityEngine.RequireComponent(typeof(UI.Text))]
	public class UXTextStringTable : MonoBehaviour
	{
		[HideInInspector]
		public string stringTableUid;

		private void Start()
		{
			// Without a registered string table the label keeps whatever text the prefab was
			// authored with.
			if (!Service.IsSet<StringData>())
			{
				return;
			}
			if (!string.IsNullOrEmpty(stringTableUid))
			{
				var text = GetComponent<UI.Text>();
				text.text = Service.Get<StringData>().GetString(stringTableUid);
			}
		}

	}
}
