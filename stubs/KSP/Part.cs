// Stand-in for the game's parts, part modules and vessels (Assembly-CSharp): only what the
// add-on calls, plus what the example needs to assemble a vessel. Written from the add-on's
// callers, not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
	public enum Startup { Instantly, MainMenu, Flight, EditorAny, TrackingStation, SpaceCentre }
	public readonly Startup startup;
	public readonly bool once;
	public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
	public bool isPersistant, guiActive, guiActiveEditor, groupStartCollapsed;
	public string guiName, groupName, groupDisplayName;
}

public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Toggle : Attribute
{
	public string enabledText, disabledText;
	public UI_Scene affectSymCounterparts;
}

public class PartModule : MonoBehaviour
{
	// The module's name in part configs: its class name.
	public string moduleName;
	public Part part;

	public PartModule() { moduleName = GetType().Name; }

	public virtual string GetInfo() { return ""; }
}

public class KerbalEVA : PartModule { }

public class FlagDecal : PartModule
{
	public string textureQuadName;
}

public class AvailablePart
{
	public string name;
	public ConfigNode internalConfig = new ConfigNode("INTERNAL");
	public Part partPrefab;
}

public class AttachNode
{
	public Part attachedPart;
}

public class Part : MonoBehaviour
{
	public AvailablePart partInfo;
	public Vessel vessel;
	public InternalModel internalModel;
	public Part parent;
	public int CrewCapacity;
	public readonly List<Part> children = new List<Part>();
	public readonly List<AttachNode> attachNodes = new List<AttachNode>();
	public readonly List<PartModule> Modules = new List<PartModule>();
	public readonly List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

	public T AddModule<T>() where T : PartModule
	{
		T m = gameObject.AddComponent<T>();
		m.part = this;
		Modules.Add(m);
		return m;
	}

	public List<T> FindModulesImplementing<T>() where T : class
	{
		List<T> found = new List<T>();
		foreach (PartModule m in Modules)
			if (m is T t) found.Add(t);
		return found;
	}

	public Transform[] FindModelTransforms(string name)
	{
		List<Transform> found = new List<Transform>();
		foreach (Transform t in GetComponentsInChildren<Transform>(true))
			if (t.name == name) found.Add(t);
		return found.ToArray();
	}

	public Transform FindModelTransform(string name)
	{
		Transform[] all = FindModelTransforms(name);
		return all.Length > 0 ? all[0] : null;
	}

	// Builds the interior that the library holds for the part's internal config name.
	public void CreateInternalModel()
	{
		string internalName = partInfo != null ? partInfo.internalConfig.GetValue("name") : null;
		Func<InternalModel> build;
		// Unlike the game, which builds the interior named in the part's INTERNAL config from its
		// loaded interiors, this stub calls a builder registered in InternalModel.Library and only
		// logs a warning, leaving no interior, when none is registered.
		if (internalName == null || !InternalModel.Library.TryGetValue(internalName, out build))
		{
			Debug.LogWarning("No internal model named '" + internalName + "' for " + name);
			return;
		}
		internalModel = build();
		internalModel.internalName = internalName;
	}
}

public class Vessel : MonoBehaviour
{
	public string vesselName = "";
	public readonly List<Part> parts = new List<Part>();
	public bool isEVA;
	public bool loaded = true;
	public bool directSunlight = true;

	public bool isActiveVessel { get { return FlightGlobals.ActiveVessel == this; } }

	public int GetCrewCapacity()
	{
		int n = 0;
		foreach (Part p in parts) n += p.CrewCapacity;
		return n;
	}
}
