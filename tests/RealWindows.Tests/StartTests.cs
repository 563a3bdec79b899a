// Jobs 1-5 and 8-11: the add-on started in the example flight scene as the game starts it.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using FlightScene;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RealWindows.Tests
{
	public class StartTests : SceneTest
	{
		/// <summary>
		/// Looks only at the AfterForwardOpaque event.
		/// </summary>
		static bool Attached(Camera cam, string name)
		{
			foreach (CommandBuffer cb in cam.GetCommandBuffers(CameraEvent.AfterForwardOpaque))
				if (cb.name == name) return true;
			return false;
		}

		PortalPipeline Pipeline()
		{
			return (PortalPipeline)typeof(RealWindowsFlight).GetField("pipeline", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.flight);
		}

		static bool Hidden(Part p)
		{
			// Reads forceRenderingOff on the first renderer under the interior, inactive ones
			// included, as the marker of a parked interior.
			return p.internalModel.GetComponentsInChildren<Renderer>(true)[0].forceRenderingOff;
		}

		[Fact]
		public void StartsInFlightAndStopsOnDestroy()
		{
			scene.Start();
			Frames(2);
			Assert.True(Game.Logged("v1.2.4.0 active in flight (on, toggle key Alt+F8)"));
			Assert.True(ShaderBundle.Ready && ShaderBundle.CoverShader != null);
			Assert.True(Attached(scene.camera, "RealWindows composite"));
			Object.Destroy(scene.flight.gameObject);
			// These asserts come right after Destroy, with no frame between, so the buffer and the
			// interior camera must be gone on destroy itself.
			Assert.False(Attached(scene.camera, "RealWindows composite"));
			Assert.Null(GameObject.Find("RealWindows InteriorCamera"));
		}

		// Started as the game starts it, from a game folder that is complete or broken.
		[Theory]
		[InlineData("shipped", "settings loaded (maxDistance=150, maxInteriors=32, path=Forward, event=AfterForwardOpaque, excluded=0)", true)]
		[InlineData("no settings", "settings.cfg not found", true)]
		[InlineData("disabled", "disabled in settings.cfg", false)]
		[InlineData("no bundle", "shader bundle missing", false)]
		[InlineData("short bundle", "is missing shaders (id=True, composite=True, hull=False, probe=True)", false)]
		public void StartsFromTheGameFolderOrStaysIdle(string folder, string logged, bool active)
		{
			// Each case gets its own game folder and a fresh dotnet process, because settings load
			// once per process.
			string root = Path.Combine(Path.GetTempPath(), "rw-start-" + System.Guid.NewGuid().ToString("N"));
			Game.CopyGameData(root);
			string rw = Path.Combine(root, "GameData/RealWindows");
			if (folder == "no settings") File.Delete(Path.Combine(rw, "settings.cfg"));
			if (folder == "disabled") File.WriteAllText(Path.Combine(rw, "settings.cfg"), "RealWindows\n{\n\tenabled = false\n}\n");
			if (folder == "no bundle") Directory.Delete(Path.Combine(rw, "Shaders"), true);
			if (folder == "short bundle")
				foreach (string f in Directory.GetFiles(Path.Combine(rw, "Shaders")))
					File.WriteAllText(f, File.ReadAllText(f).Replace("Hidden/RealWindows/Hull\n", ""));
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
			foreach (string a in new[] { Path.Combine(System.AppContext.BaseDirectory, "FlightScene.dll"), "--root", root, "--frames", "3" })
				start.ArgumentList.Add(a);
			using (Process p = Process.Start(start))
			{
				// The output is read to its end before WaitForExit, so a full output pipe cannot
				// stall the child process.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Contains(logged, output);
				Assert.Equal(active, output.Contains("active in flight"));
				// The pod's probe is baked only when the add-on went active.
				Assert.Equal(active, output.Contains("probe baked for mk1pod|mk1podCockpit"));
			}
			// The folder is deleted only when every assert passed.
			Directory.Delete(root, true);
		}

		[Fact]
		public void BuildsThePodsInteriorHiddenWithItsCrew()
		{
			scene.Start();
			Frames(1);
			InternalModel model = scene.pod.internalModel;
			Assert.Equal(Scene.PodInterior, model.internalName);
			Assert.Equal("Jebediah Kerman", model.seats[0].kerbalRef.crewMemberName);
			// The interior is built with its seated kerbal but left hidden, with its renderers
			// disabled, and the pod is the pipeline's only interior.
			Assert.False(model.GetComponentsInChildren<Renderer>(true)[0].enabled);
			Assert.Equal(new[] { scene.pod }, Pipeline().interiors.ConvertAll(pp => pp.part));
		}

		[Fact]
		public void BuildsOneInteriorAFrameAndPicksTheNearest()
		{
			RWSettings.maxInteriors = 1;
			Part near = scene.AddPod(scene.vessel, "Bill Kerman", new Vector3(0f, 0f, -2f));
			scene.Start();
			Frames(1);
			// With one build per frame, exactly one of the two pods has an interior after the
			// first frame.
			Assert.True(scene.pod.internalModel == null ^ near.internalModel == null);
			Frames(1);
			Assert.NotNull(scene.pod.internalModel);
			Assert.NotNull(near.internalModel);
			// Both interiors exist after the second frame, but with maxInteriors at 1 the pipeline
			// keeps only the pod added at z = −2.
			Assert.Equal(new[] { near }, Pipeline().interiors.ConvertAll(pp => pp.part));
		}

		[Fact]
		public void SkipsOpaqueAndExcludedPartsAndTheMapView()
		{
			Assert.NotNull(scene.pod.GetComponent<ModuleRealWindows>());
			scene.pod.GetComponent<ModuleRealWindows>().transparent = false;
			Part excluded = scene.AddPod(scene.vessel, null, new Vector3(2f, 0f, 0f));
			// "other.pod" matches the exclusion "other_pod" in the same way "my.part" became
			// "my_part" in the settings test.
			excluded.name = "other.pod";
			RWSettings.excludeParts.Add("other_pod");
			Part plain = scene.AddPod(scene.vessel, null, new Vector3(-2f, 0f, 0f));
			// Three builds a frame would allow all three pods in one frame, yet with the map view
			// on, the first frame builds none.
			RWSettings.createPerFrame = 3;
			scene.Start();
			MapView.MapIsEnabled = true;
			try { Frames(1); }
			finally { MapView.MapIsEnabled = false; }
			Assert.Null(plain.internalModel);
			Frames(1);
			Assert.NotNull(plain.internalModel);
			// The pod marked not transparent and the excluded pod never get an interior.
			Assert.Null(scene.pod.internalModel);
			Assert.Null(excluded.internalModel);
		}

		[Fact]
		public void ParksOtherVesselsInteriorsAndRemovesThoseOfTheVesselSwitchedTo()
		{
			Vessel other = scene.AddVessel("Other", new Vector3(2f, 0f, 0f));
			Part pod2 = scene.AddPod(other, "Bill Kerman");
			scene.Start();
			Frames(3);
			Assert.False(Hidden(scene.pod));
			Assert.True(Hidden(pod2));
			FlightGlobals.ActiveVessel = other;
			Frames(1);
			Assert.False(Hidden(pod2));
			Assert.True(Hidden(scene.pod));

			// Fired with scene.vessel as the second argument, this removes that vessel's interior
			// while keeping the other vessel's interior.
			GameEvents.onVesselSwitching.Fire(other, scene.vessel);
			Assert.Null(scene.pod.internalModel);
			Assert.NotNull(pod2.internalModel);
		}

		[Fact]
		public void CrewChangeRescansTheInterior()
		{
			RWSettings.verboseLogging = true;
			scene.Start();
			Frames(2);
			// Clearing the log means only a scan logged after the crew change can pass the check.
			Game.Log.Clear();
			GameEvents.onVesselCrewWasModified.Fire(scene.vessel);
			Frames(1);
			Assert.True(Game.Logged("mk1pod: interior scanned"));
		}

		[Fact]
		public void ToggleKeySwitchesOffAndOnAgain()
		{
			scene.Start();
			Frames(2);
			// Alt+F8 is the default toggle key, as the start log in
			// StartsInFlightAndStopsOnDestroy shows. Turning off removes the interior and the
			// composite buffer, and neither comes back over the next two frames.
			scene.Frame(KeyCode.LeftAlt, KeyCode.F8);
			Assert.True(Game.Logged("[ScreenMessage] Real Windows off"));
			Assert.Null(scene.pod.internalModel);
			Assert.False(Attached(scene.camera, "RealWindows composite"));
			Frames(2);
			Assert.Null(scene.pod.internalModel);
			scene.Frame(KeyCode.LeftAlt, KeyCode.F8);
			Assert.True(Game.Logged("[ScreenMessage] Real Windows on"));
			Frames(1);
			// After switching on again, one frame rebuilds the interior and reattaches the buffer.
			Assert.NotNull(scene.pod.internalModel);
			Assert.True(Attached(scene.camera, "RealWindows composite"));
		}

		[Fact]
		public void DebugKeyCyclesTheSixModes()
		{
			RWSettings.debugCycleKey = KeyCode.F9;
			scene.Start();
			scene.Frame(KeyCode.F9);
			Assert.True(Game.Logged("RealWindows debug: window mask"));
			// Six presses in all: the first shows the window mask, and the sixth wraps back to off
			// with debugMode at 0.
			for (int i = 0; i < 5; i++) scene.Frame(KeyCode.F9);
			Assert.True(Game.Logged("RealWindows debug: window verdict"));
			Assert.True(Game.Logged("RealWindows debug: off"));
			Assert.Equal(0, RWSettings.debugMode);
		}

		[Fact]
		public void AlignmentDumpKeyLogsTheRenderedInteriors()
		{
			RWSettings.alignmentDumpKey = KeyCode.F10;
			scene.Start();
			Frames(3);
			scene.Frame(KeyCode.F10);
			// After three frames the one pod is rendered in one group, and the stock overlay
			// mapping agrees with it to 0.000 m and 0.00 degrees.
			Assert.True(Game.Logged("alignment dump: 1 interiors rendered in 1 group(s)"));
			Assert.True(Game.Logged("stock overlay mapping would be off by 0.000 m / 0.00 deg"));
			Assert.True(Game.Logged("probe mk1pod|mk1podCockpit: baked=True"));
			Assert.True(Game.Logged("[ScreenMessage] RealWindows: alignment written to KSP.log"));
		}
	}
}
