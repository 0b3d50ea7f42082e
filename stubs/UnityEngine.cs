// Stand-in for the Unity engine: components on game objects, Awake on adding, messages for frames.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary> A script component. </summary>
	public class MonoBehaviour
	{
		/// <summary> The game object that holds this component. </summary>
		public GameObject gameObject { get; internal set; }
	}

	/// <summary> A holder of components. </summary>
	public class GameObject
	{
		private readonly List<MonoBehaviour> components = new();

		/// <summary> Adds a component and calls its Awake, as Unity does. </summary>
		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			T component = new() { gameObject = this };
			components.Add(component);
			Send(component, "Awake");
			return component;
		}

		/// <summary> Calls the named method, private or not, on every component; "Update" plays one frame. </summary>
		public void SendMessage(string methodName)
		{
			foreach (MonoBehaviour component in components.ToArray())
			{
				Send(component, methodName);
			}
		}

		private static void Send(MonoBehaviour component, string methodName)
		{
			component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
		}
	}

	/// <summary> A sound source. </summary>
	public class AudioSource
	{
		/// <summary> The volume, from 0 to 1. </summary>
		public float volume = 1.0f;
	}
}
