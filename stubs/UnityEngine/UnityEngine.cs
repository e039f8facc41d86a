// Stand-in for the Unity engine (UnityEngine.dll), which is not rebuilt here: only the members
// the framework calls, plus Engine, with which a test or a program plays the engine's part.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal volatile bool destroyed;

		public string name { get; set; }

		/// <summary>
		/// There are no scenes here, so every object already outlives scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
		}

		/// <summary>
		/// Marks the object; it is destroyed at the end of the current frame.
		/// </summary>
		public static void Destroy(Object obj)
		{
			Engine.MarkForDestroy(obj);
		}

		/// <summary>
		/// As in Unity, a destroyed object compares equal to null.
		/// </summary>
		public static bool operator ==(Object a, Object b)
		{
			bool aIsNull = ReferenceEquals(a, null) || a.destroyed;
			bool bIsNull = ReferenceEquals(b, null) || b.destroyed;
			if (aIsNull || bIsNull)
				return aIsNull && bIsNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return this == (other as Object);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public Transform transform { get; private set; }

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			Engine.Add(this);
		}

		public T AddComponent<T>() where T : Component
		{
			T component = (T)Activator.CreateInstance(typeof(T), true);
			component.name = name;
			component.gameObject = this;
			lock (components)
			{
				components.Add(component);
			}
			Engine.Add(component);
			return component;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Transform : Component
	{
		private readonly List<Transform> children = new List<Transform>();

		private Transform parent;

		public int childCount
		{
			get { lock (children) return children.Count; }
		}

		public Transform GetChild(int index)
		{
			lock (children) return children[index];
		}

		public void SetParent(Transform newParent)
		{
			if (!ReferenceEquals(parent, null))
				lock (parent.children) parent.children.Remove(this);
			parent = newParent;
			if (!ReferenceEquals(newParent, null))
				lock (newParent.children) newParent.children.Add(this);
		}
	}

	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
	public abstract class PropertyAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	public class HeaderAttribute : PropertyAttribute
	{
		public HeaderAttribute(string header)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	/// <summary>
	/// Unity's console, printed to the process's console: messages to standard output, warnings,
	/// errors and exceptions to standard error.
	/// </summary>
	public static class Debug
	{
		public static void Log(object message)
		{
			Console.Out.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.Error.WriteLine("Warning: " + message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}

		public static void LogException(Exception exception)
		{
			Console.Error.WriteLine("Exception: " + exception);
		}
	}

	/// <summary>
	/// The engine's part: the thread that calls RunFrame is the main thread. Objects may be created
	/// and marked for destruction from any thread.
	/// </summary>
	public static class Engine
	{
		private static readonly object sync = new object();
		private static readonly List<Object> objects = new List<Object>();
		private static readonly List<Object> marked = new List<Object>();
		private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

		internal static void Add(Object obj)
		{
			lock (sync)
			{
				objects.Add(obj);
			}
		}

		internal static void MarkForDestroy(Object obj)
		{
			lock (sync)
			{
				if (!ReferenceEquals(obj, null) && !marked.Contains(obj))
					marked.Add(obj);
			}
		}

		/// <summary>
		/// Calls Update on every live MonoBehaviour that has one, in creation order, then destroys
		/// what Destroy marked during the frame.
		/// </summary>
		public static void RunFrame()
		{
			foreach (var behaviour in LiveBehaviours())
				SendMessage(behaviour, "Update");

			List<Object> toDestroy;
			lock (sync)
			{
				toDestroy = new List<Object>(marked);
				marked.Clear();
			}
			foreach (var obj in toDestroy)
				DestroyNow(obj);
		}

		/// <summary>
		/// Calls OnApplicationQuit on every live MonoBehaviour, then destroys every object.
		/// </summary>
		public static void Quit()
		{
			foreach (var behaviour in LiveBehaviours())
				SendMessage(behaviour, "OnApplicationQuit");

			List<Object> all;
			lock (sync)
			{
				all = new List<Object>(objects);
				marked.Clear();
			}
			foreach (var obj in all)
				DestroyNow(obj);
		}

		private static List<MonoBehaviour> LiveBehaviours()
		{
			var result = new List<MonoBehaviour>();
			lock (sync)
			{
				foreach (var obj in objects)
				{
					var behaviour = obj as MonoBehaviour;
					if (!ReferenceEquals(behaviour, null) && !behaviour.destroyed)
						result.Add(behaviour);
				}
			}
			return result;
		}

		private static void DestroyNow(Object obj)
		{
			if (obj.destroyed)
				return;

			var gameObject = obj as GameObject;
			if (!ReferenceEquals(gameObject, null))
			{
				List<Component> components;
				lock (gameObject.components)
				{
					components = new List<Component>(gameObject.components);
				}
				foreach (var component in components)
					DestroyNow(component);
				gameObject.transform.destroyed = true;
			}
			else if (obj is MonoBehaviour)
			{
				SendMessage((MonoBehaviour)obj, "OnDestroy");
			}

			obj.destroyed = true;
			lock (sync)
			{
				objects.Remove(obj);
			}
		}

		/// <summary>
		/// Calls the parameterless method of that name, public or not, if the behaviour has one. An
		/// exception from it is printed and the frame goes on.
		/// </summary>
		private static void SendMessage(MonoBehaviour behaviour, string message)
		{
			MethodInfo method = null;
			string key = behaviour.GetType().AssemblyQualifiedName + ":" + message;
			lock (messages)
			{
				if (!messages.TryGetValue(key, out method))
				{
					for (Type t = behaviour.GetType(); t != null && method == null; t = t.BaseType)
						method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
					messages[key] = method;
				}
			}
			if (method == null)
				return;

			try
			{
				method.Invoke(behaviour, null);
			}
			catch (TargetInvocationException ex)
			{
				Debug.LogException(ex.InnerException);
			}
		}
	}
}
