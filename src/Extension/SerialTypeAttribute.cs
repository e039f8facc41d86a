/*
 * Base property attribute for type-picker fields. It holds a grouping mode, namespace-flat by
 * default, and a switch that lets abstract types through. Subclasses narrow IsConstraintSatisfied
 * on top of its abstract check.
 */
using System;
using UnityEngine;

namespace Thrift.Extension
{
	public abstract class SerialTypeAttribute : PropertyAttribute
	{
		public TypeGrouping Grouping
		{
			get { return _grouping; }
			set { _grouping = value; }
		}

		/// <summary>
		/// Allow type drawer to consider abstract types.
		/// </summary>
		public bool AllowAbstract
		{
			get { return _allowAbstract; }
			set { _allowAbstract = value; }
		}

		public virtual bool IsConstraintSatisfied(Type type)
		{
			return AllowAbstract || !type.IsAbstract;
		}

		private TypeGrouping _grouping = TypeGrouping.NamespaceFlat;
		private bool _allowAbstract;
	}
}
