/*
 * Turns the interior of a part with a module named ModuleDeployableCentrifuge to match how far its
 * deploy animation has twisted the spinning sections. Hook registers a late fixed-update callback;
 * Track then sorts interior parts into tracked rings or rejected parts. Each tick, reflection
 * reads the spin transform and interior rotation root. The children's twist, compared with the
 * prefab, gives an angle, and the root is rotated about the axle by the change since the last
 * tick. A part that loses its module or throws is moved to notRings and is not tried again until
 * Unhook clears both caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RealWindows
{
	// turns the interior of an SSPX deployable centrifuge along with the sections its deploy animation twisted
	public static class CentrifugeTwist
	{
		/// <summary>
		/// Lets GetField find private as well as public instance fields on the module.
		/// </summary>
		private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		private class Ring
		{
			public Part part;
			public PartModule module;
			public FieldInfo spinF, rootF, propF;
			public Transform spin, root;
			public Vector3 rootBasePos;
			public readonly List<Transform> kids = new List<Transform>();
			/// <summary>
			/// rest[i] is the prefab local rotation paired with kids[i], so the two lists must stay
			/// index-aligned.
			/// </summary>
			public readonly List<Quaternion> rest = new List<Quaternion>();
			/// <summary>
			/// The root's local rotation right after our last write, used to notice that something
			/// else has reset it.
			/// </summary>
			public Quaternion lastWritten;
			public bool wrote;
			/// <summary>
			/// Last measured angle in degrees, so later ticks apply only the difference.
			/// </summary>
			public float twist;
			public bool logged;
		}
		private static readonly Dictionary<Part, Ring> rings = new Dictionary<Part, Ring>();
		private static readonly HashSet<Part> notRings = new HashSet<Part>();
		private static readonly List<Part> dead = new List<Part>();

		private static bool hooked;
		private static TimingManager.UpdateAction action;

		public static void Hook()
		{
			// Calling it twice or with the setting off does nothing.
			if (hooked || !RWSettings.centrifugeDeployTwist) return;
			action = OnFixedUpdate;
			TimingManager.FixedUpdateAdd(TimingManager.TimingStage.BetterLateThanNever, action);
			hooked = true;
		}
		public static void Unhook()
		{
			if (hooked && action != null) TimingManager.FixedUpdateRemove(TimingManager.TimingStage.BetterLateThanNever, action);
			hooked = false;
			rings.Clear(); notRings.Clear();
		}

		// sorts each new interior part into centrifuges and the rest
		public static void Track(List<PartPortal> interiors)
		{
			if (!hooked) return;
			for (int i = 0; i < interiors.Count; i++)
			{
				var p = interiors[i].part;
				// Parts already sorted either way are skipped, so each part is examined at most
				// once.
				if (p == null || rings.ContainsKey(p) || notRings.Contains(p)) continue;
				var r = Make(p);
				if (r != null) rings[p] = r; else notRings.Add(p);
			}
		}

		private static Ring Make(Part p)
		{
			PartModule module = null;
			for (int i = 0; i < p.Modules.Count; i++)
			{
				var x = p.Modules[i];
				if (x != null && x.moduleName == "ModuleDeployableCentrifuge") { module = x; break; }
			}
			if (module == null) return null;
			var t = module.GetType();
			var r = new Ring
			{
				part = p,
				module = module,
				spinF = t.GetField("spinTransform", Any),
				rootF = t.GetField("IVARotationRoot", Any),
				propF = t.GetField("propDict", Any),
			};
			// Without both fields the part counts as not a centrifuge.
			if (r.spinF == null || r.rootF == null) { RWLog.Info("centrifuge {0}: SSPX fields not found, no deploy twist", p.partInfo != null ? p.partInfo.name : p.name); return null; }
			return r;
		}

		// each child's rest beside its prefab counterpart, false when none can be paired
		private static bool Bind(Ring r)
		{
			r.spin = r.spinF.GetValue(r.module) as Transform;
			r.kids.Clear(); r.rest.Clear();
			if (r.spin == null || r.part.partInfo == null || r.part.partInfo.partPrefab == null) return false;
			var src = r.part.partInfo.partPrefab.FindModelTransform(r.spin.name);
			if (src == null) return false;
			for (int i = 0; i < r.spin.childCount; i++)
			{
				var c = r.spin.GetChild(i);
				var s = src.Find(c.name);
				// Children with no same-named child under the prefab's spin transform are left
				// out.
				if (s == null) continue;
				r.kids.Add(c); r.rest.Add(s.localRotation);
			}
			return r.kids.Count > 0;
		}

		// the angle the children agree on, when they agree
		private static float Measure(Ring r)
		{
			float sum = 0, lo = float.MaxValue, hi = float.MinValue; int n = 0;
			for (int i = 0; i < r.kids.Count; i++)
			{
				if (r.kids[i] == null) continue;
				var q = r.kids[i].localRotation * Quaternion.Inverse(r.rest[i]);
				// Keeping w non-negative puts the angle in -180..180; a 30 degree turn about z
				// gives z = sin 15 and w = cos 15, so 2·atan2 yields 30.
				if (q.w < 0) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
				float a = 2f * Mathf.Atan2(q.z, q.w) * Mathf.Rad2Deg;
				if (Mathf.Abs(a) < 1f) continue;                                          // a section at rest is noise, not a deploy
				if (Quaternion.Angle(q, Quaternion.AngleAxis(a, Vector3.forward)) > 2f) continue; // a twist about other axes the ring does not do
				sum += a; lo = Mathf.Min(lo, a); hi = Mathf.Max(hi, a); n++;
			}
			// At least two sections must agree within 2 degrees: 29 and 30.5 give 29.75, while 29
			// and 32 give 0.
			if (n < 2 || hi - lo > 2f) return 0f;
			return sum / n;
		}

		private static void OnFixedUpdate()
		{
			if (rings.Count == 0) return;
			dead.Clear();
			foreach (var kv in rings)
			{
				var r = kv.Value;
				// Removal is deferred through dead because the dictionary is being enumerated.
				if (r.part == null || r.module == null) { dead.Add(r.part); continue; }
				try { Apply(r); }
				catch (Exception e) { RWLog.Warn("centrifuge {0}: deploy twist failed, stopped: {1}", r.part.name, e.Message); dead.Add(r.part); }
			}
			for (int i = 0; i < dead.Count; i++) { rings.Remove(dead[i]); if (dead[i] != null) notRings.Add(dead[i]); }
		}

		private static void Apply(Ring r)
		{
			var p = r.part;
			if (p.internalModel == null) return;
			var root = r.rootF.GetValue(r.module) as Transform;
			if (root == null) return;
			// A new root is treated as a reset, and its current position becomes the base to
			// restore.
			if (root != r.root) { r.root = root; r.rootBasePos = root.localPosition; r.wrote = false; }
			// An unbindable spin stops this tick before anything is measured or written.
			if (r.spin == null || r.spin != (r.spinF.GetValue(r.module) as Transform)) { if (!Bind(r)) return; }

			float angle = Measure(r);

			// if the rotation root changed since our last write it was reset, so the whole angle applies again
			bool reset = !r.wrote || Quaternion.Angle(root.localRotation, r.lastWritten) >= 0.001f;

			// With twist 20 and angle 20.03 and no reset, delta is 0.03 and the tick returns;
			// after a reset the whole 20 is applied again.
			float delta = reset ? angle : angle - r.twist;
			if (!reset && Mathf.Abs(delta) < 0.05f) return;

			// Logs the first time and again whenever the twist grows from under 1 degree to 1 or
			// more.
			if (!r.logged || (Mathf.Abs(angle) >= 1f && Mathf.Abs(r.twist) < 1f))
			{
				r.logged = true;
				RWLog.Info("centrifuge {0}: spin '{1}' ({2} children compared with the prefab), rotation root '{3}': sections turned {4:F1} deg by the deploy animation{5}",
					p.partInfo != null ? p.partInfo.name : p.name, r.spin.name, r.kids.Count, root.name, angle,
					Mathf.Abs(angle) >= 0.05f ? "; its interior is turned with them" : "");
			}
			r.twist = angle;

			// Undoes the position shift left by earlier turns about the pivot before the full
			// angle is applied again.
			if (reset) root.localPosition = r.rootBasePos;

			if (Mathf.Abs(delta) >= 0.05f)
			{
				// about the axle, through its center, in interior space
				var im = p.internalModel.transform;
				// Maps the axle direction and center from world into the part frame, through the
				// inverse of Alignment.PartToInterior, then out through the interior model.
				var toPart = Quaternion.Inverse(Alignment.PartToInterior) * Quaternion.Inverse(p.transform.rotation);
				var axis = im.rotation * (toPart * r.spin.forward);
				var pivot = im.TransformPoint(toPart * (r.spin.position - p.transform.position));

				var q = Quaternion.AngleAxis(delta, axis);
				// Orbits the root's position about the pivot and turns its rotation by the same
				// quaternion.
				root.SetPositionAndRotation(pivot + q * (root.position - pivot), q * root.rotation);

				// the mapped transforms follow their sources under the root
				var dict = r.propF != null ? r.propF.GetValue(r.module) as IDictionary : null;
				if (dict != null)
					foreach (DictionaryEntry e in dict)
					{
						var cam = e.Key as Transform; var dst = e.Value as Transform;
						// Only entries whose key sits under the root are copied, as a world pose.
						if (cam != null && dst != null && cam.IsChildOf(root)) dst.SetPositionAndRotation(cam.position, cam.rotation);
					}
			}

			r.lastWritten = root.localRotation;
			r.wrote = true;
		}
	}
}
