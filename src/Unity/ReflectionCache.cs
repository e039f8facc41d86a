/*
 * Memoizes reflection lookups in three static dictionaries: type by name, type by instance, and
 * method by type and name. Each lookup asks reflection once per key and afterwards returns the
 * stored result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Thrift.Unity
{
	public static class ReflectionCache
	{
		static Dictionary<string, Type> nameToTypeTable = new Dictionary<string, Type>();

		public static Type GetTypeFromName(string typeName)
		{
			Type result;
			if (!nameToTypeTable.TryGetValue(typeName, out result))
			{
				// Type.GetType returns null for a name it cannot resolve, and that null is cached
				// too, so later calls for the same name return null without retrying.
				result = nameToTypeTable[typeName] = Type.GetType(typeName);
			}

			return result;
		}

		static Dictionary<object, Type> instanceToTypeTable = new Dictionary<object, Type>();

		public static Type GetTypeFromInstance(object instance)
		{
			Type result;
			if (!instanceToTypeTable.TryGetValue(instance, out result))
			{
				// Entries are keyed by the instance through its Equals and GetHashCode and are
				// never removed, so every looked-up instance stays reachable.
				result = instanceToTypeTable[instance] = instance.GetType();
			}
			return result;
		}

		static Dictionary<Type, Dictionary<string, MethodInfo>> namesToMethodTable
                 = new Dictionary<Type, Dictionary<string, MethodInfo>>();

		public static MethodInfo GetMethodByName(Type type, string methodName, BindingFlags flags = BindingFlags.Public | 
		                                         BindingFlags.NonPublic | BindingFlags.Instance)
		{
			Dictionary<string, MethodInfo> methodNameToMethodMap;
			if (!namesToMethodTable.TryGetValue(type, out methodNameToMethodMap))
			{
				methodNameToMethodMap = namesToMethodTable[type] = new Dictionary<string, MethodInfo>();
			}
			MethodInfo result;
			if (!methodNameToMethodMap.TryGetValue(methodName, out result))
			{
				// The inner key is the method name only, so the flags of the first lookup for a
				// name decide the cached result for later calls with other flags.
				result = methodNameToMethodMap[methodName] = type.GetMethod(methodName, flags);
			}
			return result;
		}
	}
}
