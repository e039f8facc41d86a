/*
 * Holds the function names a remote server reports, in a form that survives Unity serialization.
 * Each name goes into a serialized list and into a lookup set. Only the list and the flag are
 * serialized, so after a load Contains rebuilds the set from the list on first use. Reset empties
 * both and clears the flag.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Thrift.Proxy
{
	[System.Serializable]
	public class ClientProxyFuncList
	{
		public bool Initialized
		{ get { return _initialized; } }

		public void Reset()
		{
			_initialized = false;

			_funcList = null;
			if (null == _serializedFuncList)
			{
				_serializedFuncList = new List<string>();
			}
			else
			{
				if (_serializedFuncList.Count > 0)
				{
					_serializedFuncList.Clear();
				}
			}
		}

		public void AddFunc(string func_name)
		{
			if (null == _funcList)
			{
				_funcList = new HashSet<string>();

				_initialized = true;
			}
			// A duplicate name collapses in the set but is kept again in the list.
			_funcList.Add(func_name);
			
			if (null == _serializedFuncList)
			{
				_serializedFuncList = new List<string>();
			}
			_serializedFuncList.Add(func_name);
		}

		public bool Contains(string func_name)
		{
			// After deserialization the flag and the names are back, but the lookup set is not.
			if (null == _funcList && _initialized && null != _serializedFuncList)
			{
				_funcList = new HashSet<string>(_serializedFuncList);
			}
			if (null != _funcList && _funcList.Contains(func_name))
			{
				return true;
			}
			return false;
		}

		[SerializeField] private bool _initialized;
		[SerializeField] private List<string> _serializedFuncList;

		[System.NonSerialized]private HashSet<string> _funcList;
	}
}
