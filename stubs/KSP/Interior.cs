// Stand-in for the game's interiors and crew (Assembly-CSharp): internal models with seats and
// props, kerbals, the crew roster entry, internal space and the portrait gallery. Only what the
// add-on calls, plus the interior library the example fills. Written from the add-on's callers,
// not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ProtoCrewMember
{
	public enum KerbalType { Crew, Applicant, Unowned, Tourist }
	public enum RosterStatus { Available, Assigned, Dead, Missing }

	public string name;
	public KerbalType type;
	public RosterStatus rosterStatus = RosterStatus.Assigned;

	public ProtoCrewMember(KerbalType type, string name) { this.type = type; this.name = name; }
}

public class InternalSeat
{
	public string seatTransformName;
	public Transform seatTransform;
	public Kerbal kerbalRef;
	public Vector3 kerbalOffset;
	public Vector3 kerbalEyeOffset;
}

public class InternalModule : MonoBehaviour { }

public class InternalProp : MonoBehaviour
{
	public readonly List<InternalModule> internalModules = new List<InternalModule>();
}

public class InternalModel : MonoBehaviour
{
	// Interiors by internal config name, each call building a new one.
	public static readonly Dictionary<string, Func<InternalModel>> Library = new Dictionary<string, Func<InternalModel>>();

	public Part part;
	public string internalName;
	public readonly List<InternalSeat> seats = new List<InternalSeat>();

	// Joins the part and sits in internal space where the part's frame maps to.
	public void Initialize(Part p)
	{
		part = p;
		transform.SetPositionAndRotation(InternalSpace.WorldToInternal(p.transform.position),
			InternalSpace.WorldToInternal(p.transform.rotation) * Quaternion.Euler(90f, 180f, 0f));
		foreach (InternalSeat s in seats)
			if (s.seatTransform == null) s.seatTransform = transform.Find(s.seatTransformName);
	}

	// Seats the part's crew in order, each as a kerbal with a body on the kerbal layer.
	public void SpawnCrew()
	{
		for (int i = 0; i < part.protoModuleCrew.Count && i < seats.Count; i++)
		{
			ProtoCrewMember pcm = part.protoModuleCrew[i];
			InternalSeat seat = seats[i];
			GameObject go = new GameObject(pcm.name) { layer = 16 };
			go.transform.SetParent(seat.seatTransform, false);
			go.transform.localPosition = seat.kerbalOffset;
			SkinnedMeshRenderer body = go.AddComponent<SkinnedMeshRenderer>();
			body.sharedMesh = KerbalBody();
			body.sharedMaterial = new Material(new Shader { name = "KSP/Diffuse" });
			Kerbal k = go.AddComponent<Kerbal>();
			k.protoCrewMember = pcm;
			k.crewMemberName = pcm.name;
			k.InPart = part;
			k.eyeTransform = new GameObject("eye").transform;
			k.eyeTransform.SetParent(go.transform, false);
			k.eyeTransform.localPosition = new Vector3(0f, 0.6f, 0f);
			seat.kerbalRef = k;
			k.Start();
		}
	}

	static Mesh KerbalBody()
	{
		Mesh m = new Mesh { name = "kerbal" };
		m.vertices = new[] { new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.2f, 0.8f, 0.2f) };
		m.triangles = new[] { 0, 1, 0 };
		return m;
	}

	public void DespawnCrew()
	{
		foreach (InternalSeat s in seats)
		{
			if (s.kerbalRef == null) continue;
			if (KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance != null)
				KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance.DespawnPortrait(s.kerbalRef);
			Destroy(s.kerbalRef.gameObject);
			s.kerbalRef = null;
		}
	}

	public void SetVisible(bool visible)
	{
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
			r.enabled = visible;
	}
}

public class Kerbal : MonoBehaviour
{
	public enum States { ALIVE, DEAD, BAILED_OUT, NO_SIGNAL }

	public Part InPart;
	public States state = States.ALIVE;
	public string crewMemberName;
	public ProtoCrewMember protoCrewMember;
	public Transform eyeTransform;
	public float staticOverlayDuration;
	public bool randomizeOnStartup = true;
	public bool visibleInPortrait = true;

	public ProtoCrewMember.RosterStatus rosterStatus { get { return protoCrewMember.rosterStatus; } }

	public void SetVisibleInPortrait(bool visible) { visibleInPortrait = visible; }

	// Gives the kerbal its portrait and its place in the active crew.
	public void Start()
	{
		KSP.UI.Screens.Flight.KerbalPortraitGallery g = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
		if (g == null) return;
		g.Portraits.Add(new KSP.UI.Screens.Flight.KerbalPortrait { crewMember = this });
		g.ActiveCrew.Add(this);
		g.ActiveCrewItems.Add(new KSP.UI.Screens.Flight.KerbalPortraitGallery.ActiveCrewItem { kerbal = this });
	}
}

// The world-to-interior map is the rigid pose of this object's transform.
public class InternalSpace : MonoBehaviour
{
	public static InternalSpace Instance;

	void Awake() { Instance = this; }

	public static Vector3 WorldToInternal(Vector3 p) { return Instance.transform.rotation * p + Instance.transform.position; }
	public static Quaternion WorldToInternal(Quaternion q) { return Instance.transform.rotation * q; }
}

namespace KSP.UI.Screens.Flight
{
	public class KerbalPortrait
	{
		public Kerbal crewMember;
	}

	public class KerbalPortraitGallery : MonoBehaviour
	{
		public class ActiveCrewItem
		{
			public Kerbal kerbal;
		}

		public static KerbalPortraitGallery Instance;
		public readonly List<KerbalPortrait> Portraits = new List<KerbalPortrait>();
		public readonly List<Kerbal> ActiveCrew = new List<Kerbal>();
		public readonly List<ActiveCrewItem> ActiveCrewItems = new List<ActiveCrewItem>();

		void Awake() { Instance = this; }

		public void DespawnPortrait(Kerbal k)
		{
			Portraits.RemoveAll(p => p.crewMember == k);
			ActiveCrewItems.RemoveAll(i => i.kerbal == k);
		}

		// Portraits whose kerbal is gone or no longer shown in a portrait.
		public void DespawnInactivePortraits()
		{
			Portraits.RemoveAll(p => p.crewMember == null || !p.crewMember.visibleInPortrait);
		}

		public void UIControlsUpdate() { }
	}
}
