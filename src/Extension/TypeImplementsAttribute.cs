using System;

namespace Thrift.Extension
{
	/// <summary>
	/// Hint for SerializeType to show classes that implement given interface Type as
	/// dropdown items.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public sealed class TypeImplementsAttribute : SerialTypeAttribute
	{
		public TypeImplementsAttribute()
		{
		}

		public TypeImplementsAttribute(Type interfaceType)
		{
			InterfaceType = interfaceType;
		}

		public Type InterfaceType { get; private set; }

		public override bool IsConstraintSatisfied(Type type)
		{
			if (base.IsConstraintSatisfied(type))
			{
				// GetInterfaces includes inherited interfaces. A generic type definition given as
				// InterfaceType does not match its constructed forms.
				foreach (Type t in type.GetInterfaces())
				{
					if (t == InterfaceType) return true;
				}
			}
			return false;
		}
	}
}
