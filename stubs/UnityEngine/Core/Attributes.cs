// Stand-in for the Unity engine's script attributes used by the game's classes and fields (editor hints kept as plain data).
using System;

namespace UnityEngine
{
	/// <summary>
	/// Marks a private field as serialized (copied by Instantiate).
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	/// <summary>
	/// Hides a field in the inspector.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	/// <summary>
	/// Limits a number field to a range in the inspector.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : PropertyAttribute
	{
		/// <summary>Lower limit.</summary>
		public readonly float min;

		/// <summary>Upper limit.</summary>
		public readonly float max;

		/// <summary>Creates the attribute.</summary>
		public RangeAttribute(float min, float max)
		{
			this.min = min;
			this.max = max;
		}
	}

	/// <summary>
	/// Base class of field attributes.
	/// </summary>
	public abstract class PropertyAttribute : Attribute
	{
	}

	/// <summary>
	/// Components that AddComponent adds along with the class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		/// <summary>First required type.</summary>
		public Type m_Type0;

		/// <summary>Second required type.</summary>
		public Type m_Type1;

		/// <summary>Third required type.</summary>
		public Type m_Type2;

		/// <summary>Requires one type.</summary>
		public RequireComponent(Type requiredComponent)
		{
			m_Type0 = requiredComponent;
		}

		/// <summary>Requires two types.</summary>
		public RequireComponent(Type requiredComponent, Type requiredComponent2)
		{
			m_Type0 = requiredComponent;
			m_Type1 = requiredComponent2;
		}

		/// <summary>Requires three types.</summary>
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
		{
			m_Type0 = requiredComponent;
			m_Type1 = requiredComponent2;
			m_Type2 = requiredComponent3;
		}
	}

	/// <summary>
	/// Menu entry for a component (editor only).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		/// <summary>Creates the attribute.</summary>
		public AddComponentMenu(string menuName)
		{
			componentMenu = menuName;
		}

		/// <summary>Creates the attribute with an order.</summary>
		public AddComponentMenu(string menuName, int order)
		{
			componentMenu = menuName;
			componentOrder = order;
		}

		/// <summary>Menu path.</summary>
		public string componentMenu { get; private set; }

		/// <summary>Menu order.</summary>
		public int componentOrder { get; private set; }
	}

	/// <summary>
	/// Runs the script in edit mode (editor only).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}

	/// <summary>
	/// Makes the object a selection base (editor only).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SelectionBaseAttribute : Attribute
	{
	}
}
