// Stand-in for the Prime31 plugins' debug helper Prime31.Utils (logObject): writes a readable dump of an object to the log.
using System.Collections;
using System.Text;
using UnityEngine;

namespace Prime31
{
	/// <summary>
	/// Logging helper shared by the Prime31 plugins.
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// Logs an object: lists item by item, dictionaries key by key, anything else by its ToString.
		/// </summary>
		public static void logObject(object obj)
		{
			StringBuilder sb = new StringBuilder();
			Append(obj, sb, 0);
			Debug.Log(sb.ToString());
		}

		private static void Append(object obj, StringBuilder sb, int depth)
		{
			string indent = new string('\t', depth);
			if (obj == null)
			{
				sb.Append(indent).Append("null");
			}
			else if (obj is string)
			{
				sb.Append(indent).Append((string)obj);
			}
			else if (obj is IDictionary dict)
			{
				sb.Append(indent).Append("{").Append('\n');
				foreach (DictionaryEntry entry in dict)
				{
					sb.Append(indent).Append('\t').Append(entry.Key).Append(": ").Append(entry.Value).Append('\n');
				}
				sb.Append(indent).Append("}");
			}
			else if (obj is IEnumerable list)
			{
				sb.Append(indent).Append("[").Append('\n');
				foreach (object item in list)
				{
					Append(item, sb, depth + 1);
					sb.Append('\n');
				}
				sb.Append(indent).Append("]");
			}
			else
			{
				sb.Append(indent).Append(obj);
			}
		}
	}
}
