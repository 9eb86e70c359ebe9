// Stand-in for the Unity engine's Java bridge (AndroidJavaObject, AndroidJavaClass): no Android device is here, so every call answers as a device that lacks the feature (nothing done, default value or null), except static calls on a Java class that has a stand-in in the SDK stand-ins (AndroidJavaObject.StandInType) and the calls the referral store makes (Call<T>: the current activity's package name and startActivity, which logs the activity class and extras asked for).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// A Java object. Calls do nothing and return default(T) (null for objects and strings), except the few Call&lt;T&gt; names.
	/// </summary>
	public class AndroidJavaObject : IDisposable
	{
		readonly string className;

		/// <summary>The constructor's arguments (a java.lang.String's text, an Intent's context and activity class).</summary>
		readonly object[] args;

		/// <summary>A Bundle's or an Intent's extras, as key=value.</summary>
		readonly List<string> extras = new List<string>();

		/// <summary>A new object of a Java class (nothing is created).</summary>
		public AndroidJavaObject(string className, params object[] args)
		{
			this.className = className ?? string.Empty;
			this.args = args;
		}

		/// <summary>Calls a method, dropping its answer (see Call&lt;T&gt;).</summary>
		public void Call(string methodName, params object[] args)
		{
			Call<object>(methodName, args);
		}

		/// <summary>
		/// Calls a method: the activity's getPackageName answers Application.identifier (a java.lang.String), putString keeps
		/// an extra, putExtras takes a Bundle's extras and answers this Intent, startActivity logs the Intent's activity class
		/// and extras; other calls do nothing and answer default(T).
		/// </summary>
		public T Call<T>(string methodName, params object[] args)
		{
			object result = null;
			if (methodName == "getPackageName")
			{
				result = new AndroidJavaObject("java.lang.String", Application.identifier);
			}
			else if (methodName == "putString")
			{
				extras.Add((args[0] ?? "null") + "=" + args[1]);
			}
			else if (methodName == "putExtras")
			{
				extras.AddRange(((AndroidJavaObject)args[0]).extras);
				result = this;
			}
			else if (methodName == "startActivity")
			{
				AndroidJavaObject intent = (AndroidJavaObject)args[0];
				Debug.Log("Activity.startActivity: " + ((AndroidJavaObject)intent.args[1]).className + ", extras {" + string.Join(", ", intent.extras) + "}");
			}
			return result is T ? (T)result : default(T);
		}

		/// <summary>Java's toString: a java.lang.String's text, else the class name.</summary>
		public override string ToString()
		{
			return className == "java.lang.String" ? (string)args[0] : className;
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

		/// <summary>Reads a static field: UnityPlayer's currentActivity is an activity object, others default(T).</summary>
		public T GetStatic<T>(string fieldName)
		{
			object result = fieldName == "currentActivity" ? new AndroidJavaObject("android.app.Activity") : null;
			return result is T ? (T)result : default(T);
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
