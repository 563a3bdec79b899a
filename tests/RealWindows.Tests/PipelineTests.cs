// Jobs 6, 7, 13 and 16: the pipeline at the flight camera's pre-cull, as RealWindowsFlight
// drives it in the example flight scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BigGustave;
using FlightScene;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RealWindows.Tests
{
	/// <summary>
	/// Each test starts the flight scene and reads what the pipeline did through three views: its
	/// private state via reflection, the pass buffer captured at the flight camera's pre-render,
	/// and the material of the composite buffer. The base constructor has already reset the
	/// settings, cleared the log and built the scene before this class's constructor runs.
	/// </summary>
	public class PipelineTests : SceneTest
	{
		// The pass buffer the pipeline ran in the flight camera's last pre-cull.
		CommandBuffer passes;
		/// <summary>
		/// API subscribers a test adds are kept in fields so Dispose can remove them from the
		/// static events whatever the test did.
		/// </summary>
		Action<IList<Part>> before, after;

		public PipelineTests()
		{
			// Probes are cached per part and interior name for the process: a name of its own
			// makes this test's pod bake afresh.
			scene.pod.partInfo.name = "pod" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// This runs after the base constructor, so scene.camera already exists when Captured
			// compares against it.
			Camera.onPreRender += Captured;
		}

		public override void Dispose()
		{
			// The static camera callback and API events are removed before the scene is disposed,
			// so later tests never call into this test's objects.
			Camera.onPreRender -= Captured;
			RealWindowsApi.BeforeInteriorRender -= before;
			RealWindowsApi.AfterInteriorRender -= after;
			base.Dispose();
		}

		void Captured(Camera cam)
		{
			// Other cameras, such as the interior camera, also pre-render. Without this filter
			// their buffers would overwrite passes.
			if (cam == scene.camera) passes = Graphics.lastExecuted;
		}

		PortalPipeline Pipeline
		{
			// Reads RealWindowsFlight's private field "pipeline" on each access, so each read sees
			// the instance the flight object holds now. If the field is renamed, GetField returns
			// null and this throws.
			get { return (PortalPipeline)typeof(RealWindowsFlight).GetField("pipeline", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.flight); }
		}

		static Camera InteriorCamera
		{
			// Looks the camera up by object name. If no such object exists, Find returns null and
			// this throws rather than returning null.
			get { return GameObject.Find("RealWindows InteriorCamera").GetComponent<Camera>(); }
		}

		CommandBuffer Buffer(CameraEvent evt, string name)
		{
			// Returns the first buffer with that name at that event, or null. Tests use the null
			// to check that a buffer is gone from an event.
			foreach (CommandBuffer cb in scene.camera.GetCommandBuffers(evt))
				if (cb.name == name) return cb;
			return null;
		}

		// The material the composite buffer draws, at the configured event.
		Material Composite()
		{
			// The event is parsed from the setting on each call, so a test that moves
			// compositeEvent reads the buffer at its new event. If the event holds no composite
			// buffer, cb is null and this throws.
			CommandBuffer cb = Buffer((CameraEvent)Enum.Parse(typeof(CameraEvent), RWSettings.compositeEvent), "RealWindows composite");
			return cb.commands.FindLast(c => c.kind == "DrawProcedural").material;
		}

		Vector4 DrawRect()
		{
			// Per the assertions below, the vector is (xMin, yMin, xMax, yMax) in viewport units,
			// and it is all zero when the window is culled.
			return Composite().GetVector("_RW_DrawRect");
		}

		// The window's rectangle on screen: its renderer's world box through the flight camera.
		Rect ScreenRect(Renderer r)
		{
			// Projects the eight corners of the renderer's axis-aligned world box. The seeds of 1
			// for the minimums and 0 for the maximums keep xMin and yMin at most 1 and xMax and
			// yMax at least 0.
			Vector3 c = r.bounds.center, e = r.bounds.extents;
			float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
			for (int i = 0; i < 8; i++)
			{
				// Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 (binary
				// 101) gives (+x, −y, +z), and i = 7 gives the +++ corner.
				Vector3 v = scene.camera.WorldToViewportPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
				minX = Mathf.Min(minX, v.x); minY = Mathf.Min(minY, v.y);
				maxX = Mathf.Max(maxX, v.x); maxY = Mathf.Max(maxY, v.y);
			}
			return Rect.MinMaxRect(minX, minY, maxX, maxY);
		}

		// A small one-sub-mesh renderer on the pod.
		Renderer AddRenderer(string name, Material m)
		{
			GameObject go = new GameObject(name);
			go.transform.SetParent(scene.pod.transform, false);
			Mesh mesh = new Mesh { name = name };
			// One triangle 0.4 m across, at z = −0.7 in the pod's local space. A single triangles
			// array makes it one sub-mesh, which the glass judgement test reads as sub 0.
			mesh.vertices = new[] { new Vector3(-0.2f, -0.2f, -0.7f), new Vector3(0.2f, 0.2f, -0.7f), new Vector3(0.2f, -0.2f, -0.7f) };
			mesh.triangles = new[] { 0, 1, 2 };
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = m;
			return r;
		}

		// A 64x64 texture; its first six rows take the second colour.
		static Texture2D Texture(string name, Color32 most, Color32 band)
		{
			Texture2D t = new Texture2D(64, 64) { name = name };
			Color32[] px = new Color32[64 * 64];
			// With 64 texels per row, indices below 384 (6 × 64) are the first six rows of the
			// row-major pixel array.
			for (int i = 0; i < px.Length; i++) px[i] = i < 64 * 6 ? band : most;
			t.SetPixels32(px);
			return t;
		}

		static Material Diffuse(Texture albedo)
		{
			Material m = new Material(new Shader { name = "KSP/Diffuse" });
			if (albedo != null) m.SetTexture("_MainTex", albedo);
			return m;
		}

		static int Count(string text)
		{
			// Counts matching lines, not occurrences, so a line holding the text twice counts
			// once.
			lock (Game.Log) return Game.Log.FindAll(l => l.Contains(text)).Count;
		}

		[Fact]
		public void RendersThePodsInteriorIntoItsWindowEachFrame()
		{
			// The composite event is moved off AfterForwardOpaque, which the last two asserts of
			// this test require.
			RWSettings.compositeEvent = "BeforeImageEffects";
			scene.Start();
			Renderer hull = scene.pod.transform.Find("hull").GetComponent<Renderer>();
			Rect win = ScreenRect(hull);
			// The rectangle is widened by 2 * feather + 2 pixels each side.
			float slack = 4f;
			for (int f = 0; f < 3; f++)
			{
				int renders = InteriorCamera.renders;
				scene.Frame();
				PortalPipeline p = Pipeline;
				// Here frameId is 1 on every one of the three frames; with two pods,
				// GroupsPartsOfAVesselWhoseMapsAgree expects 1 and 2.
				Assert.Equal(1, p.lastGroupCount);
				Assert.Equal(1, p.interiors[0].frameId);
				List<int> hullSubs = new List<int>();
				foreach (CommandBuffer.Command c in passes.commands)
					if (c.kind == "DrawRenderer" && c.renderer == hull && c.material.name == "RW hull") hullSubs.Add(c.subMesh);
				Assert.Contains(0, hullSubs);
				Assert.Contains(1, hullSubs);
				// The interior sits where internal space maps the part, so the group's map is
				// internal space's; the last render, the crew pass, sees the pod's kerbal.
				Assert.True(InteriorCamera.renders > renders);
				Assert.Contains(InteriorCamera.lastDrawn, r => r.name == "Jebediah Kerman");
				// The interior camera's pose must be the flight camera's pose mapped into internal
				// space, to within 0.1 mm and 0.01 degrees.
				Assert.True((InteriorCamera.transform.position - InternalSpace.WorldToInternal(scene.camera.transform.position)).magnitude < 1e-4f);
				Assert.True(Quaternion.Angle(InteriorCamera.transform.rotation, InternalSpace.WorldToInternal(scene.camera.transform.rotation)) < 0.01f);
				Assert.Equal("RW interior colour", Composite().GetTexture("_RW_InteriorTex").name);
				Vector4 rect = DrawRect();
				Assert.Equal(win.xMin - slack / 640f, rect.x, 4);
				Assert.Equal(win.yMin - slack / 360f, rect.y, 4);
				Assert.Equal(win.xMax + slack / 640f, rect.z, 4);
				Assert.Equal(win.yMax + slack / 360f, rect.w, 4);
			}
			Assert.NotNull(Buffer(CameraEvent.BeforeImageEffects, "RealWindows composite"));
			Assert.Null(Buffer(CameraEvent.AfterForwardOpaque, "RealWindows composite"));
		}

		[Fact]
		public void PutsBackACompositeBufferSomethingElseRemoved()
		{
			// Turning off the inside redraw shows that only the inside-view buffer goes away, not
			// the cut-out glass one.
			RWSettings.insideRedraw = false;
			scene.Start();
			Frames(1);
			// Without the inside view the cut-out glass buffer still follows the flight camera.
			Assert.Null(Buffer(CameraEvent.AfterForwardAlpha, "RealWindows inside view"));
			Assert.NotNull(Buffer(CameraEvent.AfterForwardAlpha, "RealWindows cut-out glass"));
			// Removes the composite buffer from outside the pipeline, as another mod could.
			scene.camera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, Buffer(CameraEvent.AfterForwardOpaque, "RealWindows composite"));
			// The camera is checked every 2 s.
			scene.dt = 2.5f;
			Frames(1);
			Assert.True(Game.Logged("another mod removed Real Windows' command buffer from the flight camera; added again"));
			Assert.NotNull(Buffer(CameraEvent.AfterForwardOpaque, "RealWindows composite"));
		}

		[Fact]
		public void CullsAWindowOutOfViewOrTooSmall()
		{
			scene.Start();
			Frames(1);
			Assert.NotEqual(Vector4.zero, DrawRect());
			Transform pivot = scene.camera.transform.parent;
			// A half turn about y points the flight camera away from the pod, so its only window
			// is culled and the draw rectangle is zeroed.
			pivot.rotation = Quaternion.Euler(0f, 180f, 0f);
			Frames(1);
			Assert.Equal(1, Pipeline.lastCulled);
			Assert.Equal(Vector4.zero, DrawRect());
			pivot.rotation = Quaternion.identity;
			Frames(1);
			Assert.Equal(0, Pipeline.lastCulled);
			// The pod's window covers fewer than 200 pixels here, so the size floor culls it even
			// though it is in view.
			RWSettings.minWindowPixels = 200f;
			Frames(1);
			Assert.Equal(1, Pipeline.lastCulled);
			Assert.Equal(Vector4.zero, DrawRect());
		}

		[Fact]
		public void GroupsPartsOfAVesselWhoseMapsAgree()
		{
			// Offsetting the second pod by 1.5 m along x keeps it on the same vessel. Its interior
			// is placed by the same map, so both pods share one group.
			Part second = scene.AddPod(scene.vessel, "Bill Kerman", new Vector3(1.5f, 0f, 0f));
			scene.Start();
			Frames(2);
			PortalPipeline p = Pipeline;
			Assert.Equal(1, p.lastGroupCount);
			Assert.Equal(new[] { 1, 2 }, new[] { p.interiors[0].frameId, p.interiors[1].frameId });
			Transform inside = second.internalModel.transform;
			// A 1 mm offset of one interior still counts as agreeing. The further 10 mm (11 mm in
			// all) does not, and the pods split into two groups.
			inside.position += new Vector3(0.001f, 0f, 0f);
			Frames(1);
			Assert.Equal(1, p.lastGroupCount);
			inside.position += new Vector3(0.01f, 0f, 0f);
			Frames(1);
			Assert.Equal(2, p.lastGroupCount);
			Assert.NotEqual(p.interiors[0].group, p.interiors[1].group);
		}

		[Fact]
		public void CachesTheStaticInteriorAndRedrawsItForItsReasons()
		{
			scene.Start();
			Frames(1);
			PortalPipeline p = Pipeline;
			// The first frame fills the static cache once. The next three frames reuse it, giving
			// 1 redraw and 3 reuses.
			Assert.Equal(1, p.staticRedraws);
			Frames(3);
			Assert.Equal(1, p.staticRedraws);
			Assert.Equal(3, p.staticReuses);

			RealWindowsApi.RequestRedraw();
			Frames(2);
			// Across the two frames after the request, the cache is redrawn once, not twice.
			Assert.Equal(2, p.staticRedraws);
			Assert.Equal(1, p.redrawWhy[(int)PortalPipeline.Redraw.Request]);

			// A frame step just longer than interiorRefresh (its declared default here, after the
			// reset) trips the refresh timer once. Setting dt back to 1/60 s keeps later frames
			// from tripping it again.
			scene.dt = RWSettings.interiorRefresh + 0.01f;
			Frames(1);
			scene.dt = 1f / 60f;
			Assert.Equal(3, p.staticRedraws);
			Assert.Equal(1, p.redrawWhy[(int)PortalPipeline.Redraw.Refresh]);

			Transform cam = scene.camera.transform;
			// A 1 mm camera move stays within the view tolerance. The further 20 mm (21 mm in all)
			// causes a View redraw.
			cam.position += new Vector3(0.001f, 0f, 0f);
			Frames(1);
			Assert.Equal(3, p.staticRedraws);
			cam.position += new Vector3(0.02f, 0f, 0f);
			Frames(1);
			Assert.Equal(4, p.staticRedraws);
			Assert.Equal(1, p.redrawWhy[(int)PortalPipeline.Redraw.View]);
		}

		[Fact]
		public void CutOutsReorderHoleHullsOnlyDuringTheFlightRender()
		{
			Renderer nose = AddRenderer("nose", Diffuse(null));
			// The nose starts at sorting order 7, so the expected 1001 during the render and 7
			// afterwards show a temporary reorder.
			nose.sortingOrder = 7;
			Renderer glass = scene.pod.transform.Find("hull").GetComponent<Renderer>();
			int during = -1, glassDuring = -1;
			Renderer cover = null;
			bool coverOn = false;
			// Records the orders and the cover's state at the flight camera's pre-render, the only
			// time the reorder is expected to hold.
			Camera.CameraCallback look = c =>
			{
				if (c != scene.camera) return;
				during = nose.sortingOrder;
				glassDuring = glass.sortingOrder;
				GameObject go = GameObject.Find("RealWindows Cut-out 0");
				cover = go != null ? go.GetComponent<Renderer>() : null;
				coverOn = cover != null && cover.enabled;
			};
			Camera.onPreRender += look;
			try
			{
				scene.Start();
				Frames(1);
				// The hull with a glass sub-mesh keeps its own order.
				Assert.Equal(1001, during);
				Assert.Equal(0, glassDuring);
				Assert.True(coverOn);
				Assert.Equal(1000, cover.sortingOrder);
				// After the frame, the nose's order is restored and the cover is disabled again.
				Assert.Equal(7, nose.sortingOrder);
				Assert.False(cover.enabled);

				RWSettings.seeThroughWindows = false;
				Frames(1);
				// With see-through windows off, nothing is reordered and no enabled cover exists
				// during the render.
				Assert.Equal(7, during);
				Assert.False(coverOn);
			}
			finally
			{
				Camera.onPreRender -= look;
			}
		}

		[Fact]
		public void BakesOneProbeThenOneMaskAFrameAndDumpsEach()
		{
			RWSettings.dumpMasks = true;
			// createPerFrame is 2, yet the counts below still rise by at most one probe and one
			// mask per frame.
			RWSettings.createPerFrame = 2;
			// Two masks on the pod (its hull, a window), one on a second pod with a probe of its own.
			AddRenderer("window", Diffuse(Texture("pane", new Color32(90, 90, 90, 255), new Color32(20, 30, 40, 255))));
			string name = scene.pod.partInfo.name;
			// The "b" suffix gives the second pod its own probe cache entry, while Count(name)
			// still matches its lines. Its probe is why the count reaches 2.
			scene.AddPod(scene.vessel, "Bill Kerman", new Vector3(1.5f, 0f, 0f)).partInfo.name = name + "b";
			scene.Start();
			int[] probes = new int[4], masks = new int[4];
			for (int f = 0; f < 4; f++)
			{
				scene.Frame();
				probes[f] = Count("probe baked for " + name);
				masks[f] = Count("mask " + name);
			}
			// Traced per frame, probes are 1, 2, 2, 2 and masks are 0, 1, 2, 3 (the pod's hull,
			// the added window, and the second pod's hull). Two further frames bake nothing new.
			Assert.Equal(new[] { 1, 2, 2, 2 }, probes);
			Assert.Equal(new[] { 0, 1, 2, 3 }, masks);
			Frames(2);
			Assert.Equal(2, Count("probe baked for " + name));
			Assert.Equal(3, Count("mask " + name));

			// With dumpMasks on, each of the three masks is written as a 64×64 PNG under
			// PluginData/masks, named after its part.
			string[] pngs = Directory.GetFiles(Path.Combine(Game.Root, "GameData/RealWindows/PluginData/masks"), name + "*.png");
			Assert.Equal(3, pngs.Length);
			foreach (string f in pngs)
			{
				Png png = Png.Open(File.ReadAllBytes(f));
				Assert.Equal(64, png.Width);
				Assert.Equal(64, png.Height);
				Assert.Equal(0x60, png.GetPixel(0, 0).A);
			}
		}

		[Fact]
		public void JudgesEachHullSubMeshForGlassSolidAndMask()
		{
			Texture2D albedo = Texture("albedo", new Color32(128, 128, 128, 255), new Color32(60, 60, 60, 255));
			// The gloss texture is fully transparent except its first six rows, which are opaque
			// white.
			Texture2D gloss = Texture("gloss", new Color32(0, 0, 0, 0), new Color32(255, 255, 255, 255));
			Material glossy = Diffuse(albedo);
			glossy.SetTexture("_MetallicGlossMap", gloss);
			AddRenderer("window", Diffuse(albedo));
			AddRenderer("panel", glossy);
			AddRenderer("lamp", Diffuse(albedo));
			AddRenderer("logo", Diffuse(albedo));
			// The FlagDecal points at the "quad" renderer, and the test expects that quad to be
			// judged solid along with the lamp and the logo.
			scene.pod.AddModule<FlagDecal>().textureQuadName = "quad";
			AddRenderer("quad", Diffuse(albedo));
			scene.Start();
			Frames(1);
			Dictionary<string, DrawItem> items = new Dictionary<string, DrawItem>();
			// Items are keyed by renderer name plus sub-mesh index, for example "hull1".
			foreach (DrawItem d in Pipeline.interiors[0].exterior) items[d.r.name + d.sub] = d;

			Assert.Same(GlassInfo.Always, items["hull1"].glass);
			Assert.Null(items["hull1"].mask);
			Assert.True(items["hull0"].mask.fromOpenings);
			Assert.True(items["window0"].glass.named);
			Assert.Same(albedo, items["window0"].glass.albedo);
			Assert.True(items["window0"].mask.named);
			Assert.Same(gloss, items["panel0"].glass.tex);
			Assert.False(items["panel0"].mask.fromOpenings);
			foreach (string solid in new[] { "lamp0", "logo0", "quad0" })
			{
				Assert.True(items[solid].solid, solid);
				Assert.Same(GlassInfo.None, items[solid].glass);
				Assert.Null(items[solid].mask);
			}
		}

		// A second crewed pod on the vessel, out of view, hung below the first: its neighbour.
		Part Neighbour()
		{
			Part n = scene.AddPod(scene.vessel, "Bill Kerman", new Vector3(0f, 10f, 0f));
			n.parent = scene.pod;
			// parent and children are linked both ways by hand, making this pod the first pod's
			// child in the part tree.
			scene.pod.children.Add(n);
			return n;
		}

		[Fact]
		public void ApiFiresAroundEachGroupRenderWithItsPartsAndNeighbours()
		{
			Part neighbour = Neighbour();
			scene.Start();
			Frames(2);
			List<string> calls = new List<string>();
			List<Part> seen = new List<Part>();
			before = parts => { calls.Add("before " + InteriorCamera.renders); seen.AddRange(parts); };
			after = parts => calls.Add("after " + InteriorCamera.renders + " " + parts.Count);
			RealWindowsApi.BeforeInteriorRender += before;
			RealWindowsApi.AfterInteriorRender += after;
			// A redraw request makes this frame render the static cache, then the crew pass.
			RealWindowsApi.RequestRedraw();
			int start = InteriorCamera.renders;
			Frames(1);
			Assert.Equal(start + 2, InteriorCamera.renders);
			// When before ran, the count was start + 1; when after ran, it was start + 2, with two
			// parts passed in.
			Assert.Equal(new[] { "before " + (start + 1), "after " + (start + 2) + " 2" }, calls);
			// The parts come in order: the pod, then its neighbour.
			Assert.Equal(new[] { scene.pod, neighbour }, seen);
		}

		[Fact]
		public void ApiSubscriberThatThrowsIsLoggedAndTheFrameGoesOn()
		{
			scene.Start();
			Frames(1);
			int afters = 0;
			// The throwing subscriber is logged with its exception, and the frame goes on: the
			// after subscriber runs once, the interior renders, and the rectangle is set.
			before = parts => { throw new InvalidOperationException("subscriber fault"); };
			after = parts => afters++;
			RealWindowsApi.BeforeInteriorRender += before;
			RealWindowsApi.AfterInteriorRender += after;
			int renders = InteriorCamera.renders;
			Frames(1);
			Assert.True(Game.Logged("API subscriber threw in BeforeInteriorRender: System.InvalidOperationException: subscriber fault"));
			Assert.Equal(1, afters);
			Assert.True(InteriorCamera.renders > renders);
			Assert.NotEqual(Vector4.zero, DrawRect());
		}

		[Fact]
		public void VerboseLoggingReportsOnItsSchedule()
		{
			RWSettings.verboseLogging = true;
			// Whole seconds from a whole second keep the float schedule exact.
			Time.unscaledTime = Mathf.Ceil(Time.unscaledTime);
			scene.Start();
			// With 1 s per frame, each Frames(n) advances n seconds. The vessel change is fired at
			// 1 s, so the 3 s summary falls at 4 s and the 15 s summary at 16 s.
			scene.dt = 1f;
			// Second by second from the start: the status line at 1 s, the vessel change at 1 s.
			Frames(1);
			GameEvents.onVesselChange.Fire(scene.vessel);
			Assert.True(Game.Logged("vessel change: now controlling Pod Test"));
			Assert.Equal(1, Count("status: 1 interiors known"));
			Frames(2);
			Assert.False(Game.Logged("summary 3 s"));
			Frames(1);
			Assert.Equal(1, Count("summary 3 s after switch: Pod Test (active): 1 parts with an IVA, 1 have an interior (1 built by Real Windows), 1 usable, 1 rendered last frame"));
			Frames(10);
			Assert.False(Game.Logged("flight camera Camera 00"));
			Frames(1);
			// The flight camera line first appears at 15 s, one frame before the 15 s summary.
			Assert.Equal(1, Count("flight camera Camera 00: Forward rendering"));
			Assert.True(Game.Logged("command buffers: | AfterForwardOpaque: RealWindows composite"));
			Assert.False(Game.Logged("summary 15 s"));
			Frames(1);
			Assert.Equal(1, Count("summary 15 s after switch: Pod Test (active)"));
			Assert.False(Game.Logged("draw state"));
			Frames(5);
			// The draw state is first reported within the five seconds up to 21 s.
			Assert.True(Game.Logged("draw state, group 0: camera path Forward"));
			Assert.True(Game.Logged("draw state member " + scene.pod.name));
			Frames(10);
			// By 31 s there are exactly two status lines, while the draw state and flight camera
			// lines have each appeared only once.
			Assert.Equal(2, Count("status: "));
			Assert.Equal(1, Count("draw state, group 0"));
			Assert.Equal(1, Count("flight camera Camera 00"));
		}
	}
}
