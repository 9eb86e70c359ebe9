/*
 * A catalog entry that pairs a prop prefab name with a list of character animation names, read
 * from the propPrefab and characterAnimations columns. It only holds these two values.
 */
using UnityEngine;
using System.Collections.Generic;
using Princess.Game;
using Princess.Game.Bundle;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;
using Princess.Utils;

namespace Princess.Game.Data.Items {

public class TaskAnimationItem : BaseItem {

    public TaskAnimationItem(Princess.Utils.MetaData.Row row, Princess.Utils.MetaData.Catalog catalog) : base(row, catalog) {
        PropPrefab = row.TryGetString("propPrefab");
        CharacterAnimations = row.TryGetArrayOfStrings("characterAnimations");
    }

    public string PropPrefab { get; private set; }
    public List<string> CharacterAnimations { get; private set; }
}
}
