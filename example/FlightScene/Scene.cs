// The game's part in a flight scene, on the stand-ins: one vessel with one crewed pod (a hull
// with a solid sub-mesh and a glass one, and an interior with a shell, a prop, a seat and one
// kerbal), a flight camera looking at the pod's window, internal space, the sun and the
// portrait gallery. Frames run Update, the fixed tick and every enabled camera, as the game does.
using System;
using System.Collections.Generic;
using System.IO;
using KSP.UI.Screens.Flight;
using RealWindows;
using UnityEngine;

namespace FlightScene
{
	public class Scene : IDisposable
	{
		public const string PodInterior = "mk1podCockpit";
		public const int LayerInterior = 20;

		readonly List<GameObject> roots = new List<GameObject>();
		public RealWindowsFlight flight;
		public Camera camera;
		public Vessel vessel;
		public Part pod;
		public float dt = 1f / 60f;

		// The folder holding GameData/RealWindows: the one given, else the nearest above the
		// working folder or the program.
		public static string FindRoot(string given)
		{
			if (given != null) return Path.GetFullPath(given);
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
					if (Directory.Exists(Path.Combine(d.FullName, "GameData", "RealWindows"))) return d.FullName;
			throw new DirectoryNotFoundException("no GameData/RealWindows above " + Directory.GetCurrentDirectory());
		}

		public Scene(string root = null)
		{
			KSPUtil.ApplicationRootPath = FindRoot(root);
			Screen.width = 640;
			Screen.height = 360;
			AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(RealWindowsFlight).Assembly));
			InternalModel.Library[PodInterior] = BuildInterior;

			Root("KerbalPortraitGallery").AddComponent<KerbalPortraitGallery>();
			Root("CameraManager").AddComponent<CameraManager>();
			GameObject space = Root("InternalSpace");
			space.transform.position = new Vector3(1000f, 0f, 0f);
			space.AddComponent<InternalSpace>();

			GameObject sunGO = Root("Sun");
			sunGO.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
			Sun sun = sunGO.AddComponent<Sun>();
			sun.sunLight = sunGO.AddComponent<Light>();
			Root("IVASun").AddComponent<IVASun>().sunT = sunGO.transform;

			GameObject fc = Root("FlightCamera");
			fc.transform.position = new Vector3(0f, 0f, -5f);
			FlightCamera flightCamera = fc.AddComponent<FlightCamera>();
			GameObject camGO = new GameObject("Camera 00");
			camGO.transform.SetParent(fc.transform, false);
			camera = camGO.AddComponent<Camera>();
			camera.farClipPlane = 750f;
			camera.cullingMask = ~(1 << 16 | 1 << LayerInterior);
			flightCamera.mainCamera = camera;
			flightCamera.pivot = fc.transform;

