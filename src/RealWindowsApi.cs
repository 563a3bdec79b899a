using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RealWindows
{
    // hooks for other mods around RealWindows' render of part interiors.
    // Subscribe, for example:
    //     RealWindows.RealWindowsApi.BeforeInteriorRender += OnBefore;
    //     RealWindows.RealWindowsApi.AfterInteriorRender += OnAfter;
    // Each event receives the list of parts involved; an exception thrown by
    // a subscriber is logged and does not stop the render.
    public static class RealWindowsApi
    {
        public const int Version = 1;
        public static event Action<IList<Part>> BeforeInteriorRender;
        public static event Action<IList<Part>> AfterInteriorRender;

        // asks for a redraw; the request is held until it is taken
        public static void RequestRedraw() { redrawRequested = true; }
        /// <summary>
        /// Several requests made before a take collapse into one.
        /// </summary>
        static bool redrawRequested;

        // returns a pending request and clears it, so each request lands once
        internal static bool TakeRedrawRequest() { bool v = redrawRequested; redrawRequested = false; return v; }
        /// <summary>
        /// True when either event has a handler.
        /// </summary>
        internal static bool HasSubscribers { get { return BeforeInteriorRender != null || AfterInteriorRender != null; } }
        internal static void Fire(bool before, List<Part> parts)
        {
            // Reading the event into a local means the null check and the call use the same
            // delegate even if subscriptions change between them.
            Action<IList<Part>> a = before ? BeforeInteriorRender : AfterInteriorRender;
            if (a == null) return;
            // When a subscriber throws, the subscribers after it in the same event are not called
            // this time; the error is logged with a Before or After prefix.
            try { a(parts); } catch (Exception e) { RWLog.Error("API subscriber threw in {0}InteriorRender: {1}", before ? "Before" : "After", e); }
        }
    }

    // redraws Conformal Decals' decals on renderers that were reordered for
    // a window cut-out. The decal module's state is read by reflection; when
    // Conformal Decals is not installed nothing resolves and nothing is drawn.
    public class DecalStandIns
    {
        /// <summary>
        /// Includes NonPublic because the looked-up fields are private, underscore-named instance
        /// fields.
        /// </summary>
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static bool resolved;
        static Type moduleType;
        static FieldInfo fTargets, fMaterial, fAttached;
        static FieldInfo fRenderer, fMesh, fEnabled, fBlock;

        static bool Resolve()
        {
            if (resolved) return moduleType != null;
            // Set before the lookup, so a failed or throwing lookup is not retried; later calls
            // just report whether moduleType was set.
            resolved = true;
            try
            {
                // The first assembly that defines the module type decides the result; if fields
                // are missing there, no other assembly is tried.
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    Type t = a.assembly != null ? a.assembly.GetType("ConformalDecals.ModuleConformalDecal", false) : null;
                    if (t == null) continue;
                    // When ProjectionTarget is absent, its four fields stay null and the check
                    // below fails.
                    Type target = a.assembly.GetType("ConformalDecals.ProjectionTarget", false);
                    fTargets = t.GetField("_targets", F);
                    fMaterial = t.GetField("_decalMaterial", F);
                    fAttached = t.GetField("_isAttached", F);
                    if (target != null)
                    {
                        fRenderer = target.GetField("_targetRenderer", F);
                        fMesh = target.GetField("_targetMesh", F);
                        fEnabled = target.GetField("_projectionEnabled", F);
                        fBlock = target.GetField("_decalMPB", F);
                    }
                    // Any missing field leaves moduleType null, so every later Resolve returns
                    // false.
                    if (fTargets == null || fMaterial == null || fAttached == null ||
                        fRenderer == null || fMesh == null || fEnabled == null || fBlock == null)
                    {
                        RWLog.Warn("Conformal Decals found, but not the fields its decals are drawn from; decals on parts with window cut-outs may be hidden");
                        return false;
                    }
                    moduleType = t;
                    RWLog.Info("Conformal Decals found: its decals are redrawn over parts with window cut-outs");
                    return true;
                }
            }
            catch (Exception e) { RWLog.Warn("Conformal Decals lookup failed: {0}", e.Message); }
            return false;
        }

        readonly List<PartModule> decals = new List<PartModule>();
        /// <summary>
        /// Throttled by unscaled time: if a scan runs at t=10, nextScan becomes 12 and a call at 11
        /// keeps the old list. Pausing or time warp does not change the interval.
        /// </summary>
        void Scan()
        {
            float t = Time.unscaledTime;
            if (t < nextScan) return;
            nextScan = t + 2f;
            decals.Clear();
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int v = 0; v < vessels.Count; v++)
            {
                if (vessels[v] == null) continue;
                List<Part> parts = vessels[v].parts;
                for (int i = 0; i < parts.Count; i++)
                {
                    Part p = parts[i];
                    if (p == null) continue;
                    for (int m = 0; m < p.Modules.Count; m++)
                    {
                        PartModule pm = p.Modules[m];
                        // moduleType is non-null here because Show calls Scan only after Resolve
                        // succeeds.
                        if (pm == null || !moduleType.IsInstanceOfType(pm)) continue;
                        decals.Add(pm);
                    }
                }
            }
        }

        readonly List<MeshRenderer> pool = new List<MeshRenderer>();
        readonly List<MeshFilter> filters = new List<MeshFilter>();
        int used;
        float nextScan;
        /// <summary>
        /// Only the first failure in Show is logged.
        /// </summary>
        bool warned;
        public int framesDrawn;

        /// <summary>
        /// A decal target is copied only if its module is attached, its projection is enabled, and
        /// its renderer is in reordered, enabled, active, and has sortingOrder at least minOrder.
        /// </summary>
        public void Show(HashSet<Renderer> reordered, int minOrder)
        {
            if (!RWSettings.decalStandIns || reordered.Count == 0 || !Resolve()) return;
            try
            {
                Scan();
                for (int d = 0; d < decals.Count; d++)
                {
                    PartModule pm = decals[d];
                    // The cast throws if the field does not hold a bool; the catch below handles
                    // that.
                    if (pm == null || !(bool)fAttached.GetValue(pm)) continue;
                    Material mat = fMaterial.GetValue(pm) as Material;
                    System.Collections.IList list = fTargets.GetValue(pm) as System.Collections.IList;
                    if (mat == null || list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        object pt = list[i];
                        if (pt == null || !(bool)fEnabled.GetValue(pt)) continue;
                        Renderer target = fRenderer.GetValue(pt) as Renderer;
                        // With minOrder 5, a target at order 3 is skipped even if it is in
                        // reordered.
                        if (target == null || target.sortingOrder < minOrder || !reordered.Contains(target) || !target.enabled || !target.gameObject.activeInHierarchy) continue;
                        Mesh m = fMesh.GetValue(pt) as Mesh;
                        if (m == null) continue;
                        Place(target, m, mat, fBlock.GetValue(pt) as MaterialPropertyBlock);
                    }
                }
                if (used > 0) framesDrawn++;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; RWLog.Warn("Conformal Decals stand-ins failed: {0}", e.Message); }
            }
        }

        void Place(Renderer target, Mesh mesh, Material mat, MaterialPropertyBlock block)
        {
            // a stand-in can be destroyed elsewhere while this list still
            // holds it
            while (used < pool.Count && pool[used] == null) { pool.RemoveAt(used); filters.RemoveAt(used); }
            MeshRenderer mr;
            Transform t;
            if (used == pool.Count)
            {
                // The object has no parent, so the localScale set below acts as its world scale.
                GameObject go = new GameObject("RealWindows Decal " + pool.Count) { layer = 0 };
                MeshFilter f = go.AddComponent<MeshFilter>();
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = true;
                r.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
                r.allowOcclusionWhenDynamic = false;
                // Stays disabled until Place has configured it.
                r.enabled = false;
                pool.Add(r);
                filters.Add(f);
            }
            mr = pool[used];
            t = target.transform;
            Transform mt = mr.transform;
            mt.SetPositionAndRotation(t.position, t.rotation);
            mt.localScale = t.lossyScale;
            filters[used].sharedMesh = mesh;
            mr.sharedMaterial = mat;
            // Passing null clears a block left on this pooled renderer by an earlier target.
            if (block != null) mr.SetPropertyBlock(block); else mr.SetPropertyBlock(null);
            // Matching the target's order draws the decal in the same sorting slot as the
            // reordered renderer.
            mr.sortingOrder = target.sortingOrder;
            mr.enabled = true;
            used++;
        }

        public void Hide()
        {
            for (int i = 0; i < used; i++) if (pool[i] != null) pool[i].enabled = false;
            used = 0;
        }

        /// <summary>
        /// Clears the instance lists; the static reflection results are kept for other instances.
        /// </summary>
        public void Dispose()
        {
            Hide();
            for (int i = 0; i < pool.Count; i++) if (pool[i] != null) UnityEngine.Object.Destroy(pool[i].gameObject);
            pool.Clear();
            filters.Clear();
            decals.Clear();
        }
    }
}
