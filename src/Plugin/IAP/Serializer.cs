using System.Globalization;
using System.Text;

namespace Princess.Plugin.IAP
{
	/// <summary>
	/// Writes one flat JSON object as text: Start opens it, AddString and Add append members in
	/// call order, End closes it and ToString gives the text, e.g.
	/// {"signedData":"...","signature":"..."}. Strings are escaped; a null string is written as
	/// null.
	/// </summary>
	public class Serializer
	{
		private readonly StringBuilder builder = new StringBuilder();
		private bool hasMembers;
		private bool ended;

		private Serializer()
		{
		}

		/// <summary>
		/// A new serializer with its object opened.
		/// </summary>
		public static Serializer Start()
		{
			Serializer serializer = new Serializer();
			serializer.builder.Append('{');
			return serializer;
		}

		/// <summary>
		/// Appends a string member.
		/// </summary>
		public Serializer AddString(string key, string value)
		{
			BeginMember(key);
			AppendString(value);
			return this;
		}

		/// <summary>
		/// Appends a number member, written with invariant culture in its shortest round-trip
		/// form (0.99 as 0.99).
		/// </summary>
		public Serializer Add(string key, float value)
		{
			BeginMember(key);
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				// JSON has no NaN or infinity.
				builder.Append("null");
			}
			else
			{
				builder.Append(value.ToString("R", CultureInfo.InvariantCulture));
			}
			return this;
		}

		/// <summary>
		/// Closes the object; later calls do nothing.
		/// </summary>
		public Serializer End()
		{
			if (!ended)
			{
				builder.Append('}');
				ended = true;
			}
			return this;
		}

		/// <summary>
		/// The JSON text written so far.
		/// </summary>
		public override string ToString()
		{
			return builder.ToString();
		}

		private void BeginMember(string key)
		{
			if (ended)
			{
				throw new System.InvalidOperationException("Serializer: member added after End");
			}
			if (hasMembers)
			{
				builder.Append(',');
			}
			hasMembers = true;
			AppendString(key ?? string.Empty);
			builder.Append(':');
		}

		private void AppendString(string value)
		{
			// The JSON library's own escaping (a null string is written as null).
			Boomlagoon.JSON.JSONValue.WriteString(builder, value);
		}
	}
}