			vessel = AddVessel("Pod Test", Vector3.zero);
			pod = AddPod(vessel, "Jebediah Kerman");
			FlightGlobals.ActiveVessel = vessel;
		}

		GameObject Root(string name)
		{
			GameObject go = new GameObject(name);
			roots.Add(go);
			return go;
		}

		public Vessel AddVessel(string name, Vector3 position)
		{
			GameObject go = Root(name);
			go.transform.position = position;
			Vessel v = go.AddComponent<Vessel>();
			v.vesselName = name;
			FlightGlobals.VesselsLoaded.Add(v);
			return v;
		}

		// A crewed pod: its hull's sub-mesh 0 is solid, sub-mesh 1 the glass facing -Z.
		public Part AddPod(Vessel v, string crew, Vector3 offset = default(Vector3))
		{
			GameObject go = new GameObject("mk1pod");
			go.transform.SetParent(v.transform, false);
			go.transform.localPosition = offset;
			Part p = go.AddComponent<Part>();
			p.partInfo = new AvailablePart { name = "mk1pod" };
			p.partInfo.internalConfig.AddValue("name", PodInterior);
			p.CrewCapacity = 1;
			p.vessel = v;
			if (crew != null) p.protoModuleCrew.Add(new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, crew));
			v.parts.Add(p);

			Texture2D albedo = new Texture2D(64, 64) { name = "mk1pod_diffuse" };
			Color32[] px = new Color32[64 * 64];
			for (int i = 0; i < px.Length; i++) px[i] = new Color32(128, 128, 128, 255);
			albedo.SetPixels32(px);
			Material solid = new Material(new Shader { name = "KSP/Diffuse" });
			solid.SetTexture("_MainTex", albedo);
			Material glass = new Material(new Shader { name = "KSP/Alpha/Translucent" }) { renderQueue = 3000 };
			GameObject hull = new GameObject("hull");
			hull.transform.SetParent(go.transform, false);
			hull.AddComponent<MeshFilter>().sharedMesh = Box(1.25f, true);
			hull.AddComponent<MeshRenderer>().sharedMaterials = new[] { solid, glass };

			ApplyPatch(p);
			return p;
		}

		// The config patch that ships in GameData/RealWindows puts its modules on crewed parts
		// that lack them.
		static void ApplyPatch(Part p)
		{
			ConfigNode patch = ConfigNode.Load(Path.Combine(RWSettings.RootPath, "RealWindows.cfg"));
			if (patch == null || p.CrewCapacity == 0) return;
			foreach (ConfigNode n in patch.GetNodes())
			{
				if (!n.name.StartsWith("@PART") || !n.name.Contains("#CrewCapacity[>0]")) continue;
				foreach (ConfigNode m in n.GetNodes())
				{
					string module = m.GetValue("name");
					if (m.name != "MODULE" || p.Modules.Exists(x => x.moduleName == module)) continue;
					Type t = typeof(RealWindowsFlight).Assembly.GetType("RealWindows." + module);
					PartModule pm = (PartModule)p.gameObject.AddComponent(t);
					pm.part = p;
					p.Modules.Add(pm);
				}
			}
		}

		// The pod's interior: a shell on the interior layer, a prop with an instrument, a seat.
		InternalModel BuildInterior()
		{
			GameObject go = Root(PodInterior + " interior");
			InternalModel model = go.AddComponent<InternalModel>();
			Material wall = new Material(new Shader { name = "KSP/Diffuse" });
			GameObject shell = new GameObject("shell") { layer = LayerInterior };
			shell.transform.SetParent(go.transform, false);
			shell.AddComponent<MeshFilter>().sharedMesh = Box(1f, false);
			shell.AddComponent<MeshRenderer>().sharedMaterial = wall;

			GameObject prop = new GameObject("gauge") { layer = LayerInterior };
			prop.transform.SetParent(go.transform, false);
			prop.transform.localPosition = new Vector3(0f, 0.3f, 0.3f);
			prop.AddComponent<InternalProp>().internalModules.Add(prop.AddComponent<InternalModule>());
			prop.AddComponent<MeshFilter>().sharedMesh = Box(0.1f, false);
			prop.AddComponent<MeshRenderer>().sharedMaterial = wall;

			GameObject seat = new GameObject("Seat");
			seat.transform.SetParent(go.transform, false);
			seat.transform.localPosition = new Vector3(0f, -0.2f, 0f);
			model.seats.Add(new InternalSeat { seatTransformName = "Seat", kerbalEyeOffset = new Vector3(0f, 0.1f, 0f) });
			return model;
		}

		// A box centred on the origin; with a window, the -Z face is sub-mesh 1.
		static Mesh Box(float size, bool window)
		{
			float h = size / 2f;
			List<Vector3> v = new List<Vector3>();
			List<int> solid = new List<int>(), glass = new List<int>();
			for (int axis = 0; axis < 3; axis++)
				for (int sign = -1; sign <= 1; sign += 2)
				{
					int b = v.Count;
					for (int c = 0; c < 4; c++)
					{
						float u = (c & 1) == 0 ? -h : h, w = (c & 2) == 0 ? -h : h;
						v.Add(axis == 0 ? new Vector3(sign * h, u, w) : axis == 1 ? new Vector3(u, sign * h, w) : new Vector3(u, w, sign * h));
					}
					(window && axis == 2 && sign < 0 ? glass : solid).AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
				}
			Mesh m = new Mesh { name = window ? "hull" : "box" };
			m.vertices = v.ToArray();
			m.subMeshCount = window ? 2 : 1;
			m.SetTriangles(solid.ToArray(), 0);
			if (window) m.SetTriangles(glass.ToArray(), 1);
			return m;
		}

		// Adds the add-on as the game does in a flight scene: a new object, which runs Awake.
		public RealWindowsFlight Start()
		{
			flight = Root("RealWindowsFlight").AddComponent<RealWindowsFlight>();
			return flight;
		}

		// One frame: keys held for it, Update, the fixed tick, then every enabled camera.
		public void Frame(params KeyCode[] keys)
		{
			Time.frameCount++;
			Time.unscaledTime += dt;
			Input.Press(keys);
			if (flight != null) flight.Update();
			TimingManager.FixedTick();
			foreach (Camera c in Camera.allCameras) c.Render();
			Input.ReleaseAll();
		}

		// The scene ends: the add-on hears OnDestroy, then everything goes.
		public void Dispose()
		{
			for (int i = roots.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(roots[i]);
			roots.Clear();
			FlightGlobals.VesselsLoaded.Clear();
			FlightGlobals.ActiveVessel = null;
			InternalModel.Library.Clear();
			AssemblyLoader.loadedAssemblies.Clear();
		}
	}
}
