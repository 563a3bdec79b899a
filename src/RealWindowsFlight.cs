/*
 * Runs in the flight scene, keeping one PartPortal per part it has seen and rebuilding the
 * pipeline's lists every frame: all usable interiors, nearby occluder parts, and the nearest
 * candidate interiors up to a cap. When settings allow, it builds missing interiors itself and
 * marks them createdByUs. Those interiors are removed again on a switch to their vessel or when
 * the toggle key turns everything off. Game events mark cached interior data stale, and a prune
 * every 5 s drops portals whose parts are gone or unloaded. Update does nothing unless Awake
 * loaded settings, shaders and the pipeline. Debug keys write alignment and centrifuge reports to
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RealWindows
{
	/// <summary>
	/// The second argument is false, so a new instance is made each time the flight scene starts
	/// and all state below lasts one flight scene.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class RealWindowsFlight : MonoBehaviour
	{
		/// <summary>
		/// Entries persist across frames, so cached scans and the createdByUs and parkedHidden
		/// flags survive. Entries leave only through Prune or SwitchOff.
		/// </summary>
		readonly Dictionary<Part, PartPortal> portals = new Dictionary<Part, PartPortal>();
		/// <summary>
		/// Rebuilt by RefreshLists each frame: usable interiors on focus vessels within
		/// maxDistance, sorted nearest first before the cap is applied.
		/// </summary>
		readonly List<PartPortal> candidates = new List<PartPortal>();
		/// <summary>
		/// Prune collects keys here first, because entries cannot be removed from the dictionary
		/// while it is being enumerated.
		/// </summary>
		readonly List<Part> deadKeys = new List<Part>();

		// Repeat-visit counters, used to log a repeating situation a few times instead of
		// every time it happens.
		readonly Dictionary<Part, int> vanished = new Dictionary<Part, int>();
		/// <summary>
		/// Counts interiors built per part by CreateInterior; vanished counts interiors that
		/// disappeared while the portal still expected one.
		/// </summary>
		readonly Dictionary<Part, int> rebuilt = new Dictionary<Part, int>();

		// Two delayed summaries after a vessel change: one after 3 s and one after 15 s.
		float summaryAt1 = -1f, summaryAt2 = -1f;

		/// <summary>
		/// Null unless Init succeeded; Update checks it together with ok.
		/// </summary>
		PortalPipeline pipeline;

		/// <summary>
		/// Unscaled-time deadlines for periodic work: prune every 5 s, portraits every 1 s, overlay
		/// lookup every 0.5 s, status every 30 s. All start at 0, so each runs on the first active
		/// frame.
		/// </summary>
		float nextPrune, nextPortraits, nextOverlayCheck, nextStatus;
		/// <summary>
		/// Cached result of the overlay lookup; while true the view is not wanted.
		/// </summary>
		bool stockOverlayOn;
		/// <summary>
		/// The user's toggle; Awake replaces this default with startEnabled.
		/// </summary>
		bool switchedOn = true;
		/// <summary>
		/// Set only at the end of a successful Awake, after the event handlers are added.
		/// </summary>
		bool ok;

		/// <summary>
		/// Ascending distance, so after sorting index 0 is the part nearest the camera, using the
		/// distance written this frame in RefreshLists.
		/// </summary>
		static readonly Comparison<PartPortal> ByDistance =
			(a, b) => a.distance.CompareTo(b.distance);

		/// <summary>
		/// Each failure path returns before handlers are added and before ok is set, so the
		/// behaviour stays idle for the scene.
		/// </summary>
		public void Awake()
		{
			RWSettings.Load();
			if (!RWSettings.enabled)
			{
				RWLog.Info("disabled in settings.cfg");
				return;
			}
			if (!ShaderBundle.Load()) return;

			pipeline = new PortalPipeline();
			if (!pipeline.Init())
			{
				// Dropped so OnDestroy does not dispose a pipeline whose Init failed.
				pipeline = null;
				return;
			}

			GameEvents.onVesselSwitching.Add(OnVesselSwitching);
			GameEvents.onVesselChange.Add(OnVesselChanged);
			GameEvents.onVesselCrewWasModified.Add(OnCrewModified);
			// One handler serves both crew changes and general vessel modifications.
			GameEvents.onVesselWasModified.Add(OnCrewModified);
			ok = true;
			CentrifugeTwist.Hook();
			switchedOn = RWSettings.startEnabled;
			RWLog.Info("v{0} active in flight ({1}, toggle key {2})",
				AssemblyInfo.Version, switchedOn ? "on" : "off", RWSettings.toggleKey);
		}

		/// <summary>
		/// Mirrors Awake: removes the four handlers, unhooks centrifuge tracking and disposes the
		/// pipeline. It also runs when Awake returned early.
		/// </summary>
		public void OnDestroy()
		{
			GameEvents.onVesselSwitching.Remove(OnVesselSwitching);
			GameEvents.onVesselChange.Remove(OnVesselChanged);
			GameEvents.onVesselCrewWasModified.Remove(OnCrewModified);
			GameEvents.onVesselWasModified.Remove(OnCrewModified);
			CentrifugeTwist.Unhook();
			if (pipeline != null) pipeline.Dispose();
			pipeline = null;
		}

		/// <summary>
		/// Only schedules summaries when verbose logging is on. A newer change overwrites both
		/// times, so the summaries follow the latest change; a change at t = 100 gives summaries at
		/// 103 and 115.
		/// </summary>
		void OnVesselChanged(Vessel v)
		{
			if (!RWSettings.verboseLogging) return;
			float now = Time.unscaledTime;
			summaryAt1 = now + 3f;
			summaryAt2 = now + 15f;
			RWLog.Info("vessel change: now controlling {0}{1}", v != null ? v.vesselName : "?",
				v != null && v.isEVA ? " (EVA)" : "");
		}

		// Lets the first five occurrences per part through, then every 25th.
		static bool Throttle(Dictionary<Part, int> counts, Part p)
		{
			// The count rises before the test, so the first call sees n = 1 and passes. Calls 1 to
			// 5 pass, 6 to 24 are dropped, then 25, 50, 75 and so on pass. Counts are never reset.
			int n;
			counts.TryGetValue(p, out n);
			counts[p] = n = n + 1;
			return n <= 5 || n % 25 == 0;
		}

		// Tally of what exists and what is actually drawn in the view, for the delayed summaries.
		void LogSummary(string when)
		{
			// Vessels without crew capacity are skipped. A part counts only if it already has a
			// portal with an IVA, so parts not yet visited by RefreshLists are left out.
			Vessel active = FlightGlobals.ActiveVessel;
			foreach (Vessel v in FlightGlobals.VesselsLoaded)
			{
				if (v == null || v.parts == null || v.GetCrewCapacity() == 0) continue;
				int iva = 0, withInterior = 0, ours = 0, rendered = 0, usable = 0;
				for (int j = 0; j < v.parts.Count; j++)
				{
					Part p = v.parts[j];
					if (p == null) continue;
					PartPortal pp;
					if (!portals.TryGetValue(p, out pp) || !pp.hasIva) continue;
					iva++;
					if (p.internalModel != null) withInterior++;
					if (pp.createdByUs && p.internalModel != null) ours++;
					if (pp.InteriorUsable) usable++;
					// A frameId above zero is counted as rendered.
					if (pp.frameId > 0) rendered++;
				}
				// Only vessels with at least one IVA part produce a line.
				if (iva > 0)
					RWLog.Info("summary {0} after switch: {1}{2}: {3} parts with an IVA, {4} have an interior ({5} built by Real Windows), {6} usable, {7} rendered last frame; {8} interiors skipped overall (no window in view / too small)",
						when, v.vesselName, v == active ? " (active)" : "", iva, withInterior, ours, usable, rendered,
						pipeline != null ? pipeline.lastCulled : 0);
			}
		}

		/// <summary>
		/// Only interiors we built on the vessel being switched to are removed. Those on the vessel
		/// left behind, and interiors not createdByUs, are kept.
		/// </summary>
		void OnVesselSwitching(Vessel from, Vessel to)
		{
			if (to == null) return;
			for (int i = 0; i < to.parts.Count; i++)
			{
				Part p = to.parts[i];
				PartPortal pp;
				if (p != null && portals.TryGetValue(p, out pp) && pp.createdByUs)
					RemoveOurInterior(p, pp);
			}
		}

		// Despawns the crew and destroys an interior we built, then resets the portal so the
		// part is rescanned the next time it has an interior.
		void RemoveOurInterior(Part p, PartPortal pp)
		{
			// Teardown errors only log a warning; the flags below are reset either way.
			try
			{
				// A parked interior is released before the interior is destroyed.
				if (pp.parkedHidden) { pp.SetForceOff(false); pp.parkedHidden = false; }
				if (p.internalModel != null)
				{
					p.internalModel.DespawnCrew();
					// DestroyImmediate removes the object at once instead of at the end of the
					// frame.
					UnityEngine.Object.DestroyImmediate(p.internalModel.gameObject);
					p.internalModel = null;
				}
			}
			catch (Exception e)
			{
				RWLog.Warn("{0}: removing our interior failed: {1}", p.name, e.Message);
			}
			pp.createdByUs = false;
			// Cleared so RefreshLists does not log this removal as an interior destroyed by
			// something else.
			pp.hadInterior = false;
			pp.InvalidateInterior();
		}

		// Everything back to stock without unloading the DLL: used when the toggle switches us
		// off. Our interiors are removed and any parked interior is released.
		void SwitchOff()
		{
			// Suspended first; switching on later only clears pipeline.suspended.
			pipeline.Suspend();
			foreach (KeyValuePair<Part, PartPortal> kv in portals)
			{
				if (kv.Key == null) continue;
				if (kv.Value.createdByUs) RemoveOurInterior(kv.Key, kv.Value);
				else if (kv.Value.parkedHidden) { kv.Value.SetForceOff(false); kv.Value.parkedHidden = false; }
			}
			// Every part gets a fresh PartPortal after switching back on, so cached scans start
			// over.
			portals.Clear();
			candidates.Clear();
		}

		/// <summary>
		/// Marks interior data stale for each part of the vessel that already has a portal; parts
		/// without one are skipped.
		/// </summary>
		void OnCrewModified(Vessel v)
		{
			if (v == null) return;
			for (int i = 0; i < v.parts.Count; i++)
			{
				PartPortal pp;
				if (v.parts[i] != null && portals.TryGetValue(v.parts[i], out pp)) pp.InvalidateInterior();
			}
		}

		public void Update()
		{
			// The whole frame is skipped until Awake has completed.
			if (!ok || pipeline == null) return;
			float now = Time.unscaledTime;

			// Checked before the switchedOn test, so the key still works while off.
			if (RWSettings.toggleKey.Down())
			{
				switchedOn = !switchedOn;
				// When switched on, the lists refill later in this same frame through
				// RefreshLists.
				if (!switchedOn) SwitchOff();
				else pipeline.suspended = false;
				ScreenMessages.PostScreenMessage("Real Windows " + (switchedOn ? "on" : "off"), 2f, ScreenMessageStyle.UPPER_CENTER);
				RWLog.Info("switched {0}", switchedOn ? "on" : "off");
			}
			// While off, nothing else runs, including debug keys, summaries and the status log.
			if (!switchedOn) return;

			HandleKeys();
			if (now >= nextOverlayCheck)
			{
				nextOverlayCheck = now + 0.5f;
				// GameObject.Find searches the scene by name, so it is polled at most twice a
				// second.
				stockOverlayOn = GameObject.Find("InternalSpaceOverlay Host") != null;
			}

			Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
			// Without a CameraManager the mode counts as Flight.
			CameraManager.CameraMode mode = CameraManager.Instance != null ? CameraManager.Instance.currentCameraMode : CameraManager.CameraMode.Flight;
			bool ivaMode = mode == CameraManager.CameraMode.IVA || mode == CameraManager.CameraMode.Internal;
			// Flight and External always qualify; IVA and Internal qualify only when ivaView is
			// enabled in the settings.
			bool want = cam != null && !MapView.MapIsEnabled && !stockOverlayOn &&
			            FlightGlobals.ActiveVessel != null && InternalSpace.Instance != null &&
			            (mode == CameraManager.CameraMode.Flight || mode == CameraManager.CameraMode.External ||
			             (ivaMode && RWSettings.ivaView));
			// Set from the camera mode alone, even when the IVA view is disabled in the settings.
			pipeline.ivaView = ivaMode;
			Kerbal ivaKerbal = ivaMode && CameraManager.Instance != null ? CameraManager.Instance.IVACameraActiveKerbal : null;
			// The part holding the kerbal the IVA camera follows, or null outside IVA.
			pipeline.ivaPart = ivaKerbal != null ? ivaKerbal.InPart : null;

			if (now >= nextPrune) { nextPrune = now + 5f; Prune(); }

			// Runs even when the view is not wanted, so allInteriors is always filled; occluders
			// and candidates then stay empty.
			RefreshLists(cam, want, now);

			CentrifugeTwist.Track(pipeline.allInteriors);

			// UpdateParking runs before wantActive is updated, so it sees the previous frame's
			// value.
			pipeline.UpdateParking();
			pipeline.wantActive = want;

			// Once a second, for interiors we built only.
			if (now >= nextPortraits)
			{
				nextPortraits = now + 1.0f;
				for (int i = 0; i < pipeline.allInteriors.Count; i++)
					if (pipeline.allInteriors[i].createdByUs) RWPortraits.Process(pipeline.allInteriors[i].part);
			}

			// Setting -1 makes each summary fire once; the check above zero skips unscheduled
			// ones.
			if (summaryAt1 > 0f && now >= summaryAt1) { summaryAt1 = -1f; LogSummary("3 s"); }
			if (summaryAt2 > 0f && now >= summaryAt2) { summaryAt2 = -1f; LogSummary("15 s"); }

			if (RWSettings.verboseLogging && now >= nextStatus)
			{
				nextStatus = now + 30f;
				RWLog.Info("status: {0} interiors known, {1} rendered in {2} group(s), {3} skipped (no window in view), {4} occluder parts, {5:F2} ms CPU per frame; shell/props cache: {6} redraws, {7} frames reused",
					pipeline.allInteriors.Count, pipeline.lastInteriorCount, pipeline.lastGroupCount, pipeline.lastCulled, pipeline.occluders.Count, pipeline.TakeAverageMs(),
					pipeline.staticRedraws, pipeline.staticReuses);
				// The counters restart after each report, so each status line covers about the
				// last 30 s.
				pipeline.staticRedraws = pipeline.staticReuses = 0;
			}
		}

		void RefreshLists(Camera cam, bool active, float now)
		{
			// All four lists start empty each frame and are rebuilt from the loaded vessels.
			pipeline.interiors.Clear();
			pipeline.occluders.Clear();
			pipeline.allInteriors.Clear();
			candidates.Clear();
			Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
			Vessel activeVessel = FlightGlobals.ActiveVessel;
			int built = 0;
			// Occluders reach the larger distance, so the candidate range never exceeds it.
			// Example: occluderDistance 50 and maxDistance 30 give 50; a part at 40 m occludes but
			// cannot be a candidate.
			float occluderMax = Mathf.Max(RWSettings.occluderDistance, RWSettings.maxDistance);

			List<Vessel> vessels = FlightGlobals.VesselsLoaded;
			for (int vi = 0; vi < vessels.Count; vi++)
			{
				Vessel v = vessels[vi];
				if (v == null || v.parts == null) continue;
				// Interiors are only offered from the active vessel unless inactive vessels
				// are included in the settings.
				bool focus = v == activeVessel || RWSettings.includeInactiveVessels;
				for (int pi = 0; pi < v.parts.Count; pi++)
				{
					Part p = v.parts[pi];
					if (p == null) continue;
					PartPortal pp;
					// Portals are created on first sight, even while the view is inactive.
					if (!portals.TryGetValue(p, out pp))
					{
						pp = new PartPortal(p);
						portals[p] = pp;
					}
					// The interior existed on an earlier frame and is gone without
					// RemoveOurInterior, so this is logged, throttled per part.
					if (pp.hadInterior && p.internalModel == null)
					{
						pp.hadInterior = false;
						if (RWSettings.verboseLogging && Throttle(vanished, p))
							RWLog.Info("interior of {0} on {1}{2} was destroyed by something else ({3}x so far)",
								p.partInfo != null ? p.partInfo.name : p.name, v.vesselName, v == activeVessel ? " (active)" : "", vanished[p]);
					}

					// Existing interiors are gathered over every loaded vessel; the build
					// checks below apply only when the view is active.
					if (pp.hasIva && p.internalModel != null)
					{
						pp.hadInterior = true;
						pp.MaybeScanInterior(now);
						if (pp.InteriorUsable) pipeline.allInteriors.Add(pp);
					}

					// With the view inactive or no camera, nothing below runs: no distances,
					// occluders, candidates or builds.
					if (!active || cam == null) continue;

					float d = (p.transform.position - camPos).magnitude;
					if (d > occluderMax) continue;
					// Only written for parts within occluderMax while active; other parts keep the
					// value from the last frame it was set.
					pp.distance = d;
					pp.MaybeScanExterior(now);
					pipeline.occluders.Add(pp);

					// Parts without an IVA, excluded or opaque still occlude but never become
					// candidates.
					if (!pp.hasIva || pp.excluded || pp.Opaque) continue;
					// Parts of other vessels stop here unless includeInactiveVessels is set.
					if (!focus) continue;
					if (d > RWSettings.maxDistance) continue;

					if (p.internalModel == null)
					{
						if (!RWSettings.createMissingInteriors) continue;
						// The budget is used before the attempt, so failed builds count too. With
						// createPerFrame 1, only one part is tried per frame and the rest wait.
						if (built >= RWSettings.createPerFrame) continue;
						built++;
						if (!CreateInterior(p, pp)) continue;
						// Scanned at once so a new interior can join allInteriors and the
						// candidates on this same frame.
						pp.MaybeScanInterior(now);
						if (pp.InteriorUsable) pipeline.allInteriors.Add(pp);
					}
					// An interior that exists but is not usable yet is not offered.
					if (pp.InteriorUsable && !pp.excluded)
						candidates.Add(pp);
				}
			}

			candidates.Sort(ByDistance);
			// Example: 7 candidates and maxInteriors 4 give the 4 nearest; maxInteriors 0 gives
			// none.
			int take = Mathf.Min(candidates.Count, RWSettings.maxInteriors);
			for (int i = 0; i < take; i++)
				pipeline.interiors.Add(candidates[i]);
		}

		/// <summary>
		/// Builds the stock interior, spawns its crew and hides it. Returns false when no model
		/// results or a step throws; the exception is logged.
		/// </summary>
		bool CreateInterior(Part p, PartPortal pp)
		{
			try
			{
				p.CreateInternalModel();
				if (p.internalModel == null) return false;
				p.internalModel.Initialize(p);
				p.internalModel.SpawnCrew();
				p.internalModel.SetVisible(false);
				pp.createdByUs = true;
				pp.InvalidateInterior();
				if (RWSettings.verboseLogging && Throttle(rebuilt, p))
					RWLog.Info("interior built for {0} on {1} ({2}x so far)", p.partInfo != null ? p.partInfo.name : p.name, p.vessel != null ? p.vessel.vesselName : "?", rebuilt[p]);
				return true;
			}
			catch (Exception e)
			{
				RWLog.Warn("{0}: interior creation failed: {1}", p.name, e.Message);
				return false;
			}
		}

		void Prune()
		{
			deadKeys.Clear();
			foreach (KeyValuePair<Part, PartPortal> kv in portals)
			{
				// A destroyed part compares equal to null in Unity, and parts on missing or
				// unloaded vessels are dropped as well.
				if (kv.Key == null || kv.Key.vessel == null || !kv.Key.vessel.loaded)
					deadKeys.Add(kv.Key);
			}
			for (int i = 0; i < deadKeys.Count; i++)
			{
				PartPortal pp = portals[deadKeys[i]];
				// Parked interiors are released; interiors we built on these parts are not
				// destroyed here.
				if (pp.parkedHidden) pp.SetForceOff(false);
				portals.Remove(deadKeys[i]);
			}
		}

		/// <summary>
		/// debugMode steps through these six entries and wraps to 0 after the last.
		/// </summary>
		static readonly string[] DebugNames = { "off", "window mask", "part IDs", "x-ray (alignment check)", "interior only", "window verdict" };

		void HandleKeys()
		{
			// A key set to KeyCode.None is disabled.
			if (RWSettings.debugCycleKey != KeyCode.None && Input.GetKeyDown(RWSettings.debugCycleKey))
			{
				RWSettings.debugMode = (RWSettings.debugMode + 1) % DebugNames.Length;
				ScreenMessages.PostScreenMessage("RealWindows debug: " + DebugNames[RWSettings.debugMode],
					2f, ScreenMessageStyle.UPPER_CENTER);
			}
			if (RWSettings.alignmentDumpKey != KeyCode.None && Input.GetKeyDown(RWSettings.alignmentDumpKey))
				DumpAlignment();
		}

		/// <summary>
		/// Covers the capped interiors list, skipping unusable ones, then runs the centrifuge dump
		/// over allInteriors.
		/// </summary>
		void DumpAlignment()
		{
			RWLog.Info("alignment dump: {0} interiors rendered in {1} group(s)", pipeline.lastInteriorCount, pipeline.lastGroupCount);
			for (int i = 0; i < pipeline.interiors.Count; i++)
			{
				PartPortal pp = pipeline.interiors[i];
				if (!pp.InteriorUsable) continue;
				RigidMap map = pp.LiveMap();
				float posErr, rotErr;
				// When no stock error is available the line shows n/a.
				bool offsetShown = Alignment.StockMappingError(pp.part, out posErr, out rotErr);
				RWLog.Info("  {0} [{1}{2}] dist {3:F1} m, group {4}: stock overlay mapping would be off by {5} ",
					pp.part.name, pp.part.vessel.vesselName, pp.part.vessel.isActiveVessel ? ", active" : "",
					pp.distance, pp.group,
					offsetShown ? string.Format("{0:F3} m / {1:F2} deg", posErr, rotErr) : "n/a");
				Vector3 e = map.rot.eulerAngles;
				RWLog.Info("    live map: pos ({0:F3},{1:F3},{2:F3}) rot ({3:F2},{4:F2},{5:F2}); createdByUs={6} stockHidden={7} parked={8} renderers={9}",
					map.pos.x, map.pos.y, map.pos.z, e.x, e.y, e.z, pp.createdByUs, pp.StockHidden, pp.parkedHidden, pp.interiorRenderers.Count);
				RWLog.Info("    probe {0}: baked={1} shellDraws={2} radius={3:F2} m centre ({4:F2},{5:F2},{6:F2})",
					pp.probeKey, pp.probe != null && pp.probe.baked, pp.interiorShell.Count, pp.shellRadius,
					pp.shellCenterLocal.x, pp.shellCenterLocal.y, pp.shellCenterLocal.z);
			}

			for (int i = 0; i < pipeline.allInteriors.Count; i++) DumpCentrifuge(pipeline.allInteriors[i].part);
			ScreenMessages.PostScreenMessage("RealWindows: alignment written to KSP.log", 2f, ScreenMessageStyle.UPPER_CENTER);
		}

		// Logs a centrifuge's ring rotation against the interior's rotation root, and the
		// transforms, seats and renderers around both.
		static void DumpCentrifuge(Part p)
		{
			if (p == null || p.internalModel == null) return;
			// The first module named ModuleDeployableCentrifuge is used; parts without one produce
			// no output.
			PartModule mod = null;
			foreach (PartModule m in p.Modules)
				if (m != null && m.moduleName == "ModuleDeployableCentrifuge") { mod = m; break; }
			if (mod == null) return;

			try
			{
				Type t = mod.GetType();
				Func<string, object> read = n =>
				{
					// Fields are read by reflection, public or not; a missing field gives null
					// instead of throwing.
					FieldInfo f = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					return f != null ? f.GetValue(mod) : null;
				};
				Transform spin = read("spinTransform") as Transform;
				Transform root = read("IVARotationRoot") as Transform;
				object restObj = read("baseAngles");
				object rate = read("CurrentSpinRate");
				object spinMapping = read("InternalSpinMapping");
				RWLog.Info("  centrifuge {0}: spin {1}, rate {2}, mapping {3}, IVA rotation root '{4}' (parent '{5}')",
					p.partInfo != null ? p.partInfo.name : p.name, spin != null ? spin.name : "null", rate, spinMapping, root != null ? root.name : "null",
					root != null && root.parent != null ? root.parent.name : "-");
				// The math below needs both transforms and a Quaternion rest pose; otherwise only
				// the line above is logged.
				if (spin == null || root == null || !(restObj is Quaternion)) return;

				Quaternion rest = (Quaternion)restObj;
				Vector3 ringLocal = spin.localEulerAngles;
				Vector3 rootLocal = root.localEulerAngles;
				RWLog.Info("    ring local euler ({0:F2}, {1:F2}, {2:F2}), rest euler ({3:F2}, {4:F2}, {5:F2}); root local euler ({6:F2}, {7:F2}, {8:F2}), local pos ({9:F3}, {10:F3}, {11:F3})",
					ringLocal.x, ringLocal.y, ringLocal.z, rest.eulerAngles.x, rest.eulerAngles.y, rest.eulerAngles.z,
					rootLocal.x, rootLocal.y, rootLocal.z, root.localPosition.x, root.localPosition.y, root.localPosition.z);

				// rest is a local rotation, so the parent's rotation turns it into the world rest
				// pose. deltaNow is the world rotation since rest, and inPart is that rotation in
				// the part's frame. A ring spun 90 degrees gives 90 for the angle logged below.
				Quaternion restWorld = (spin.parent != null ? spin.parent.rotation : Quaternion.identity) * rest;
				Quaternion deltaNow = spin.rotation * Quaternion.Inverse(restWorld);
				Quaternion inPart = Quaternion.Inverse(p.transform.rotation) * deltaNow * p.transform.rotation;
				// Mapping that would put the interior's root on the ring, in its own frame.
				Quaternion mapping = Quaternion.Inverse(Alignment.PartToInterior) * inPart * Alignment.PartToInterior;

				Transform im = p.internalModel.transform;
				// The root's rotation relative to the interior model. offBy is the residual left
				// after the expected mapping, split into angle and axis.
				Quaternion difference = Quaternion.Inverse(im.rotation) * root.rotation;
				float angle = Quaternion.Angle(mapping, difference);
				Quaternion offBy = difference * Quaternion.Inverse(mapping);
				float a; Vector3 ax;
				offBy.ToAngleAxis(out a, out ax);
				// The ring's own axis in the interior's frame.
				Vector3 axis = Quaternion.Inverse(Alignment.PartToInterior) * (Quaternion.Inverse(p.transform.rotation) * spin.forward);
				RWLog.Info("    ring turned {0:F1} deg since rest; interior root off from it by {1:F1} deg about ({2:F2}, {3:F2}, {4:F2}) (ring axis in the interior frame ({5:F2}, {6:F2}, {7:F2}))",
					Quaternion.Angle(Quaternion.identity, inPart), angle, ax.x, ax.y, ax.z, axis.x, axis.y, axis.z);

				RWLog.Info("    other interiors on this part: {0}", OtherInteriors(p));

				// Everything measured against the ring's own frame: the direction along its
				// axis, and a summary for each child transform.
				Vector3 along = axis.normalized;
				// The reference vector is chosen so it is never nearly parallel to the axis. For
				// along (1,0,0), |x| is not below 0.9, so up is used: side becomes (0,0,1) and up
				// (0,-1,0).
				Vector3 side = Vector3.Cross(along, Mathf.Abs(along.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
				Vector3 up = Vector3.Cross(along, side);
				// Projects v onto the plane across the axis and gives the angle in [0, 360) from
				// side towards up, the radius, and the height along the axis. v = 2·side +
				// 0.5·along gives "0 deg r 2.0 h 0.5".
				Func<Vector3, string> show = v =>
				{
					Vector3 ap = v - along * Vector3.Dot(v, along);
					float deg = Mathf.Atan2(Vector3.Dot(ap, up), Vector3.Dot(ap, side)) * Mathf.Rad2Deg;
					while (deg < 0f) deg += 360f;
					return string.Format("{0:F0} deg r {1:F1} h {2:F1}", deg, ap.magnitude, Vector3.Dot(v, along));
				};
				// Turns world vectors into the interior frame. centre is the ring pivot relative
				// to the part origin in that frame.
				Quaternion toInterior = Quaternion.Inverse(Alignment.PartToInterior) * Quaternion.Inverse(p.transform.rotation);
				Vector3 centre = toInterior * (spin.position - p.transform.position);
				string children = "";
				foreach (Transform ct in spin.GetComponentsInChildren<Transform>(true))
				{
					if (ct == spin) continue;
					// Two levels down only, so the report stays readable on deep hierarchies.
					if (ct.parent != spin && ct.parent.parent != spin) continue;
					Vector3 rel = toInterior * (ct.position - p.transform.position) - centre;
					Vector3 childUp = toInterior * ct.up;
					// For a child's up vector, only the angle token is kept.
					children += string.Format("; {0}: {1} (up {2})", ct.name, show(rel), show(childUp).Split(' ')[0]);
				}
				RWLog.Info("    ring centre in the interior frame ({0:F2}, {1:F2}, {2:F2}); ring children{3}",
					centre.x, centre.y, centre.z, children);
				// Where the cockpit's seats are, in the same terms.
				string seats = "";
				for (int si = 0; si < p.internalModel.seats.Count; si++)
				{
					InternalSeat s = p.internalModel.seats[si];
					if (s == null || s.seatTransform == null) continue;
					// Seats are placed through the interior model's own transform, then offset by
					// the ring centre.
					Vector3 rel = Quaternion.Inverse(im.rotation) * (s.seatTransform.position - im.position) - centre;
					seats += string.Format("; {0}: {1}", s.seatTransformName, show(rel));
				}
				RWLog.Info("    interior seats{0}", seats.Length > 0 ? seats : ": none");
				// The interior's renderers: which are static and which turn with the rotation root.
				SortedDictionary<string, int> groups = new SortedDictionary<string, int>();
				string staticNames = "";
				int staticCount = 0;
				foreach (Renderer r in p.internalModel.GetComponentsInChildren<Renderer>(true))
				{
					if (r == null) continue;
					// Turning means under the IVA rotation root.
					bool turning = r.transform.IsChildOf(root);
					string key = string.Format("layer {0} {1} {2} {3}", r.gameObject.layer,
						turning ? "turning" : "STATIC", r.enabled ? "enabled" : "disabled",
						r.gameObject.activeInHierarchy ? "active" : "inactive");
					// Counted per key; the SortedDictionary prints the keys in sorted order.
					int n; groups.TryGetValue(key, out n); groups[key] = n + 1;
					// Kerbal renderers are left out of the static list; only the first 12 are
					// named, while the count covers all.
					if (!turning && r.GetComponentInParent<Kerbal>() == null)
					{
						if (staticCount++ < 12)
							staticNames += string.Format("; {0} (under '{1}', layer {2})", r.name,
								r.transform.parent != null ? r.transform.parent.name : "-", r.gameObject.layer);
					}
				}
				string groupText = "";
				foreach (KeyValuePair<string, int> g in groups) groupText += string.Format("; {0}: {1}", g.Key, g.Value);
				RWLog.Info("    interior renderers{0}", groupText);
				RWLog.Info("    static renderers ({0}){1}", staticCount, staticNames.Length > 0 ? staticNames : ": none");

				// Any other interior attached to this part is reported with its offset from the
				// main one.
				foreach (InternalModel other in UnityEngine.Object.FindObjectsOfType<InternalModel>())
				{
					if (other == null || other.part != p || other == p.internalModel) continue;
					RWLog.Info("    other interior {0}: {1} renderers, active {2}, at {3:F2} m / {4:F1} deg from the main one",
						other.internalName, other.GetComponentsInChildren<Renderer>(true).Length, other.gameObject.activeInHierarchy,
						(other.transform.position - im.position).magnitude, Quaternion.Angle(other.transform.rotation, im.rotation));
				}
			}
			catch (Exception e)
			{
				// Any failure ends the dump with one line at info level.
				RWLog.Info("    centrifuge dump failed: {0}", e.Message);
			}
		}

		// Names of the part's other internal models, or 'none' when it has only its own.
		static string OtherInteriors(Part p)
		{
			// Comma-joined names, each marked when its object is inactive.
			string found = "";
			foreach (InternalModel other in UnityEngine.Object.FindObjectsOfType<InternalModel>())
			{
				if (other == null || other.part != p || other == p.internalModel) continue;
				found += (found.Length > 0 ? ", " : "") + other.internalName + (other.gameObject.activeInHierarchy ? "" : " (inactive)");
			}
			return found.Length > 0 ? found : "none";
		}
	}
}
