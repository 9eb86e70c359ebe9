/*
 * Reads a path type's id, weight and editor color from a row. Constructing the item also registers
 * the id with its weight in PathTypeManager.
 */
namespace Princess.Game.Data.Items
{
    using System.Collections.Generic;

    using Princess.Game.World;
    using Princess.Utils.MetaData;

    using UnityEngine;

    public class PathTypeItem : BaseItem
    {
        private string id;

        private byte weight;

        public PathTypeItem(Row row, Catalog catalog)
            : base(row, catalog)
        {
            this.id = row.TryGetString("id");
            // The weight is narrowed to a byte, so a row value of 300 is stored as 44.
            this.weight = (byte)row.TryGetInt("weight");
            List<float> colorArray = row.TryGetArrayOfFloats("editorColor");
            // A missing or short color array gives black; with three values the color is built
            // from them as red, green and blue.
            if (colorArray == null || colorArray.Count < 3)
            {
                this.EditorColor = Color.black;
            }
            else
            {
                this.EditorColor = new Color(colorArray[0], colorArray[1], colorArray[2]);
            }

            PathTypeManager.Add(this.id, this.weight);
        }

        public string Id
        {
            get { return this.id; }
        }

        public int Weight
        {
            get { return this.weight; }
        }

        public Color EditorColor { get; private set; }
    }
}
