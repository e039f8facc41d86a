using System;
using Thrift.Unity;
using UnityEngine;

namespace Thrift.Extension
{
	/// <summary>
	/// A reference to a type that Unity can serialize: the type is kept as its assembly-qualified
	/// name.
	/// </summary>
	[Serializable]
	public class SerialType
	{
		[SerializeField]
		private string typeName;

		public Type Type
		{
			get { return string.IsNullOrEmpty(typeName) ? null : ReflectionCache.GetTypeFromName(typeName); }
			set { typeName = value == null ? null : value.AssemblyQualifiedName; }
		}

		public static implicit operator SerialType(Type type)
		{
			return new SerialType { Type = type };
		}
	}
}
