// Stand-in for the Unity engine's asset import: type lookup by name, blank placeholders for art, and the asset kind of a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Shared helpers of Resources and AssetBundle: resolving type names and making blank art objects.
	/// </summary>
	internal static class AssetFactory
	{
		static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

		static readonly Dictionary<string, string> artExtensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".png", "Texture2D" }, { ".jpg", "Texture2D" }, { ".jpeg", "Texture2D" }, { ".tga", "Texture2D" }, { ".psd", "Texture2D" },
			{ ".mat", "Material" }, { ".anim", "AnimationClip" }, { ".controller", "RuntimeAnimatorController" },
			{ ".overridecontroller", "AnimatorOverrideController" },
			{ ".wav", "AudioClip" }, { ".mp3", "AudioClip" }, { ".ogg", "AudioClip" }, { ".ttf", "Font" }, { ".otf", "Font" },
			{ ".fbx", "Mesh" }, { ".obj", "Mesh" }, { ".shader", "Shader" }
		};

		/// <summary>
		/// Finds a type by full or simple name: first in the UnityEngine assembly, then in the game
		/// assembly (Princess), then in every other loaded assembly. Only types assignable to baseType count.
		/// </summary>
		internal static Type FindType(string name, Type baseType)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			string key = baseType.FullName + "|" + name;
			Type found;
			lock (typeCache)
			{
				if (typeCache.TryGetValue(key, out found))
				{
					return found;
				}
			}
			List<Assembly> assemblies = new List<Assembly>();
			assemblies.Add(typeof(Object).Assembly);
			Assembly game = null;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (a.GetName().Name == "Princess")
				{
					game = a;
				}
			}
			if (game == null)
			{
				try
				{
					game = Assembly.Load("Princess");
				}
				catch (Exception)
				{
				}
			}
			if (game != null)
			{
				assemblies.Add(game);
			}
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (!assemblies.Contains(a) && !a.IsDynamic)
				{
					assemblies.Add(a);
				}
			}
			foreach (Assembly a in assemblies)
			{
				Type t = a.GetType(name, false);
				if (t != null && baseType.IsAssignableFrom(t))
				{
					found = t;
					break;
				}
			}
			if (found == null)
			{
				foreach (Assembly a in assemblies)
				{
					Type[] types;
					try
					{
						types = a.GetTypes();
					}
					catch (ReflectionTypeLoadException e)
					{
						types = e.Types;
					}
					foreach (Type t in types)
					{
						if (t != null && t.Name == name && baseType.IsAssignableFrom(t))
						{
							found = t;
							break;
						}
					}
					if (found != null)
					{
						break;
					}
				}
			}
			if (found != null)
			{
				lock (typeCache)
				{
					typeCache[key] = found;
				}
			}
			return found;
		}

		/// <summary>True for asset types loaded as blank placeholders (everything but text, prefabs, components and manifests).</summary>
		internal static bool IsArtType(Type type)
		{
			return type != null && typeof(Object).IsAssignableFrom(type) && type != typeof(Object)
				&& type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)
				&& !typeof(TextAsset).IsAssignableFrom(type) && type != typeof(AssetBundleManifest) && type != typeof(AssetBundle);
		}

		/// <summary>The art type a file extension stands for, or null (text, prefab or unknown).</summary>
		internal static Type ArtTypeForExtension(string fileName)
		{
			string typeName;
			if (artExtensions.TryGetValue(Path.GetExtension(fileName) ?? string.Empty, out typeName))
			{
				return FindType("UnityEngine." + typeName, typeof(Object));
			}
			return null;
		}

		/// <summary>A blank object of an art type named after the asset; abstract types use the first concrete subclass of the engine.</summary>
		internal static Object CreatePlaceholder(Type type, string name)
		{
			if (!IsArtType(type))
			{
				return null;
			}
			if (type.IsAbstract)
			{
				Type concrete = null;
				foreach (Type t in typeof(Object).Assembly.GetTypes())
				{
					if (!t.IsAbstract && type.IsAssignableFrom(t))
					{
						concrete = t;
						break;
					}
				}
				if (concrete == null)
				{
					return null;
				}
				type = concrete;
			}
			Object result = null;
			try
			{
				result = (Object)Activator.CreateInstance(type, true);
			}
			catch (Exception)
			{
				foreach (ConstructorInfo ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					ParameterInfo[] ps = ctor.GetParameters();
					object[] args = new object[ps.Length];
					for (int i = 0; i < ps.Length; i++)
					{
						Type pt = ps[i].ParameterType;
						args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (pt.IsValueType ? Activator.CreateInstance(pt) : null);
						// Sizes such as Texture2D(width, height) get 1 rather than 0.
						if (args[i] is int && (int)args[i] == 0)
						{
							args[i] = 1;
						}
					}
					try
					{
						result = (Object)ctor.Invoke(args);
						break;
					}
					catch (Exception)
					{
					}
				}
			}
			if (result != null)
			{
				result.name = name;
			}
			return result;
		}

		/// <summary>Asset name of a path: the file name without extension.</summary>
		internal static string AssetName(string path)
		{
			string file = path.Replace('\\', '/');
			int slash = file.LastIndexOf('/');
			if (slash >= 0)
			{
				file = file.Substring(slash + 1);
			}
			int dot = file.LastIndexOf('.');
			return dot > 0 ? file.Substring(0, dot) : file;
		}
	}
}
