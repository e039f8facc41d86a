/*
 * Checks the helper types behind the framework. TypeExtendsAttribute and TypeImplementsAttribute
 * decide which types a setting accepts, and SerialType holds a Type. ClientProxyFuncList records
 * function names until it is reset, and ReflectionCache looks up types and methods and returns the
 * same objects on later lookups. The last test checks that game objects created for a server and a
 * client are placed under UnityThriftBase.GroupTransform.
 */
using System.Linq;
using System.Reflection;
using Thrift.Configuration;
using Thrift.Extension;
using Thrift.Protocol;
using Thrift.Proxy;
using Thrift.Unity;
using UnityEngine;
using Xunit;

namespace UnityThrift.Tests
{
	public class ExtensionTests : EngineTest
	{
		[Fact]
		public void TypeConstraintsAndSerialType()
		{
			var extendsClientProxy = new TypeExtendsAttribute(typeof(ClientProxy));
			Assert.True(extendsClientProxy.IsConstraintSatisfied(typeof(ConnectionConfigRequest.Client)));
			// Only strict subclasses count: the base type itself and an unrelated handler type are
			// both rejected.
			Assert.False(extendsClientProxy.IsConstraintSatisfied(typeof(ClientProxy)));
			Assert.False(extendsClientProxy.IsConstraintSatisfied(typeof(EchoHub)));

			var extendsHandlerProxy = new TypeExtendsAttribute(typeof(HandlerProxy));
			// The generated Handler is rejected until AllowAbstract is set, so abstract types are
			// excluded by default.
			Assert.False(extendsHandlerProxy.IsConstraintSatisfied(typeof(ConnectionConfigRequest.Handler)));
			extendsHandlerProxy.AllowAbstract = true;
			Assert.True(extendsHandlerProxy.IsConstraintSatisfied(typeof(ConnectionConfigRequest.Handler)));

			var implementsBase = new TypeImplementsAttribute(typeof(TBase));
			Assert.True(implementsBase.IsConstraintSatisfied(typeof(ConnectionConfig)));
			Assert.False(implementsBase.IsConstraintSatisfied(typeof(ConnectionConfigRequest.Client)));

			// SerialType is assigned directly from a Type, through a conversion, and hands it back
			// through Type.
			SerialType held = typeof(EchoHub);
			Assert.Equal(typeof(EchoHub), held.Type);
		}

		[Fact]
		public void ClientProxyFuncListIsFilledAndReset()
		{
			var list = new ClientProxyFuncList();
			// Reset on a new list leaves it uninitialized; the first AddFunc is what marks it
			// initialized.
			list.Reset();
			Assert.False(list.Initialized);

			list.AddFunc("TryGetConnectionConfig");
			Assert.True(list.Initialized);
			Assert.True(list.Contains("TryGetConnectionConfig"));
			Assert.False(list.Contains("TryGetMulticastConnectionConfig"));

			list.Reset();
			Assert.False(list.Initialized);
			Assert.False(list.Contains("TryGetConnectionConfig"));
		}

		[Fact]
		public void ReflectionCacheFindsAndKeepsItsAnswers()
		{
			Assert.Same(typeof(ConnectionConfig), ReflectionCache.GetTypeFromName(typeof(ConnectionConfig).AssemblyQualifiedName));
			// An unknown type name gives null rather than an exception.
			Assert.Null(ReflectionCache.GetTypeFromName("No.Such.Type, NoSuchAssembly"));
			Assert.Same(typeof(EchoHub), ReflectionCache.GetTypeFromInstance(new EchoHub()));

			MethodInfo method = ReflectionCache.GetMethodByName(typeof(EchoHub), "validate_function_list");
			Assert.NotNull(method);
			// The second lookup, with explicit binding flags, returns the very MethodInfo found by
			// the first.
			Assert.Same(method, ReflectionCache.GetMethodByName(typeof(EchoHub), "validate_function_list", BindingFlags.Public | BindingFlags.Instance));
		}

		[Fact]
		public void CreatedObjectsAreParentedUnderTheGroupTransform()
		{
			var group = new GameObject("Thrift Group").transform;
			// GroupTransform must be set before the Get calls, because it is read when their game
			// objects are created.
			UnityThriftBase.GroupTransform = group;
			string address = FreeAddress();

			UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, ProtocolType.Binary, 5000, 500);
			UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, ProtocolType.Binary, 5000, 500);

			// The names include each server's and client's address, which makes them unique per
			// test.
			var names = Enumerable.Range(0, group.childCount).Select(i => group.GetChild(i).gameObject.name).ToList();
			Assert.Contains("Thrift Server " + address, names);
			Assert.Contains("Thrift Client " + address, names);
			Assert.Contains("Proxy of [EchoHub]", names);
			Assert.Contains("UnityServerScheduler", names);
		}
	}
}
