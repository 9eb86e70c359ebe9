/*
 * Keeps the player's character instances keyed by uid, creating the dictionary in Attach, so other
 * calls must come after Attach. Add replaces any entry with the same uid and still raises
 * CharacterAddedEvent; Remove raises nothing.
 */
using System.Collections.Generic;
using Boomlagoon.JSON;
using EpPathFinding.cs;

using Princess.Game.Data.Items;
using Princess.Game.World.Module;
using Princess.Utils;

namespace Princess.Game.Player.Module
{
	public class CharacterModule : Module<GamePlayer>
	{
		public delegate void CharacterAddedHandler(CharacterItem.Instance character);
		public event CharacterAddedHandler CharacterAddedEvent;

		private Dictionary<string, CharacterItem.Instance> characters;

		public CharacterModule() { }

		public Dictionary<string, CharacterItem.Instance>.ValueCollection Characters { get { return characters.Values; } }

		public override void Attach()
		{
			characters = new Dictionary<string, CharacterItem.Instance>();
		}

		public void Add( CharacterItem.Instance instance )
		{
			characters[instance.Uid] = instance;

			if( CharacterAddedEvent != null )
			{
				CharacterAddedEvent.Invoke( instance );
			}
		}

		public void Remove( CharacterItem.Instance instance )
		{
			characters.Remove( instance.Uid );
		}

		/// <summary>
		/// A character counts as unlocked only if it is present and its Unlocked flag is set.
		/// </summary>
		public bool IsCharacterUnLocked( string characterUid )
		{
			CharacterItem.Instance character = GetCharacter( characterUid );
			return character != null && character.Unlocked;
		}

		public bool HasCharacter( string characterUid )
		{
			return characters.ContainsKey( characterUid );
		}

		public CharacterItem.Instance GetCharacter( string characterUid )
		{
			CharacterItem.Instance instance = null;
			characters.TryGetValue( characterUid, out instance );
			return instance;
		}
	}
}
