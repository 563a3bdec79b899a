// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): a plain scene of game objects with a transform hierarchy, written
// from the add-on's callers. Not the engine's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int nextId;
		readonly int id = ++nextId;
		string objectName = "";
		internal bool destroyed;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		public int GetInstanceID() { return id; }

		// A destroyed object compares equal to null, as the engine's objects do.
		static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public static implicit operator bool(Object o) { return !Dead(o); }

		public override bool Equals(object o) { return ReferenceEquals(this, o); }

		public override int GetHashCode() { return id; }

		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		/// <summary>
		/// Destruction here happens at once, inside the call, while Unity's Destroy waits until the
		/// end of the current frame, so an object destroyed earlier in a frame is already dead
		/// here.
		/// </summary>
		public static void Destroy(Object o)
		{
			if (Dead(o)) return;
			o.OnDestroyed();
		}

		public static void DestroyImmediate(Object o) { Destroy(o); }

		/// <summary>
		/// Empty body: Unity marks the object to survive scene loads, and this stub has no scene
		/// loading.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) { }

		internal virtual void OnDestroyed() { destroyed = true; }

		// Components of the objects in the scene, which are all active.
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> found = new List<T>();
			foreach (GameObject go in GameObject.scene)
				found.AddRange(go.GetComponents<T>());
			return found.ToArray();
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			T[] all = FindObjectsOfType<T>();
			return all.Length > 0 ? all[0] : null;
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> scene = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		readonly Transform t;

		public int layer;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			t = new Transform();
			t.Attach(this);
			components.Add(t);
			scene.Add(this);
		}

		public Transform transform { get { return t; } }
		public GameObject gameObject { get { return this; } }
		// Nothing here deactivates an object: every object in the scene is active.
		public bool activeInHierarchy { get { return !destroyed; } }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		// Runs the new behaviour's Awake, as the engine does.
		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			c.Attach(this);
			components.Add(c);
			// Only Awake is called. Unity also calls OnEnable right away and Start before the
			// first update, and this stub never does either.
			if (c is MonoBehaviour mb) mb.Call("Awake");
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (Component c in components)
				if (c is T t) return t;
			return null;
		}

		public T[] GetComponents<T>() where T : class
		{
			List<T> found = new List<T>();
			foreach (Component c in components)
				if (c is T t) found.Add(t);
			return found.ToArray();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
		{
			List<T> found = new List<T>();
			Collect(t, found);
			return found.ToArray();
		}

		static void Collect<T>(Transform at, List<T> found) where T : class
		{
			foreach (Component c in at.gameObject.components)
				if (c is T t) found.Add(t);
			for (int i = 0; i < at.childCount; i++)
				Collect(at.GetChild(i), found);
		}

		public T GetComponentInParent<T>() where T : class
		{
			for (Transform at = t; at != null; at = at.parent)
			{
				T c = at.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return null;
		}

		public static GameObject Find(string name)
		{
			foreach (GameObject go in scene)
				if (go.name == name) return go;
			return null;
		}

		internal void Remove(Component c) { components.Remove(c); }

		// Behaviours hear OnDestroy first, as the engine tells them.
		internal override void OnDestroyed()
		{
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour mb) mb.Call("OnDestroy");
			base.OnDestroyed();
			scene.Remove(this);
			for (int i = t.childCount - 1; i >= 0; i--)
				Destroy(t.GetChild(i).gameObject);
			foreach (Component c in components.ToArray())
				c.destroyed = true;
			t.SetParent(null);
		}
	}

	public class Component : Object
	{
		GameObject owner;

		internal void Attach(GameObject go) { owner = go; }

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		public override string name { get { return owner.name; } set { owner.name = value; } }

		public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
		public T[] GetComponents<T>() where T : class { return owner.GetComponents<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return owner.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() where T : class { return owner.GetComponentInParent<T>(); }

		internal override void OnDestroyed()
		{
			// Destroying a Transform destroys its whole game object here. Unity refuses to destroy
			// a Transform and logs an error instead.
			if (this is Transform) { Destroy(owner); return; }
			base.OnDestroyed();
			owner.Remove(this);
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
		public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		// Calls the engine's message method of that name, public or not, if the class has one.
		internal void Call(string message)
		{
			for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				MethodInfo m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null) { m.Invoke(this, null); return; }
			}
		}
	}

	public class Transform : Component
	{
		Transform parentT;
		readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent { get { return parentT; } set { SetParent(value); } }
		public int childCount { get { return children.Count; } }
		public Transform GetChild(int i) { return children[i]; }

		public void SetParent(Transform p) { SetParent(p, true); }

		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			if (parentT != null) parentT.children.Remove(this);
			parentT = p;
			if (p != null) p.children.Add(this);
			if (worldPositionStays) SetPositionAndRotation(pos, rot);
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return parentT != null ? parentT.localToWorldMatrix * local : local;
			}
		}

		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 position
		{
			get { return parentT != null ? parentT.TransformPoint(localPosition) : localPosition; }
			set { localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value; }
		}

		public Quaternion rotation
		{
			get { return parentT != null ? parentT.rotation * localRotation : localRotation; }
			set { localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
		}

		public Vector3 lossyScale
		{
			get
			{
				Vector3 s = parentT != null ? parentT.lossyScale : Vector3.one;
				return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
			}
		}

		public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
		public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }

		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 right { get { return rotation * Vector3.right; } }

		public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
		{
			rotation = rot;
			position = pos;
		}

		public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

		public bool IsChildOf(Transform t)
		{
			for (Transform at = this; at != null; at = at.parentT)
				if (at == t) return true;
			return false;
		}

		// A child by name, or by a path of names separated by '/'.
		public Transform Find(string path)
		{
			Transform at = this;
			foreach (string step in path.Split('/'))
			{
				Transform next = null;
				foreach (Transform c in at.children)
					if (c.name == step) { next = c; break; }
				if (next == null) return null;
				at = next;
			}
			return at;
		}
	}
}
