using System;
namespace Thrift.Extension
{
	/// <summary>
	/// Hint for SerializeType to show subclasses of given Type as dropdown items.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public sealed class TypeExtendsAttribute : SerialTypeAttribute
	{
		public TypeExtendsAttribute()
		{
		}

		public TypeExtendsAttribute(Type baseType)
		{
			BaseType = baseType;
		}

		public Type BaseType { get; private set; }

		public override bool IsConstraintSatisfied(Type type)
		{
			// Strict subtypes only: BaseType itself is excluded even though it is assignable to
			// itself.
			return base.IsConstraintSatisfied(type)
				&& BaseType.IsAssignableFrom(type)
				&& type != BaseType;
		}
	}
}
