// Stand-in for the Unity engine: only the members the game calls, with the engine's timing rules.
// Nothing is drawn; game time passes only when the host calls Time.Wait.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		public static Object Instantiate(Object original, Vector2 position, Quaternion rotation) => ((GameObject)original).Copy();

		// Takes effect at the end of the frame.
		public static void Destroy(Object obj) => Time.destroyed.Add((GameObject)obj);

		public static void DontDestroyOnLoad(Object target) { }
	}

	public class Component : Object
	{
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();

		internal Component CopyTo(GameObject owner)
		{
			Component copy = (Component)MemberwiseClone();
			copy.gameObject = owner;
			return copy;
		}
	}

	public class Transform : Component
	{
		Transform parentTransform;
		internal List<Transform> children = new List<Transform>();
		public Vector2 localScale;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public Transform Find(string childName) => children.Find(child => child.gameObject.name == childName);

		public Transform parent
		{
			get => parentTransform;
			set
			{
				parentTransform?.children.Remove(this);
				parentTransform = value;
				value?.children.Add(this);
			}
		}
	}

	public class GameObject : Object
	{
		List<Component> components = new List<Component>();
		public Transform transform;
		public bool activeSelf = true;

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public void SetActive(bool value) => activeSelf = value;
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		// Calls the new component's Awake, as the engine does.
		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T { gameObject = this };
			components.Add(component);
			typeof(T).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(component, null);
			return component;
		}

		// A copy with its components and children, as Instantiate makes.
		internal GameObject Copy()
		{
			GameObject copy = new GameObject(name) { activeSelf = activeSelf };
			copy.components.AddRange(components.Skip(1).Select(component => component.CopyTo(copy)));
			foreach (Transform child in transform.children)
				child.gameObject.Copy().transform.parent = copy.transform;
			return copy;
		}
	}

	public class MonoBehaviour : Component
	{
		// Runs the routine at once up to its first yield, then one step a frame.
		public void StartCoroutine(IEnumerator routine)
		{
			if (routine.MoveNext())
				Time.updates.Add(routine.MoveNext);
		}

		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			float next = Time.time + time;
			Time.updates.Add(() =>
			{
				if (Time.time >= next - 0.01f)
				{
					next += repeatRate;
					method.Invoke(this, null);
				}
				return true;
			});
		}
	}

	// The game clock: ten frames a second of game time.
	public static class Time
	{
		public static float time;
		// What runs each frame (callbacks, coroutines, invokes); each says whether it goes on.
		internal static List<Func<bool>> updates = new List<Func<bool>>();
		internal static List<GameObject> destroyed = new List<GameObject>();

		public static void Wait(float seconds)
		{
			for (int frame = 0; frame < seconds * 10; frame++)
			{
				time += 0.1f;
				foreach (Func<bool> update in updates.ToArray())
				{
					try
					{
						if (!update())
							updates.Remove(update);
					}
					catch (Exception e)
					{
						// Logged, and the game goes on, as in the engine.
						updates.Remove(update);
						Debug.Log(e);
					}
				}
				foreach (GameObject gameObject in destroyed)
					gameObject.transform.parent = null;
				destroyed.Clear();
			}
		}
	}

	public struct Vector2
	{
		public Vector2(float x, float y) { }
		public static Vector2 zero => new Vector2(0, 0);
		public static Vector2 one => new Vector2(1, 1);
	}

	public struct Quaternion
	{
		public static Quaternion identity;
	}

	public struct Rect
	{
		public Rect(float x, float y, float width, float height) { }
	}

	public class Texture2D : Object { public int width, height; }

	public class Sprite : Object
	{
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
	}

	public class SpriteRenderer : Component
	{
		public Sprite sprite;
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
	}

	public class UnityException : Exception { }

	// Makes no network call: its texture is a blank picture named after the URL.
	public class WWW
	{
		public Texture2D texture;
		public WWW(string url) => texture = new Texture2D { name = url };
	}
}

namespace UnityEngine.UI
{
	public class Text : Component
	{
		public string text;
	}

	public class Image : Component
	{
		public Sprite sprite;
	}

	public class Toggle : Component
	{
		// A struct, so that each copy Instantiate makes keeps listeners of its own.
		public struct ToggleEvent
		{
			Action<bool> listeners;
			public void AddListener(Action<bool> call) => listeners += call;
			public void RemoveAllListeners() => listeners = null;
			public void Invoke(bool value) => listeners?.Invoke(value);
		}

		public ToggleEvent onValueChanged;
		bool on;

		public bool isOn
		{
			get => on;
			set
			{
				if (on == value)
					return;
				on = value;
				onValueChanged.Invoke(value);
			}
		}
	}
}

namespace UnityEngine.Analytics
{
	// Stand-in for the analytics service: each event goes to the log.
	public static class Analytics
	{
		public static void CustomEvent(string customEventName, IDictionary<string, object> eventData) =>
			Debug.Log("Analytics event " + customEventName + ": " + string.Join(", ", eventData));
	}
}

// Only named in using lines.
namespace UnityEngine.SceneManagement { }
namespace DG.Tweening { }
