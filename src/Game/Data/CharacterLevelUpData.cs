using System;
using System.Collections.Generic;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Utils;
using Service = Princess.Utils.Service;

namespace Princess.Game.Data
{
	//Holds information about all of the level up types from the database
	public class CharacterLevelUpData
	{
		/// <summary>
		/// EndXp of each level, sorted ascending; index i is the end of level i+1, so the count is
		/// the max level.
		/// </summary>
		private List<int> xpLevels = new List<int>();

		public CharacterLevelUpData()
		{
			xpLevels.Clear();

			IEnumerable<CharacterLevelGraduationItem> levelItems =
				Service.Get<GameData>().GetItemsByType<CharacterLevelGraduationItem>();
			foreach (CharacterLevelGraduationItem graduationItem in levelItems)
			{
				xpLevels.Add(graduationItem.EndXp);
			}

			//Sort the list in ascending order
			xpLevels.Sort();
			
		}

		public int MaxLevel
		{
			get { return (xpLevels != null) ? xpLevels.Count : 0; }
		}
		
		public int MaxXp
		{
			get
			{
				//0 xp will never be in the list
				if (xpLevels == null || xpLevels.Count <= 0) return 0;
				// Last entry after the sort, so the highest EndXp.
				return xpLevels[xpLevels.Count - 1];
			}
		}

		/// <summary>
		/// Recomputes level and XP from the stored XP scalar; oldValue is only passed to the XP bar
		/// and newValue is not read here.
		/// </summary>
		public void UpdateCharacterXp(string characterUid, int oldValue, int newValue)
		{
			PlayerData player_data = Service.Get<PlayerData>();

			int currentLevel;
			int currentXp;
			int xpToNextLevel;
			CurrentLevelXp(characterUid, out currentLevel, out currentXp, out xpToNextLevel);

			string levelScalarName = characterUid + "_level";
			//If the new level is higher than the recorded level, update the character level scalar
			int currentLevelScalarValue = player_data.GetScalar(levelScalarName);
			// The level scalar is only ever raised, never lowered, here.
			if (currentLevel > currentLevelScalarValue)
			{
				player_data.SetScalar(levelScalarName, currentLevel);
			}

			//Update the character xp bar
			Entity entity = Service.Get<Location>().GetFirstEntity(characterUid);
			// The XP bar is shown only if the character has an entity in the current location.
			if (entity != null)
			{
				CharacterXPBarScreen xpBar = new CharacterXPBarScreen(characterUid, entity, currentLevel, oldValue,
					currentXp, xpToNextLevel);
				xpBar.Load();
			}
		}

		/// <summary>
		///     Returns the format for a character XP scalar from their Uid
		/// </summary>
		public static string CreateCharacterXpScalarName(string uid)
		{
			return String.Format("{0}_{1}", uid, "xp");
		}

		/// <summary>
		///     Returns the level, current XP and XP needed for the next level for the given character
		///     Returns false if the character is already at the max level
		/// </summary>
		public bool CurrentLevelXp(string characterUid, out int currentLevel, out int currentLevelXp,
			out int xpToNextLevel)
		{
			currentLevel = 1;
			currentLevelXp = 0;
			xpToNextLevel = 1;

			string scalarName = CreateCharacterXpScalarName(characterUid);

			int currentXp = Service.Get<PlayerData>().GetScalar(scalarName);

			//Start at the level up that is has 0 for the minxp
			int lastLevelEndXp = 0;

			//Get the current level by searching our level info
			int endXp = 0;
			foreach (int xp in xpLevels)
			{
				//Levels are ordered from lowest to highest
				endXp = xp;

				//The character has earned this much xp but not enough for the next level up
				if (currentXp <= xp) break;

				//Level up again
				currentLevel++;

				//Set the last min xp to be the minxp in the level bracket
				lastLevelEndXp = endXp;
			}

			//Is the level larger or the xpLevels not empty
			if (currentLevel > MaxLevel && xpLevels.Count > 0)
			{
				//Player will be at max level.
				currentLevel = MaxLevel;
				currentXp = MaxXp;

				currentLevelXp = currentXp;
				xpToNextLevel = 0;

				//Character cannot level up anymore
				return false;
			}

			//Number of xp the character has since they last ranked up
			currentLevelXp = currentXp - lastLevelEndXp;

			//Number of xp the character needs to get to the next level
			xpToNextLevel = endXp - lastLevelEndXp;

			return true;
		}

		public List<int> GetXpLevels()
		{
			//Add xp levels in order from lowest to highest
			List<int> levels = new List<int>();
			IEnumerable<CharacterLevelGraduationItem> levelItems =
				Service.Get<GameData>().GetItemsByType<CharacterLevelGraduationItem>();
			foreach (CharacterLevelGraduationItem graduationItem in levelItems)
			{
				levels.Add(graduationItem.EndXp);
			}

			//Sort the list in ascending order
			levels.Sort();

			return xpLevels;
		}

		/// <summary>
		///     Returns the resulting level from a given experience amout
		/// </summary>
		public int ExperienceToLevel(int experience)
		{
			int currentLevel = 1;

			//Get the current level by searching our level info
			foreach (int xp in xpLevels)
			{
				//Levels are ordered from lowest to highest

				//The character has earned this much xp but not enough for the next level up
				if (experience <= xp) break;

				//Level up again
				currentLevel++;
			}

			//Cap at the max level, as CurrentLevelXp does
			if (currentLevel > MaxLevel && xpLevels.Count > 0)
			{
				currentLevel = MaxLevel;
			}

			return currentLevel;
		}
	}
}
