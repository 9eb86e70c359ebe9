// Stand-in for the Unity engine's Java bridge (AndroidJavaObject, AndroidJavaClass): no Android device is here, so every call answers as a device that lacks the feature (nothing done, default value or null), except static calls on a Java class that has a stand-in in the SDK stand-ins (AndroidJavaObject.StandInType).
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

		/// <summary>Calls a static method: nothing happens, unless the class has a device stand-in (see StandInType).</summary>
		public void CallStatic(string methodName, params object[] args)
		{
			CallStandIn(methodName, args);
		}

		/// <summary>Calls a static method returning a value: default(T), unless the class has a device stand-in.</summary>
		public T CallStatic<T>(string methodName, params object[] args)
		{
			object result = CallStandIn(methodName, args);
			return result is T ? (T)result : default(T);
		}

		/// <summary>
		/// The device's copy of a Java class, when there is one: a type of the same full name in the
		/// SDK stand-ins assembly ("Libraries"), whose public static methods answer the static calls.
		/// Classes without one answer as a device that lacks them.
		/// </summary>
		public static Type StandInType(string className)
		{
			return string.IsNullOrEmpty(className) ? null : Type.GetType(className + ", Libraries", false);
		}

		object CallStandIn(string methodName, object[] args)
		{
			Type standIn = StandInType(className);
			int count = args == null ? 0 : args.Length;
			System.Reflection.MethodInfo method = standIn == null ? null : Array.Find(standIn.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static), m => m.Name == methodName && m.GetParameters().Length == count);
			return method == null ? null : method.Invoke(null, args);
		}

		/// <summary>Reads a static field: default(T) here.</summary>
		public T GetStatic<T>(string fieldName)
		{
			return default(T);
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
