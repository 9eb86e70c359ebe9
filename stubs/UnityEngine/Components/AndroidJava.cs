// Stand-in for the Unity engine's Java bridge (AndroidJavaObject, AndroidJavaClass): no Android device is here, so every call answers as a device that lacks the feature (nothing done, default value or null).
using System;

namespace UnityEngine
{
	/// <summary>
	/// A Java object. Calls do nothing and return default(T) (null for objects and strings).
	/// </summary>
	public class AndroidJavaObject : IDisposable
	{
		readonly string className;

		/// <summary>A new object of a Java class (nothing is created).</summary>
		public AndroidJavaObject(string className, params object[] args)
		{
			this.className = className ?? string.Empty;
		}

		/// <summary>The Java class name given.</summary>
		public string ClassName
		{
			get { return className; }
		}

		/// <summary>Calls a method (nothing happens).</summary>
		public void Call(string methodName, params object[] args)
		{
		}

		/// <summary>Calls a method returning a value: default(T) here.</summary>
		public T Call<T>(string methodName, params object[] args)
		{
			return default(T);
		}

		/// <summary>Calls a static method (nothing happens).</summary>
		public void CallStatic(string methodName, params object[] args)
		{
		}

		/// <summary>Calls a static method returning a value: default(T) here.</summary>
		public T CallStatic<T>(string methodName, params object[] args)
		{
			return default(T);
		}

		/// <summary>Reads a field: default(T) here.</summary>
		public T Get<T>(string fieldName)
		{
			return default(T);
		}

		/// <summary>Writes a field (nothing happens).</summary>
		public void Set<T>(string fieldName, T val)
		{
		}

		/// <summary>Reads a static field: default(T) here.</summary>
		public T GetStatic<T>(string fieldName)
		{
			return default(T);
		}

		/// <summary>Writes a static field (nothing happens).</summary>
		public void SetStatic<T>(string fieldName, T val)
		{
		}

		/// <summary>The raw object pointer: zero here.</summary>
		public IntPtr GetRawObject()
		{
			return IntPtr.Zero;
		}

		/// <summary>The raw class pointer: zero here.</summary>
		public IntPtr GetRawClass()
		{
			return IntPtr.Zero;
		}

		/// <summary>Releases the object (nothing to release).</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A Java class, for static calls. Calls do nothing and return default(T).
	/// </summary>
	public class AndroidJavaClass : AndroidJavaObject
	{
		/// <summary>Looks up a Java class (nothing is looked up).</summary>
		public AndroidJavaClass(string className) : base(className)
		{
		}
	}
}
