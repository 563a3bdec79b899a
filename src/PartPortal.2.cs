using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealWindows
{
    /// <summary>
    /// Everything known about one portal part: where its windows are, where its interior appears, and
    /// how those two relate. Built once per part per model and cached.
    /// </summary>
    public class PartPortal
    {
        public readonly Part              part;
        public readonly bool              hasIva;
        public readonly bool              excluded;
        public readonly bool              rootSpins;
        private readonly ModuleRealWindows toggle;
        private float nextExteriorScan;

        // The interior model the scan results below belong to.
        public InternalModel model;

        // Signature of the interior's pose, compared frame to frame in UpdateMotion.
        private Vector4 motionSig;
        private bool    motionInit;
        private float   movingUntil;     // unscaled time until which the part counts as moving

        // Where the interior's shell (the cabin outside of props and crew) sits, and how big it is, as a
        // local-space AABB measured from the renderers.
        public Vector3 shellCenterLocal;
        public float   shellRadius;
        public Bounds  shellLocalBounds;
        public bool    haveShellBounds;

        // A renderer of the interior shell; stock switches it off when it hides the interior.
        public readonly string probeKey;
        private Renderer shellProbe;
        private float nextInteriorScan;

        public bool createdByUs;
        public bool hadInterior;

        // Per-frame state used by the renderer and the injection pass
        public int      frameId;
        public RigidMap map;
        public int      group;
        public float    distance;
        public readonly List<DrawItem> exterior = new List<DrawItem>();

        public readonly List<Renderer> interiorRenderers = new List<Renderer>();
        public readonly List<Renderer> depthMaskRenderers = new List<Renderer>();
        public readonly List<DrawItem> interiorShell    = new List<DrawItem>();

        // The interior's renderers minus the kerbals.
        public readonly List<Renderer> nonKerbalRenderers = new List<Renderer>();

        // the prop transforms read for motion, sampled for the current model
        private readonly List<Transform> motionProbe = new List<Transform>();

        // true while the external model is being hidden for this part
        public bool parkedHidden;

        public ProbeData probe;

        public PartPortal(Part p)
        {
            part = p;

            ConfigNode pnode = p.partInfo != null ? p.partInfo.internalConfig : null;
            // A part counts as having an interior only when its interior config names a model.
            hasIva = pnode != null && pnode.HasValue("name");

            excluded = RWSettings.IsExcluded(p);
            foreach (PartModule m in p.Modules)
            {
                if (m == null) continue;
                // Any GravityRing module marks the part as spinning, which makes LiveMap prefer
                // the stock alignment.
                if (m.moduleName == "GravityRing") rootSpins = true;
                // Only the first ModuleRealWindows module found becomes the toggle; later ones are
                // ignored.
                if (toggle == null) toggle = m as ModuleRealWindows;
            }
            // The key joins the part's name with its interior's name, or an empty suffix when
            // there is no interior; it keys the once-per-part glass log.
            probeKey = (p.partInfo != null ? p.partInfo.name : p.name) + "|" + (hasIva ? pnode.GetValue("name") : "");
        }

        // Stock GravityRing derives every part's alignment from the ring - see Alignment.
        public RigidMap LiveMap()
        {
            RigidMap m;
            // A spinning part takes the stock map when Alignment.Stock supplies one and otherwise
            // falls back to computing from its own transforms.
            if (rootSpins && Alignment.Stock(out m)) return m;
            // Requires model to be set; called before the first interior scan this would
            // dereference null.
            return Alignment.Compute(part.transform, model.transform);
        }

        // True when the part's own toggle has switched its windows to opaque.
        public bool Opaque
        {
            get { return toggle != null && !toggle.transparent; }
        }

        // True when the scanned interior is the part's current one and has renderers.
        public bool InteriorUsable
        {
            // Comparing against model rejects results left over from an interior that has since
            // been replaced but not yet rescanned.
            get { return hasIva && part.internalModel != null && part.internalModel == model && interiorRenderers.Count != 0; }
        }

        // True when the shell probe renderer has been switched off.
        public bool StockHidden
        {
            get { return shellProbe != null && !shellProbe.enabled; }
        }

        // True unless every exterior draw has been ruled out as a window; a part with no exterior
        // draws yet is not ruled out.
        public bool MayHaveWindows
        {
            get
            {
                // An empty list means the exterior has not been scanned yet, so windows are still
                // assumed possible.
                if (exterior.Count == 0) return true;
                for (int i = 0; i < exterior.Count; i++)
                    if (MayBeWindow(exterior[i])) return true;
                return false;
            }
        }

        // The glass tests, in the order they settle a question.
        private static bool MayBeWindow(DrawItem d)
        {
            // The order matters: solid and name-rejected draws lose before channel 6 can vouch for
            // them.
            if (d.glass == null || d.solid) return false;
            if (d.mask != null && d.mask.namedRejected) return false;
            // channel 6: the glass was read off the material directly
            if (d.glass.channel == 6) return true;
            // Every undecided state answers yes, so a draw is dropped only once its finished mask
            // shows no window.
            if (d.mask == null) return true;                // undecided
            if (!d.mask.done) return true;                  // still reading
            if (d.mask.tex == null) return true;            // no silhouette to question it with
            return d.mask.hasWindow;
        }

        // True when some exterior draw is known to be a window, not merely possible.
        public bool HasConfidentWindows
        {
            get
            {
                for (int i = 0; i < exterior.Count; i++)
                {
                    DrawItem d = exterior[i];
                    if (d.glass == null || d.solid) continue;
                    if (d.mask != null && d.mask.namedRejected) continue;

                    // glass read off the material: its word stands regardless of any name
                    if (d.glass.channel == 6) return true;

                    // A mask built from openings, or one still reading, does not count as
                    // confidence here, though MayBeWindow accepts it.
                    if (d.mask != null && !d.mask.fromOpenings && d.mask.done && d.mask.hasWindow) return true;
                }
                return false;
            }
        }

        // Where the windows are: the world bounds of every drawn exterior renderer that may be a window.
        public bool WindowBounds(out Bounds b)
        {
            b = default(Bounds);
            bool any = false;
            for (int i = 0; i < exterior.Count; i++)
            {
                DrawItem d = exterior[i];
                // Disabled or inactive renderers are left out so that hidden geometry does not
                // widen the window bounds.
                if (d.r == null || !d.r.enabled || !d.r.gameObject.activeInHierarchy || !MayBeWindow(d)) continue;

                // The first bounds seed the result because encapsulating into a default Bounds
                // would drag in the origin.
                if (!any) { b = d.r.bounds; any = true; }
                else b.Encapsulate(d.r.bounds);
            }
            return any;
        }

        // ------------------------------------------------------------------ discovery

        // Exterior draws: every submesh of the part's own renderers, with glass information where
        // the part has an interior.
        public void MaybeScanExterior(float now)
        {
            if (now < nextExteriorScan) return;
            // Parts with an interior rescan about every 5 s and others about every 20 s; the
            // random fraction of a second spreads the scans of many parts over different frames.
            nextExteriorScan = now + (hasIva ? 5f : 20f) + UnityEngine.Random.value;

            exterior.Clear();
            // Flag renderers are gathered first because the loop below checks each renderer
            // against them.
            if (hasIva && !excluded) CollectFlagRenderers();

            Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rend = rs[r];
                if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                // A child part's renderers belong to that part's own portal and are skipped here.
                if (rend.GetComponentInParent<Part>() != part) continue;  // child part's renderer

                int subs = SubMeshCount(rend);
                Material[] mats = rend.sharedMaterials;
                // A renderer's material count and submesh count may differ, so only indices
                // present in both are read.
                for (int s = 0; s < subs && s < mats.Length; s++)
                {
                    Material m = mats[s];
                    if (m == null) continue;
                    if (SkipExteriorShader(m)) continue;

                    bool transparent = IsTransparent(m);
                    // transparent draws only count on a part with an interior
                    if (transparent && !hasIva) continue;
                    DrawItem item = new DrawItem(rend, s);
                    if (hasIva && !excluded)
                    {
                        if (flagRenderers.Contains(rend))
                        {
                            // a flag or decal surface is never glass
                            item.glass = GlassInfo.None;
                            item.solid = true;
                        }
                        else
                        {
                            item.glass = MaterialGlass.For(m, transparent);
                            // A name that reads as glass stands in only when the material itself
                            // gave no informative answer, and the albedo is kept.
                            if (!item.glass.informative && MaterialGlass.NamedAsGlass(rend.name))
                                item.glass = GlassInfo.NamedWith(item.glass.albedo);
                            item.mask = HullMasks.For(this, rend, item.glass);
                        }
                    }
                    exterior.Add(item);
                }
            }
            // Why this part's panes were or were not found; once per part and interior.
            if (hasIva && !excluded && loggedGlass.Add(probeKey))
            {
                int informative = 0, flags = 0;
                string dump = "";
                for (int i = 0; i < exterior.Count; i++)
                {
                    GlassInfo g = exterior[i].glass;
                    if (g == null) continue;
                    flags++;
                    if (g.informative) informative++;
                    string mask = exterior[i].solid ? ", flag decal: solid"
                        : (exterior[i].mask == null && g.channel != 6) ? ", no mask: " + HullMasks.WhyNoMask(exterior[i].r, g) : "";
                    dump += string.Format(" [{0} '{1}'{2} {3:P1}{4}{5}{6}]",
                        g.source, exterior[i].r != null ? exterior[i].r.name : "?",
                        g.tex != null ? " " + g.tex.name : "",
                        g.glossyFraction,
                        g.light != null ? string.Format(", lightmap {0} {1:P1}", g.light.name, g.litFraction) : "",
                        g.informative ? "" : " ignored", mask);
                }
                RWLog.Info("{0}: hull glass info on {1}/{2} sub-meshes:{3}", part.name, informative, flags, dump);
            }
        }

        // Renderers under a FlagDecal module's texture quad, and anything named flag or decal.
        private readonly HashSet<Renderer> flagRenderers = new HashSet<Renderer>();

        /// <summary>
        /// Rebuilt on every exterior scan so that flag quads added or renamed since the last scan
        /// are picked up.
        /// </summary>
        private void CollectFlagRenderers()
        {
            flagRenderers.Clear();
            List<FlagDecal> flags = part.FindModulesImplementing<FlagDecal>();
            for (int i = 0; i < flags.Count; i++)
            {
                string quad = flags[i].textureQuadName;
                if (string.IsNullOrEmpty(quad)) continue;
                List<Transform> ts = part.FindModelTransforms(quad);
                for (int j = 0; j < ts.Count; j++)
                    foreach (Renderer r in ts[j].GetComponentsInChildren<Renderer>(true)) flagRenderers.Add(r);
            }
            Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                string nm = rs[i].name;
                // The name match is case-insensitive and substring based, so any renderer whose
                // name contains flag or decal is treated as solid.
                if (nm.IndexOf("flag", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0) flagRenderers.Add(rs[i]);
            }
        }

        // Forces the next interior scan to treat the model as new.
        public void InvalidateInterior()
        {
            model = null;
        }

        public void MaybeScanInterior(float now)
        {
            if (!hasIva) return;

            InternalModel im = part.internalModel;
            if (im == null) { Clear(); return; }

            // Periodic: rebuilds spawn props gradually.
            if (im == model && now < nextInteriorScan) return;

            // Fresh is worked out before model is overwritten; it gates the log lines so they
            // appear once per new interior.
            bool fresh = im != model;
            model = im;
            nextInteriorScan = now + 4f + UnityEngine.Random.value;
            // Clear also lifts any forced-off state, so renderers from the previous interior are
            // not left hidden.
            Clear();

            Renderer[] rs = im.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds shellBounds = new Bounds();

            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rend = rs[r];
                if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                interiorRenderers.Add(rend);

                bool isKerbal = rend.GetComponentInParent<Kerbal>() != null;
                if (!isKerbal) nonKerbalRenderers.Add(rend);

                bool isProp = !isKerbal && rend.GetComponentInParent<InternalProp>() != null;

                // the first non-kerbal mesh renderer serves as the shell probe
                if (!isKerbal && shellProbe == null && rend is MeshRenderer) shellProbe = rend;

                int submeshes = SubMeshCount(rend);
                Material[] mats = rend.sharedMaterials;

                bool rendHasShell = false;

                // renderers drawn only with depth-mask materials
                bool allMask = false;
                // Null materials are skipped; a renderer whose materials are all null stays
                // allMask false and is not a depth-mask renderer.
                for (int s = 0; s < mats.Length; s++)
                {
                    if (mats[s] == null) continue;
                    if (!IsDepthMask(mats[s])) { allMask = false; break; }
                    allMask = true;
                }
                if (allMask) depthMaskRenderers.Add(rend);

                for (int s = 0; s < submeshes && s < mats.Length; s++)
                {
                    Material m = mats[s];
                    if (m == null) continue;
                    if (IsDepthMask(m)) continue;       // geometry for the mask, not a surface
                    if (IsTransparent(m)) continue;     // glass in the cabin is not shell
                    if (isKerbal || isProp) continue;   // crew and props are not shell

                    interiorShell.Add(new DrawItem(rend, s));
                    rendHasShell = true;
                }

                // Only renderers that added shell draws widen the shell bounds, which keeps props
                // and crew out of the radius.
                if (!rendHasShell) continue;

                Bounds b;
                if (!WorldBounds(rend, out b)) continue;
                if (!any) { shellBounds = b; any = true; }
                else shellBounds.Encapsulate(b);
            }

            if (any)
            {
                // Center and corners are taken into the interior's local space so that the shell
                // bounds follow the interior when it moves.
                shellCenterLocal = im.transform.InverseTransformPoint(shellBounds.center);
                // The radius is the half-diagonal, for example extents of 1, 2 and 2 m give a
                // radius of 3 m.
                shellRadius = shellBounds.extents.magnitude;
                Vector3 c = shellBounds.center, e = shellBounds.extents;
                shellLocalBounds = new Bounds(shellCenterLocal, Vector3.zero);
                // Bits 0 to 2 of k pick the sign on x, y and z, so the eight values of k visit
                // every corner of the world box.
                for (int k = 0; k < 8; k++)
                    shellLocalBounds.Encapsulate(im.transform.InverseTransformPoint(
                        c + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z)));
                haveShellBounds = true;
            }
            else {
                shellRadius = 0f;
                haveShellBounds = false;
                if (fresh) RWLog.Warn("{0}: interior has no shell geometry outside props - no windows can be found", part.name);
            }
            if (fresh) RWLog.Verbose("{0}: interior scanned ({1} renderers, {2} shell draws, radius {3:F2} m)",
                part.name, interiorRenderers.Count, interiorShell.Count, shellRadius);
        }

        // ------------------------------------------------------------------ motion

        // True while the part has been seen moving recently (animated windows or parts)
        public bool Moving { get { return Time.unscaledTime < movingUntil; } }

        public void UpdateMotion(float now)
        {
            // Nothing is sampled until an interior has been scanned.
            if (model == null) return;

            // Up to 24 shell transforms, spread evenly over the shell draws, are sampled for motion.
            if (motionProbe.Count == 0 && interiorShell.Count > 0)
            {
                // For example 100 shell draws give a step of 4, so draws 0, 4, 8 and so on are
                // sampled, up to 24 of them.
                int step = Math.Max(1, interiorShell.Count / 24);
                Transform last = null;
                for (int i = 0; i < interiorShell.Count && motionProbe.Count < 24; i += step)
                {
                    Renderer r = interiorShell[i].r;
                    // Neighbouring draws that share a transform, which are submeshes of one
                    // renderer, are added only once.
                    if (r != null && r.transform != last) motionProbe.Add(last = r.transform);
                }
            }

            Transform root = model.transform;
            Vector3 fwd = root.forward, up = root.up;
            // The root's own orientation goes into the signature so that the interior turning as a
            // whole also counts as motion.
            Vector4 sig = new Vector4(fwd.x + 0.5f * up.x, fwd.y + 0.5f * up.y, fwd.z + 0.5f * up.z,
                                      up.y - fwd.x);

            for (int i = 0; i < motionProbe.Count; i++)
            {
                Transform t = motionProbe[i];
                if (t == null) continue;
                Vector3 p = root.InverseTransformPoint(t.position);
                Vector3 f = root.InverseTransformDirection(t.forward);
                Vector3 u = root.InverseTransformDirection(t.up);
                sig += new Vector4(p.x + f.x + 0.5f * u.x, p.y + f.y + 0.5f * u.y, p.z + f.z + 0.5f * u.z,
                                   (i + 1) * (f.x - f.z + u.y));
            }

            // The first sample only sets a baseline; a change above 1e-6 in squared length keeps
            // the part counted as moving for 2 s.
            if (motionInit && (sig - motionSig).sqrMagnitude > 1e-6f)
                movingUntil = now + 2f;
            motionSig = sig;
            motionInit = true;
        }

        // ------------------------------------------------------------------ hide model

        bool forcedOff;
        public void SetForceOff(bool off)
        {
            // Calling again with the same value does nothing, so renderers are not touched every
            // frame.
            if (off == forcedOff) return;
            forcedOff = off;
            for (int i = 0; i < interiorRenderers.Count; i++)
                { Renderer r = interiorRenderers[i]; if (r != null) r.forceRenderingOff = off; }
        }

        private void Clear()
        {
            SetForceOff(false);
            interiorRenderers.Clear();
            depthMaskRenderers.Clear();
            interiorShell.Clear();
            nonKerbalRenderers.Clear();
            motionProbe.Clear();
            motionInit = false;
            shellProbe = null;
            parkedHidden = false;
        }

        // ------------------------------------------------------------------ geometry helpers

        static readonly HashSet<string> loggedGlass = new HashSet<string>();

        /// <summary>
        /// Returns false when there is no mesh, and such renderers add nothing to the shell bounds.
        /// </summary>
        static bool WorldBounds(Renderer r, out Bounds b)
        {
            b = default(Bounds);
            Mesh mesh = null;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr != null) mesh = smr.sharedMesh;
            else {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null) return false;

            Bounds lb = mesh.bounds;
            Matrix4x4 l2w = r.transform.localToWorldMatrix;
            // transform all 8 corners exactly and re-enclose (mesh bounds, not renderer bounds)
            Vector3 c = lb.center, e = lb.extents;
            // Starting from the transformed center, then encapsulating all eight corners, gives a
            // box that still holds the mesh under rotation.
            b = new Bounds(l2w.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 w = c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                                            (i & 2) == 0 ? -e.y : e.y,
                                            (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(l2w.MultiplyPoint3x4(w));
            }
            return true;
        }

        public static int SubMeshCount(Renderer r)
        {
            Mesh mesh = null;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr != null) mesh = smr.sharedMesh;
            else { MeshFilter mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
            return mesh != null ? mesh.subMeshCount : 0;
        }

        public static bool IsTransparent(Material m)
        {
            // Any render queue at or above AlphaTest counts as transparent, whatever the shader is
            // named.
            if (m.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.AlphaTest) return true;
            string n = m.shader != null ? m.shader.name : "";
            return n.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Translucent", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("/Alpha/", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Depth-mask shaders, recognised by name.
        public static bool IsDepthMask(Material m)
        {
            string n = m.shader != null ? m.shader.name : "";
            return n.IndexOf("DepthMask", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Depth Mask", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Exhaust effects, hidden, particle, additive and depth-mask shaders are never exterior glass.
        private static bool SkipExteriorShader(Material m)
        {
            string n = m.shader != null ? m.shader.name : "";
            // The Waterfall and Hidden/ tests match only at the start of the shader name, while
            // the others match anywhere in it.
            return n.StartsWith("Waterfall", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)
                || n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                || IsDepthMask(m);
        }
    }
}
