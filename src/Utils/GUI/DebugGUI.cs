using System.Collections.Generic;

using UnityEngine;

namespace Princess.Utils.GUI
{
	/// <summary>
	/// Helpers that lay out the debug panels (IDebugGUI.DrawGUI) with GUILayout: labelled fields,
	/// toggles, text fields, fold-out sections, panels and tables. Input helpers return the value
	/// the control gives back, so callers write it back to keep edits.
	/// </summary>
	public static class DebugGUI
	{
		/// <summary>
		/// Width in pixels of the label column of Field, ToggleField and TextField.
		/// </summary>
		public static float LabelWidth = 250f;

		/// <summary>
		/// A label and a value shown as text ("null" for null).
		/// </summary>
		public static void Field(string label, object value)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(label ?? string.Empty, GUILayout.Width(LabelWidth));
			GUILayout.Label(value != null ? value.ToString() : "null");
			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// A label and a toggle; returns the toggle's value.
		/// </summary>
		/// <summary>
		/// Same as Field, for callers that name the value's type.
		/// </summary>
		public static void Field<T>(string label, T value)
		{
			Field(label, (object)value);
		}

		public static bool ToggleField(string label, bool value)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(label ?? string.Empty, GUILayout.Width(LabelWidth));
			bool result = GUILayout.Toggle(value, string.Empty);
			GUILayout.EndHorizontal();
			return result;
		}

		/// <summary>
		/// A label and a text field; returns the field's text (never null).
		/// </summary>
		public static string TextField(string label, string text)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(label ?? string.Empty, GUILayout.Width(LabelWidth));
			string result = GUILayout.TextField(text ?? string.Empty);
			GUILayout.EndHorizontal();
			return result ?? string.Empty;
		}

		/// <summary>
		/// A fold-out header: a toggle titled label that opens or closes the section. Returns
		/// whether the section is open, and stores it in show.
		/// </summary>
		public static bool Section(string label, ref bool show)
		{
			show = GUILayout.Toggle(show, label ?? string.Empty);
			return show;
		}

		public static void Label(string text)
		{
			GUILayout.Label(text ?? string.Empty);
		}

		public static void Space(float pixels)
		{
			GUILayout.Space(pixels);
		}

		/// <summary>
		/// Starts a vertical group; close it with EndPanel.
		/// </summary>
		public static void BeginPanel()
		{
			GUILayout.BeginVertical();
		}

		/// <summary>
		/// Starts a vertical group drawn in a box; close it with EndPanel.
		/// </summary>
		public static void BeginBoxPanel()
		{
			GUILayout.BeginVertical("box");
		}

		public static void EndPanel()
		{
			GUILayout.EndVertical();
		}

		/// <summary>
		/// Rows of fixed-width columns: add the columns once, then DrawHeader, and for each row
		/// BeginRow, DrawColumn / DrawToggleColumn per column, EndRow.
		/// </summary>
		public class Table
		{
			private class Column
			{
				public string Name;
				public int Width;
			}

			private readonly List<Column> columns = new List<Column>();

			/// <summary>
			/// Pixels of space before the first column of the header and of each row.
			/// </summary>
			public int Indent { get; set; }

			/// <summary>
			/// Appends a column.
			/// </summary>
			public void AddColumn(string name, int width)
			{
				columns.Add(new Column { Name = name ?? string.Empty, Width = width });
			}

			/// <summary>
			/// Sets the column at index, adding empty columns before it when needed.
			/// </summary>
			public void AddColumn(int index, string name, int width)
			{
				while (columns.Count <= index)
				{
					columns.Add(new Column { Name = string.Empty, Width = 0 });
				}
				columns[index].Name = name ?? string.Empty;
				columns[index].Width = width;
			}

			/// <summary>
			/// Width of the column at index, or 0 for an index it does not have.
			/// </summary>
			public int GetColumnWidth(int index)
			{
				if (index < 0 || index >= columns.Count)
				{
					return 0;
				}
				return columns[index].Width;
			}

			public void DrawHeader()
			{
				BeginRow();
				for (int i = 0; i < columns.Count; i++)
				{
					DrawColumn(i, columns[i].Name);
				}
				EndRow();
			}

			public void BeginRow()
			{
				GUILayout.BeginHorizontal();
				if (Indent > 0)
				{
					GUILayout.Space(Indent);
				}
			}

			public void DrawColumn(int index, string text)
			{
				GUILayout.Label(text ?? string.Empty, GUILayout.Width(GetColumnWidth(index)));
			}

			/// <summary>
			/// Shows a flag in the column as a read-only check mark.
			/// </summary>
			public void DrawToggleColumn(int index, bool value)
			{
				DrawColumn(index, value ? "[x]" : "[ ]");
			}

			public void EndRow()
			{
				GUILayout.EndHorizontal();
			}
		}
	}
}
