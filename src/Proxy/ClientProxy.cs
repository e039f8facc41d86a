using UnityEngine;

namespace Thrift.Proxy
{
	// Using Inheritance instead of Composition, to make the generated code simple.
	public abstract class ClientProxy
	{
		/// <summary>
		/// Null until SetProxy is called.
		/// </summary>
		protected ThriftClientProxy clientProxy;

		public void SetProxy(ThriftClientProxy _proxy)
		{
			clientProxy = _proxy;
		}
	}
}
