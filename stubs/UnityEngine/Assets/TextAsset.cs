// Stand-in for the Unity engine's TextAsset: the text and raw bytes of a text, json or binary asset file.
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// A text or binary file loaded as an asset (Resources or an asset bundle).
	/// </summary>
	public class TextAsset : Object
	{
		byte[] data;
		string textValue;

		/// <summary>Creates an empty text asset.</summary>
		public TextAsset() : this(string.Empty)
		{
		}

		/// <summary>Creates a text asset holding a string.</summary>
		public TextAsset(string text)
		{
			textValue = text ?? string.Empty;
		}

		/// <summary>Creates a text asset from raw file bytes (stand-in helper).</summary>
		internal TextAsset(string name, byte[] bytes)
		{
			this.name = name;
			data = bytes ?? new byte[0];
		}

		/// <summary>The file as text (UTF-8, without a byte order mark).</summary>
		public string text
		{
			get
			{
				if (textValue == null)
				{
					int skip = (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) ? 3 : 0;
					textValue = Encoding.UTF8.GetString(data, skip, data.Length - skip);
				}
				return textValue;
			}
		}

		/// <summary>The raw bytes of the file.</summary>
		public byte[] bytes
		{
			get
			{
				if (data == null)
				{
					data = Encoding.UTF8.GetBytes(textValue);
				}
				return data;
			}
		}

		/// <summary>The text.</summary>
		public override string ToString()
		{
			return text;
		}
	}
}
