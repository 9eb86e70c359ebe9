/*
 * Holds one scripted conversation as parallel per-line arrays read from its data row: speaker
 * side, dialog string key and transition name, plus a list of character uids. Init resolves those
 * uids into character items through GameData, so the character getters rely on Init having run
 * first. Callers step a line index forward through the getters, which return a neutral default
 * (empty text, left slot, no transition) for indexes out of range. IsDone reports when the index
 * has passed the last dialog entry.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using System.Collections.Generic;

namespace Princess.Game.Data.Items
{
    public class ConversationItem : BaseItem
    {
        public enum Slot
        {
            Left,
            Right
        }

        public enum Transition
        {
            None,
            Slide,
            Alpha
        }

        List<string> speakers;
        List<string> characterUids;
        /// <summary>
        /// Stays null until Init runs, then is filled in the same order as characterUids.
        /// </summary>
        List<ConversationCharacterItem> characters;
        List<string> dialog;
        List<string> transitions;

        public ConversationItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            speakers = json.TryGetArrayOfStrings("speakers");
            characterUids = json.TryGetArrayOfStrings("characters");
            dialog = json.TryGetArrayOfStrings("dialog");
            transitions = json.TryGetArrayOfStrings("transitions");
        }

        public ConversationCharacterItem[] Characters
        {
            // Returns a fresh array on each call, so callers cannot change the list held here.
            get { return characters.ToArray(); }
        }

        public override void Init()
        {
            base.Init();
            GameData gameData = Service.Get<GameData>();
            characters = new List<ConversationCharacterItem>();
            // One unknown uid ends the loop: characters resolved before it are kept, later ones
            // are skipped, and only the failing uid is logged.
            try
            {
                foreach (string charUid in characterUids)
                {
                    characters.Add(gameData.GetItem<ConversationCharacterItem>(charUid));
                }
            }
            catch (InvalidUidException e)
            {
                Log.Error("Cannot find conversation character: {0}", e.uid);
            }
        }

        public string GetCharacter(int index)
        {
            if (index < 0 || index >= characters.Count)
            {
                return string.Empty;
            }
            return characters[index].Uid;
        }

        public string GetName(int index)
        {
            if (index < 0 || index >= characters.Count)
            {
                return string.Empty;
            }
            // Character names and dialog entries are string keys, translated through StringData on
            // each call.
            return Service.Get<StringData>().GetString(characters[index].Name);
        }

        public string GetDialog(int index)
        {
            if (index < 0 || index >= dialog.Count)
            {
                return string.Empty;
            }
            return Service.Get<StringData>().GetString(dialog[index]);
        }

        public Slot GetSlot(int index)
        {
            if (index < 0 || index >= speakers.Count)
            {
                return Slot.Left;
            }
            // Only the exact text "LEFT" or "RIGHT" is recognised; any other value falls back to
            // the left slot.
            switch (speakers[index])
            {
                case "LEFT": return Slot.Left;
                case "RIGHT": return Slot.Right;
            }
            return Slot.Left;
        }

        public Transition GetTransition(int index)
        {
            if (transitions == null || index < 0 || index >= transitions.Count)
            {
                return Transition.None;
            }
            switch (transitions[index])
            {
                case "None": return Transition.None;
                case "Slide": return Transition.Slide;
                case "Alpha": return Transition.Alpha;
            }
            return Transition.None;
        }

        public int GetFirstIndexForSlot(Slot slot)
        {
            string searchFor;
            switch(slot)
            {
                case Slot.Left: searchFor = "LEFT"; break;
                case Slot.Right: searchFor = "RIGHT"; break;
                default: searchFor = "LEFT"; break;
            }
            // Returns the index of the first line spoken from the given side, or -1 when no line
            // uses that side.
            for (int i = 0; i < speakers.Count; i++)
            {
                if (speakers[i] == searchFor)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// When we are off the end of dialog, we are done.
        /// </summary>
        public bool IsDone(int index)
        {
            // With three dialog entries, indexes 0 to 2 are lines and index 3 reports done.
            return (index >= dialog.Count);
        }
    }
}
