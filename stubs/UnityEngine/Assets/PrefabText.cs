// Stand-in for the Unity engine's prefab files: reads the plain-text prefab format below into a template GameObject.
//
// Prefab text format (files "<path>.prefab" under Assets/Resources, and ".prefab" assets of bundles):
//   * One object per line: `[-]Name[: Component, Component{field=value; field=value}, ...]`.
//   * Indentation (tabs or spaces; a tab counts as 4 spaces) gives the tree: a line indented deeper than
//     the line above is its child. The first line is the root; there is exactly one root.
//   * A leading `-` marks the object inactive. Blank lines and lines starting with `#` or `//` are skipped.
//   * A component is named by its simple or full type name, looked up in UnityEngine, then in the game
//     assembly (Princess), then in every loaded assembly. Unknown names are logged and skipped.
//   * `{field=value; ...}` sets public or private fields/properties of that component after it is added;
//     `GameObject{tag=X; layer=5}` sets the object's own tag/layer. Values: text as written (`\n`, `\;`,
//     `\}` escapes), numbers, true/false, enum names, vectors/colours/rects as numbers separated by spaces
//     (`1 2 3`), arrays/lists as comma-separated values, and art references (a Sprite etc.) as a blank
//     placeholder with that name.
//   * `member.inner=value` sets inner on the object the member holds (set the member first), e.g.
//     `Animator{runtimeAnimatorController=tabs; runtimeAnimatorController.animationClips=show,idle,hide}`.
//   * `@path` as the value of a GameObject or component member refers to an object of the same prefab: the path
//     is relative to the root (`@.` is the root itself, `@grid/item_template` a descendant), and a component
//     member gets that object's component of the member's type. Instantiate points such references at the copies.
//   * The object gets a RectTransform when the line names RectTransform, when it has a UI component
//     (UnityEngine.UI, UIBehaviour, Canvas, CanvasGroup, CanvasRenderer or subclasses), or when its
//     parent has one; otherwise a Transform.
// Example:
//   ui_hud: Canvas, Animator
//       xp_slider: Slider{value=0.5}
//       -xp_text: Text{text=Level 1}
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Builds template GameObjects (outside the scene) from the plain-text prefab format.
	/// </summary>
	internal static class PrefabText
	{
		sealed class ComponentSpec
		{
			internal string TypeName;
			internal List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
		}

		/// <summary>Parses prefab text into a template (an asset GameObject, not in the scene); null with an error logged when malformed.</summary>
		internal static GameObject Parse(string text, string sourceName)
		{
			try
			{
				return Build(text, sourceName);
			}
			catch (Exception e)
			{
				Debug.LogError("Prefab " + sourceName + ": " + e.Message);
				return null;
			}
		}

		static GameObject Build(string text, string sourceName)
		{
			GameObject root = null;
			List<KeyValuePair<int, GameObject>> stack = new List<KeyValuePair<int, GameObject>>();
			List<PendingReference> references = new List<PendingReference>();
			bool wasCreating = EngineHost.CreatingAssets;
			EngineHost.CreatingAssets = true;
			try
			{
				string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
				for (int n = 0; n < lines.Length; n++)
				{
					string raw = lines[n];
					int indent = 0;
					int pos = 0;
					while (pos < raw.Length && (raw[pos] == ' ' || raw[pos] == '\t'))
					{
						indent += raw[pos] == '\t' ? 4 : 1;
						pos++;
					}
					string line = raw.Substring(pos).TrimEnd();
					if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
					{
						continue;
					}
					while (stack.Count > 0 && stack[stack.Count - 1].Key >= indent)
					{
						stack.RemoveAt(stack.Count - 1);
					}
					if (stack.Count == 0 && root != null)
					{
						throw new FormatException("line " + (n + 1) + ": a second root object");
					}
					GameObject parent = stack.Count > 0 ? stack[stack.Count - 1].Value : null;
					GameObject go = CreateObject(line, parent, n + 1, references);
					if (root == null)
					{
						root = go;
					}
					stack.Add(new KeyValuePair<int, GameObject>(indent, go));
				}
			}
			finally
			{
				EngineHost.CreatingAssets = wasCreating;
			}
			if (root == null)
			{
				throw new FormatException("no objects");
			}
			if (string.IsNullOrEmpty(root.name))
			{
				root.name = AssetFactory.AssetName(sourceName);
			}
			foreach (PendingReference r in references)
			{
				string path = r.Value.Substring(1).Trim();
				Transform found = path.Length == 0 || path == "." ? root.transform : root.transform.Find(path);
				if (found == null)
				{
					throw new FormatException("line " + r.Line + ": no object " + r.Value + " in the prefab");
				}
				SetReference(r.Target, r.Member, found.gameObject, r.Line);
			}
			return root;
		}

		sealed class PendingReference
		{
			internal object Target;
			internal string Member;
			internal string Value;
			internal int Line;
		}

		static void SetReference(object target, string memberName, GameObject referenced, int lineNumber)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (MemberInfo m in t.GetMembers(flags | BindingFlags.DeclaredOnly))
				{
					if (m.Name != memberName)
					{
						continue;
					}
					PropertyInfo p = m as PropertyInfo;
					FieldInfo f = m as FieldInfo;
					Type memberType = p != null && p.CanWrite && p.GetIndexParameters().Length == 0 ? p.PropertyType : f != null && !f.IsInitOnly ? f.FieldType : null;
					if (memberType == null)
					{
						continue;
					}
					object value;
					if (memberType == typeof(GameObject) || memberType == typeof(Object))
					{
						value = referenced;
					}
					else if (typeof(Component).IsAssignableFrom(memberType))
					{
						value = typeof(Transform).IsAssignableFrom(memberType) ? referenced.transform : referenced.GetComponent(memberType);
						if (value == null)
						{
							throw new FormatException("line " + lineNumber + ": " + referenced.name + " has no " + memberType.Name);
						}
					}
					else
					{
						throw new FormatException("line " + lineNumber + ": " + memberName + " is not a GameObject or component member");
					}
					if (p != null)
					{
						p.SetValue(target, value);
					}
					else
					{
						f.SetValue(target, value);
					}
					return;
				}
			}
			Debug.LogWarning("Prefab line " + lineNumber + ": " + target.GetType().Name + " has no settable member " + memberName);
		}

		static GameObject CreateObject(string line, GameObject parent, int lineNumber, List<PendingReference> references)
		{
			bool inactive = line.StartsWith("-");
			if (inactive)
			{
				line = line.Substring(1).TrimStart();
			}
			int colon = line.IndexOf(':');
			string name = (colon < 0 ? line : line.Substring(0, colon)).Trim();
			List<ComponentSpec> specs = colon < 0 ? new List<ComponentSpec>() : SplitComponents(line.Substring(colon + 1), lineNumber);

			bool rect = parent != null && parent.transform is RectTransform;
			List<KeyValuePair<Type, ComponentSpec>> resolved = new List<KeyValuePair<Type, ComponentSpec>>();
			foreach (ComponentSpec spec in specs)
			{
				if (spec.TypeName == "GameObject")
				{
					resolved.Add(new KeyValuePair<Type, ComponentSpec>(typeof(GameObject), spec));
					continue;
				}
				Type t = AssetFactory.FindType(spec.TypeName, typeof(Component));
				if (t == null)
				{
					Debug.LogWarning("Prefab line " + lineNumber + ": unknown component type " + spec.TypeName);
					continue;
				}
				if (t == typeof(RectTransform) || IsUiType(t))
				{
					rect = true;
				}
				resolved.Add(new KeyValuePair<Type, ComponentSpec>(t, spec));
			}

			GameObject go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
			if (parent != null)
			{
				go.transform.SetParent(parent.transform, false);
			}
			HashSet<Type> listed = new HashSet<Type>();
			foreach (KeyValuePair<Type, ComponentSpec> entry in resolved)
			{
				object target;
				if (entry.Key == typeof(GameObject))
				{
					target = go;
				}
				else if (typeof(Transform).IsAssignableFrom(entry.Key))
				{
					target = go.transform;
				}
				else
				{
					// A component RequireComponent already added is reused; a type listed twice is added twice.
					target = listed.Contains(entry.Key) ? null : go.GetComponent(entry.Key);
					listed.Add(entry.Key);
					if (target == null)
					{
						target = go.AddComponent(entry.Key);
					}
				}
				if (target == null)
				{
					continue;
				}
				foreach (KeyValuePair<string, string> field in entry.Value.Fields)
				{
					if (field.Value.StartsWith("@"))
					{
						references.Add(new PendingReference { Target = target, Member = field.Key, Value = field.Value, Line = lineNumber });
						continue;
					}
					SetMember(target, field.Key, field.Value, lineNumber);
				}
			}
			if (inactive)
			{
				go.SetActive(false);
			}
			return go;
		}

		static bool IsUiType(Type t)
		{
			for (Type b = t; b != null && b != typeof(Component); b = b.BaseType)
			{
				string ns = b.Namespace ?? string.Empty;
				string full = b.FullName;
				if (ns == "UnityEngine.UI" || full == "UnityEngine.EventSystems.UIBehaviour" || full == "UnityEngine.Canvas"
					|| full == "UnityEngine.CanvasGroup" || full == "UnityEngine.CanvasRenderer")
				{
					return true;
				}
			}
			return false;
		}

		static List<ComponentSpec> SplitComponents(string text, int lineNumber)
		{
			List<ComponentSpec> result = new List<ComponentSpec>();
			int i = 0;
			while (i < text.Length)
			{
				while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == ','))
				{
					i++;
				}
				int start = i;
				while (i < text.Length && text[i] != ',' && text[i] != '{')
				{
					i++;
				}
				string typeName = text.Substring(start, i - start).Trim();
				if (typeName.Length == 0)
				{
					continue;
				}
				ComponentSpec spec = new ComponentSpec();
				spec.TypeName = typeName;
				if (i < text.Length && text[i] == '{')
				{
					i++;
					StringBuilder current = new StringBuilder();
					bool closed = false;
					while (i < text.Length)
					{
						char c = text[i++];
						if (c == '\\' && i < text.Length)
						{
							char e = text[i++];
							current.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
						}
						else if (c == ';' || c == '}')
						{
							AddField(spec, current.ToString(), lineNumber);
							current.Length = 0;
							if (c == '}')
							{
								closed = true;
								break;
							}
						}
						else
						{
							current.Append(c);
						}
					}
					if (!closed)
					{
						throw new FormatException("line " + lineNumber + ": missing '}' after " + typeName);
					}
				}
				result.Add(spec);
			}
			return result;
		}

		static void AddField(ComponentSpec spec, string assignment, int lineNumber)
		{
			if (assignment.Trim().Length == 0)
			{
				return;
			}
			int eq = assignment.IndexOf('=');
			if (eq <= 0)
			{
				throw new FormatException("line " + lineNumber + ": expected field=value in " + spec.TypeName);
			}
			spec.Fields.Add(new KeyValuePair<string, string>(assignment.Substring(0, eq).Trim(), assignment.Substring(eq + 1).Trim()));
		}

		static void SetMember(object target, string memberName, string value, int lineNumber)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			// "member.inner" sets inner on the object that member holds (e.g. an Animator's controller's clips).
			int dot = memberName.IndexOf('.');
			string innerName = dot > 0 ? memberName.Substring(dot + 1) : null;
			memberName = dot > 0 ? memberName.Substring(0, dot) : memberName;
			for (int pass = 0; pass < 2; pass++)
			{
				for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
				{
					foreach (MemberInfo m in t.GetMembers(flags | BindingFlags.DeclaredOnly))
					{
						bool match = pass == 0 ? m.Name == memberName : string.Equals(m.Name, memberName, StringComparison.OrdinalIgnoreCase);
						if (!match)
						{
							continue;
						}
						PropertyInfo p = m as PropertyInfo;
						FieldInfo f = m as FieldInfo;
						object inner = innerName == null ? null : p != null && p.CanRead && p.GetIndexParameters().Length == 0 ? p.GetValue(target) : f != null ? f.GetValue(target) : null;
						if (inner != null)
						{
							SetMember(inner, innerName, value, lineNumber);
							return;
						}
						if (innerName == null && p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
						{
							p.SetValue(target, Convert(value, p.PropertyType, lineNumber));
							return;
						}
						if (innerName == null && f != null && !f.IsInitOnly)
						{
							f.SetValue(target, Convert(value, f.FieldType, lineNumber));
							return;
						}
					}
				}
			}
			Debug.LogWarning("Prefab line " + lineNumber + ": " + target.GetType().Name + " has no settable member " + memberName);
		}

		/// <summary>Converts the text of a value to a member type.</summary>
		internal static object Convert(string value, Type type, int lineNumber)
		{
			if (type == typeof(string))
			{
				return value;
			}
			if (type == typeof(bool))
			{
				return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, value, true);
			}
			if (type.IsPrimitive || type == typeof(decimal))
			{
				return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			if (type.IsArray)
			{
				string[] parts = value.Length == 0 ? new string[0] : value.Split(',');
				Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
				for (int i = 0; i < parts.Length; i++)
				{
					array.SetValue(Convert(parts[i].Trim(), type.GetElementType(), lineNumber), i);
				}
				return array;
			}
			if (type.IsGenericType && typeof(IList).IsAssignableFrom(type))
			{
				IList list = (IList)Activator.CreateInstance(type);
				if (value.Length > 0)
				{
					foreach (string part in value.Split(','))
					{
						list.Add(Convert(part.Trim(), type.GetGenericArguments()[0], lineNumber));
					}
				}
				return list;
			}
			if (typeof(Object).IsAssignableFrom(type))
			{
				if (value.Length == 0 || value == "null")
				{
					return null;
				}
				if (type == typeof(TextAsset))
				{
					TextAsset asset = new TextAsset(value);
					asset.name = value;
					return asset;
				}
				return AssetFactory.CreatePlaceholder(type, value);
			}
			if (type.IsValueType)
			{
				string[] parts = value.Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (ConstructorInfo ctor in type.GetConstructors())
				{
					ParameterInfo[] ps = ctor.GetParameters();
					if (ps.Length != parts.Length)
					{
						continue;
					}
					object[] args = new object[ps.Length];
					bool ok = true;
					for (int i = 0; i < ps.Length && ok; i++)
					{
						ok = ps[i].ParameterType.IsPrimitive;
						if (ok)
						{
							args[i] = System.Convert.ChangeType(parts[i], ps[i].ParameterType, CultureInfo.InvariantCulture);
						}
					}
					if (ok)
					{
						return ctor.Invoke(args);
					}
				}
			}
			MethodInfo parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
			if (parse != null)
			{
				return parse.Invoke(null, new object[] { value });
			}
			throw new FormatException("line " + lineNumber + ": cannot set a value of type " + type.Name);
		}
	}
}
