/*
 * Stand-in for the Unity engine, which is not rebuilt here. It holds only what the project's code
 * uses, and does the engine's part of running scripts: AddComponent calls the new component's
 * Awake and then its OnEnable, and each frame played calls FixedUpdate and then Update on every
 * component whose GameObject is not destroyed. These messages are private methods found by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public class Object {
		internal bool destroyed;

		public static void Destroy(Object obj) {
			obj.destroyed = true;
		}

		/// <summary>
		/// As in Unity, an object that was destroyed tests false.
		/// </summary>
		public static implicit operator bool(Object exists) {
			return exists != null && !exists.destroyed;
		}
	}

	public class MonoBehaviour : Object {
		public GameObject gameObject { get; internal set; }

		internal void SendMessage(string methodName) {
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null) {
				method.Invoke(this, null);
			}
		}
	}

	public class GameObject : Object {
		static List<GameObject> scene = new List<GameObject>();
		public string name;
		List<MonoBehaviour> components = new List<MonoBehaviour>();

		public GameObject(string name) {
			this.name = name;
			scene.Add(this);
		}

		public T AddComponent<T>() where T : MonoBehaviour, new() {
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			component.SendMessage("Awake");
			component.SendMessage("OnEnable");
			return component;
		}

		/// <summary>
		/// The stand-in's own call, in place of Unity's player loop: plays the given number of frames.
		/// </summary>
		public static void PlayFrames(int count) {
			for (int frame = 0; frame < count; frame++) {
				scene.RemoveAll(go => go.destroyed);
				foreach (string message in new[] { "FixedUpdate", "Update" }) {
					foreach (GameObject go in scene.ToArray()) {
						foreach (MonoBehaviour component in go.components.ToArray()) {
							if (!go.destroyed) {
								component.SendMessage(message);
							}
						}
					}
				}
			}
		}
	}

	public static class Debug {
		public static void Log(object message) {
			Console.WriteLine(message);
		}
	}
}
