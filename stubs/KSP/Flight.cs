// Stand-in for the game's flight scene services (Assembly-CSharp): flight globals, cameras,
// map view, sun, screen messages, game events, the fixed-update timing manager, the loaded
// add-on assemblies and the game's root path. Only what the add-on calls, plus the fixed tick
// the example runs. Written from the add-on's callers, not the game's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class KSPUtil
{
	// The folder that holds GameData.
	public static string ApplicationRootPath = Environment.CurrentDirectory;
}

public static class FlightGlobals
{
	public static Vessel ActiveVessel;
	public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
}

public class FlightCamera : MonoBehaviour
{
	public static FlightCamera fetch;
	public Camera mainCamera;
	public Transform pivot;

	void Awake() { fetch = this; }

	public Transform GetPivot() { return pivot; }
}

public class CameraManager : MonoBehaviour
{
	public enum CameraMode { Flight, Map, External, IVA, Internal }

	public static CameraManager Instance;
	public CameraMode currentCameraMode = CameraMode.Flight;
	public Kerbal IVACameraActiveKerbal;

	void Awake() { Instance = this; }
}

public static class MapView
{
	public static bool MapIsEnabled;
}

public class Sun : MonoBehaviour
{
	public static Sun Instance;
	public Light sunLight;

	void Awake() { Instance = this; }
}

public class IVASun : MonoBehaviour
{
	public Transform sunT;
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
	/// <summary>
	/// Unlike the game, which shows the text on screen for the given duration and style, this stub
	/// only writes it to the log and ignores both.
	/// </summary>
	public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
	{
		Debug.Log("[ScreenMessage] " + message);
	}
}

public class EventData<T>
{
	public delegate void OnEvent(T data);
	readonly List<OnEvent> handlers = new List<OnEvent>();

	public void Add(OnEvent evt) { handlers.Add(evt); }
	public void Remove(OnEvent evt) { handlers.Remove(evt); }
	public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
	public delegate void OnEvent(T1 a, T2 b);
	readonly List<OnEvent> handlers = new List<OnEvent>();

	public void Add(OnEvent evt) { handlers.Add(evt); }
	public void Remove(OnEvent evt) { handlers.Remove(evt); }
	public void Fire(T1 a, T2 b) { foreach (OnEvent h in handlers.ToArray()) h(a, b); }
}

public static class GameEvents
{
	public static readonly EventData<Vessel, Vessel> onVesselSwitching = new EventData<Vessel, Vessel>();
	public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
	public static readonly EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
	public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
	public static readonly EventData<CameraManager.CameraMode> OnCameraChange = new EventData<CameraManager.CameraMode>();
}

public static class TimingManager
{
	public enum TimingStage { ObscenelyEarly, Early, Precalc, Earlyish, Normal, FashionablyLate, FlightIntegrator, Late, BetterLateThanNever }
	public delegate void UpdateAction();

	static readonly SortedDictionary<TimingStage, List<UpdateAction>> fixedActions = new SortedDictionary<TimingStage, List<UpdateAction>>();

	public static void FixedUpdateAdd(TimingStage stage, UpdateAction action)
	{
		List<UpdateAction> list;
		if (!fixedActions.TryGetValue(stage, out list)) fixedActions[stage] = list = new List<UpdateAction>();
		list.Add(action);
	}

	public static void FixedUpdateRemove(TimingStage stage, UpdateAction action)
	{
		List<UpdateAction> list;
		if (fixedActions.TryGetValue(stage, out list)) list.Remove(action);
	}

	// One fixed tick: every action, stage by stage.
	public static void FixedTick()
	{
		// Actions run only when the example calls this, in the stages' enum order; in the game
		// they run from Unity's fixed update.
		foreach (List<UpdateAction> list in fixedActions.Values)
			foreach (UpdateAction a in list.ToArray()) a();
	}
}

public static class AssemblyLoader
{
	public class LoadedAssembly
	{
		public Assembly assembly;
		public string name;
		public LoadedAssembly(Assembly assembly) { this.assembly = assembly; name = assembly.GetName().Name; }
	}

	public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}
