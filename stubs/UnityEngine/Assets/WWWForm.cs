// Stand-in for the Unity engine's WWWForm: form fields encoded as application/x-www-form-urlencoded, or multipart/form-data once binary data is added.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Builds the body and Content-Type header of a form post for WWW.
	/// </summary>
	public class WWWForm
	{
		static readonly System.Random boundaryRandom = new System.Random();

		readonly List<string> fieldNames = new List<string>();
		readonly List<string> fileNames = new List<string>();
		readonly List<string> types = new List<string>();
		readonly List<byte[]> values = new List<byte[]>();
		readonly string boundary;
		bool containsFiles;

		/// <summary>An empty form.</summary>
		public WWWForm()
		{
			const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			char[] b = new char[40];
			lock (boundaryRandom)
			{
				for (int i = 0; i < b.Length; i++)
				{
					b[i] = chars[boundaryRandom.Next(chars.Length)];
				}
			}
			boundary = new string(b);
		}

		/// <summary>Adds a text field (UTF-8).</summary>
		public void AddField(string fieldName, string value)
		{
			AddField(fieldName, value, Encoding.UTF8);
		}

		/// <summary>Adds a text field in an encoding.</summary>
		public void AddField(string fieldName, string value, Encoding e)
		{
			e = e ?? Encoding.UTF8;
			fieldNames.Add(fieldName);
			fileNames.Add(null);
			values.Add(e.GetBytes(value ?? string.Empty));
			types.Add("text/plain; charset=\"" + e.WebName + "\"");
		}

		/// <summary>Adds binary data as a file part (default file name "file.dat", type application/octet-stream); the form becomes multipart.</summary>
		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
		{
			containsFiles = true;
			fieldNames.Add(fieldName);
			fileNames.Add(string.IsNullOrEmpty(fileName) ? "file.dat" : fileName);
			values.Add(contents ?? new byte[0]);
			types.Add(string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType);
		}

		/// <summary>The Content-Type header the body needs.</summary>
		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = containsFiles ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded";
				return h;
			}
		}

		/// <summary>The encoded body.</summary>
		public byte[] data
		{
			get
			{
				if (!containsFiles)
				{
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < fieldNames.Count; i++)
					{
						if (i > 0)
						{
							sb.Append('&');
						}
						sb.Append(WWW.EscapeURL(fieldNames[i])).Append('=').Append(EscapeBytes(values[i]));
					}
					return Encoding.ASCII.GetBytes(sb.ToString());
				}
				using (MemoryStream ms = new MemoryStream())
				{
					for (int i = 0; i < fieldNames.Count; i++)
					{
						StringBuilder part = new StringBuilder();
						part.Append("--").Append(boundary).Append("\r\n");
						part.Append("Content-Type: ").Append(types[i]).Append("\r\n");
						part.Append("Content-disposition: form-data; name=\"").Append(fieldNames[i]).Append('"');
						if (fileNames[i] != null)
						{
							part.Append("; filename=\"").Append(fileNames[i]).Append('"');
						}
						part.Append("\r\n\r\n");
						Write(ms, Encoding.UTF8.GetBytes(part.ToString()));
						Write(ms, values[i]);
						Write(ms, Encoding.ASCII.GetBytes("\r\n"));
					}
					Write(ms, Encoding.ASCII.GetBytes("--" + boundary + "--\r\n"));
					return ms.ToArray();
				}
			}
		}

		static void Write(MemoryStream ms, byte[] bytes)
		{
			ms.Write(bytes, 0, bytes.Length);
		}

		static string EscapeBytes(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in bytes)
			{
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
				{
					sb.Append(c);
				}
				else if (c == ' ')
				{
					sb.Append('+');
				}
				else
				{
					sb.Append('%').Append(b.ToString("X2"));
				}
			}
			return sb.ToString();
		}
	}
}
