/*
 * Tracks, for one vessel part, the renderers a see-through window effect needs: hull exterior
 * sub-meshes judged as glass or solid, and the part's interior model sorted into shell, props,
 * instruments, crew, glass and depth masks. MaybeScanExterior and MaybeScanInterior rebuild these
 * lists on jittered timers or when the interior model changes, and each rebuild empties its lists
 * first. Callers read the lists and flags such as MayHaveWindows, InteriorUsable, StockHidden and
 * Moving to decide what to draw. UpdateMotion needs a scanned interior, and SetForceOff must be
 * undone by Clear before the interior lists are dropped. Static helpers classify materials by
 * shader name and render queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealWindows
{
    public class PartPortal
    {
        public readonly Part part;
        public readonly bool hasIva;
        public readonly bool excluded;
        public readonly bool rootSpins;    // gravity ring: spins with the stock alignment
        public readonly bool isKerbal;     // flying kerbal: board is the suit interior
        private readonly ModuleRealWindows toggle;
        /// <summary>
        /// Time after which MaybeScanExterior rescans, compared against its now argument.
        /// </summary>
        private float nextExteriorScan;

        public InternalModel model;
        // Cheap position+rotation signature of a sample of the shell renderers;
        // idle ship noise never reaches the threshold.
        private Vector4 motionSig;
        /// <summary>
        /// Stays false until UpdateMotion has stored a first signature, so the first call after
        /// Clear never marks the interior as moving.
        /// </summary>
        private bool motionInit;
        private float movingUntil;       // unscaled time: re-render until then
        public Vector3 shellCenterLocal; // shell AABB of the interior, model-local
        public float shellRadius;        // its radius (m)
        public Bounds shellLocalBounds;  // the shell's 8-corner AABB in model-local space - what the portal sits in
        /// <summary>
        /// Check this before trusting shellCenterLocal or shellLocalBounds: when a scan finds no
        /// shell, only shellRadius is zeroed and those two keep their previous values.
        /// </summary>
        public bool haveShellBounds;
        public readonly string probeKey; // "<part>|<internal>" - the visibility key the config files use
        private Renderer shellProbe;     // a shell MeshRenderer that represents the interior's visibility
        private Renderer probeFallback;  // failing that, the board as found scanning
        private float nextInteriorScan;
        /// <summary>
        /// Clear resets parkedHidden; the other public fields from here down are only stored here
        /// and never read or written by this class.
        /// </summary>
        public bool createdByUs;
        public bool hadInterior;
        public int frameId;
        public RigidMap map;
        public int group;
        public float distance;
        public Rect screenArea;
        public bool parkedHidden;
        public ProbeData probe;

        /// <summary>
        /// Kerbal renderers are exactly those left out of nonKerbalRenderers in the same scan, so
        /// the difference is the crew renderer count and this is true with at least one.
        /// </summary>
        public bool HasKerbals { get { return interiorRenderers.Count > nonKerbalRenderers.Count; } }

        public readonly List<DrawItem> exterior = new List<DrawItem>();
        public readonly List<Renderer> overlays = new List<Renderer>();
        public readonly List<Renderer> interiorRenderers = new List<Renderer>();   // every mesh renderer of the interior model
        public readonly List<Renderer> depthMaskRenderers = new List<Renderer>();
        public readonly List<Renderer> glassRenderers = new List<Renderer>();      // transparent-only renderers outside props and crew
        public readonly List<Renderer> propRenderers = new List<Renderer>();       // renderers under InternalProps in the model
        public readonly List<Renderer> kerbalRenderers = new List<Renderer>();     // the model's own kerbals
        public readonly List<Renderer> nonPropRenderers = new List<Renderer>();    // model renderers outside InternalProps
        public readonly List<DrawItem> interiorShell = new List<DrawItem>();       // board geometry outside InternalProps, kerbals and window masks: what the portal shows around the hole
        public readonly List<Renderer> nonKerbalRenderers = new List<Renderer>();  // everything but the model's own crew
        public readonly List<Renderer> instrumentRenderers = new List<Renderer>(); // props carrying an InternalModule: displays, gauges, EVA marker
        public readonly List<Renderer> nonInstrumentRenderers = new List<Renderer>();
        public readonly List<Renderer> kerbalLayerOthers = new List<Renderer>();   // renderers on the Kerbal layer that don't belong to a kerbal
        private readonly List<Transform> motionProbe = new List<Transform>(); // renderers whose motion signals "moving"

        public bool hullInView = true;
        // Level of detail, by on-screen size: ignore props when the hole is
        // tiny, crew when it's smaller still. With hysteresis.
        public bool propsOn = true;
        public bool crewOn = true;
        /// <summary>
        /// px is the hole's on-screen size in pixels; each flag keeps its previous state as the
        /// hysteresis input.
        /// </summary>
        public void UpdateDetail(float px)
        {
            propsOn = Above(px, RWSettings.propDetailPixels, propsOn);
            // kerbal-drawing mods see the portal's camera, so ours must stay
            // able to reach the dormant interior
            crewOn = RealWindowsApi.HasSubscribers || Above(px, RWSettings.crewDetailPixels, crewOn);
        }
        /// <summary>
        /// Switching on needs the full limit, staying on needs 75% of it. For example, with a limit
        /// of 40, a flag that is off turns on at 40 px and then stays on down to 30 px. A limit of
        /// zero or below disables the check.
        /// </summary>
        private static bool Above(float px, float limit, bool was)
        {
            if (limit <= 0f) return true;
            return px >= (was ? limit * 0.75f : limit);
        }
        /// <summary>
        /// Rebuilt by CollectFlagRenderers before each exterior scan of an IVA part; any renderer
        /// in it is forced solid.
        /// </summary>
        private readonly HashSet<Renderer> flagRenderers = new HashSet<Renderer>();
        /// <summary>
        /// Static, so it is shared by every portal: the glass report is logged once per probeKey
        /// for the life of the process.
        /// </summary>
        private static readonly HashSet<string> loggedGlass = new HashSet<string>();
        private static readonly string[] MarkingNames =
        { "flag", "decal", "nameplate", "logo", "insignia", "emblem", "lettering" };

        /// <summary>
        /// hasIva needs an internal config with a name. The first ModuleRealWindows found becomes
        /// the toggle, and any module named GravityRing sets rootSpins. For example, part "pod"
        /// with interior "podIVA" gives probeKey "pod|podIVA", and a part without an interior gives
        /// "pod|".
        /// </summary>
        public PartPortal(Part p)
        {
            part = p;
            ConfigNode config = p.partInfo != null ? p.partInfo.internalConfig : null;
            hasIva = config != null && config.HasValue("name");
            excluded = RWSettings.IsExcluded(p);
            foreach (PartModule m in p.Modules)
            {
                if (m == null) continue;
                if (m.moduleName == "GravityRing") rootSpins = true;
                if (m is KerbalEVA) isKerbal = true;
                if (toggle == null) toggle = m as ModuleRealWindows;
            }
            probeKey = (p.partInfo != null ? p.partInfo.name : p.name) + "|"
                       + (hasIva ? config.GetValue("name") : "");
        }

        /// <summary>
        /// A spinning part uses the stock alignment when one is available. Otherwise, or for other
        /// parts, the map is computed from the part and model transforms, so model must be set on
        /// that path.
        /// </summary>
        public RigidMap LiveMap()
        {
            RigidMap stock;
            if (rootSpins && Alignment.Stock(out stock)) return stock;
            return Alignment.Compute(part.transform, model.transform);
        }

        /// <summary>
        /// Without a toggle module the portal is never opaque.
        /// </summary>
        public bool Opaque { get { return toggle != null && !toggle.transparent; } }
        // The part's current interior is the one scanned and it has renderers.
        public bool InteriorUsable
        {
            get
            {
                return hasIva && part.internalModel != null
                       && part.internalModel == model && interiorRenderers.Count > 0;
            }
        }
        // Stock has disabled the shell probe renderer: the board is hidden.
        public bool StockHidden
        {
            get { return shellProbe != null && !shellProbe.enabled; }
        }

        // True when at least one drawn exterior sub-mesh may be a window,
        // or the exterior has not been scanned yet.
        public bool MayHaveWindows
        {
            get
            {
                if (exterior.Count == 0) return true;   // not scanned yet: ask again
                for (int i = 0; i < exterior.Count; i++)
                    if (MayBeWindow(exterior[i])) return true;
                return false;
            }
        }
        // One definition of "may be a window" shared by MayHaveWindows
        // and WindowBounds.
        private static bool MayBeWindow(DrawItem d)
        {
            // The solid and rejected checks come first, so neither the alpha channel nor a pending
            // mask can make a flag or weld collar count as a window.
            if (d.glass == null || d.solid) return false;
            if (d.mask != null && d.mask.namedRejected) return false;   // weld collar etc: not a pane
            if (d.glass.channel == 6) return true;                      // alpha channel: switch decides
            if (d.mask == null) return true;                            // no mask information yet: ask again
            if (!d.mask.done || d.mask.tex == null) return true;        // still loading
            return d.mask.hasWindow;                                    // judged: real glass or not
        }
        // True when at least one exterior sub-mesh reads as real transparency
        // on its own evidence: alpha glass channel, or a mask not built from
        // openings that found a window.
        public bool HasConfidentWindows
        {
            get
            {
                for (int i = 0; i < exterior.Count; i++)
                {
                    DrawItem d = exterior[i];
                    if (d.solid || d.glass == null) continue;
                    if (d.mask != null && d.mask.namedRejected) continue;
                    if (d.glass.channel == 6) return true;
                    // A mask built from openings is left out even when it found a window.
                    if (d.mask != null && !d.mask.fromOpenings && d.mask.done && d.mask.hasWindow)
                        return true;
                }
                return false;
            }
        }
        // Union of the visible exterior window renderers' world bounds.
        // False when there is none to measure.
        public bool WindowBounds(out Bounds b)
        {
            b = new Bounds();
            bool any = false;
            for (int i = 0; i < exterior.Count; i++)
            {
                DrawItem d = exterior[i];
                if (d.r == null || !d.r.enabled || !d.r.gameObject.activeInHierarchy) continue;
                if (!MayBeWindow(d)) continue;
                if (!any) { b = d.r.bounds; any = true; }
                else b.Encapsulate(d.r.bounds);
            }
            return any;
        }

        /// <summary>
        /// Rebuilds exterior and overlays from the part's own mesh renderers. Glass info and hull
        /// masks are attached only for IVA parts that are not excluded.
        /// </summary>
        public void MaybeScanExterior(float now)
        {
            if (now < nextExteriorScan) return;
            // The interval depends on the part type: 1 to 1.2 s for a kerbal, 5 to 6 s for an IVA
            // part and 20 to 21 s otherwise. The random part spreads the rescans of many portals
            // over different frames.
            nextExteriorScan = now + (isKerbal ? 1f : hasIva ? 5f : 20f) + UnityEngine.Random.value * (isKerbal ? 0.2f : 1f);
            exterior.Clear();
            overlays.Clear();
            // Flag renderers are needed only where glass is judged below.
            if (hasIva && !excluded) CollectFlagRenderers();

            Transform camPivot = FlightCamera.fetch != null ? FlightCamera.fetch.GetPivot() : null;
            // Inactive renderers are included, so a mesh that is switched on later is already
            // listed.
            Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // Renderers of child parts belong to those parts.
                if (r.GetComponentInParent<Part>() != part) continue;
                // Renderers under the flight camera pivot or under any camera inside the part are
                // skipped and logged once per part and renderer name.
                if (OnCamera(r.transform, camPivot))
                {
                    if (RWSettings.verboseLogging && loggedCameraRenderers.Add(part.name + "|" + r.name))
                    {
                        RWLog.Info("{0}: '{1}' (layer {2}, {3}) is attached to a camera, not hull: left out",
                            part.name, r.name, r.gameObject.layer,
                            r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "no material");
                    }
                    continue;
                }
                // Overlays go to their own list and never become exterior draw items.
                if (IsHullOverlay(r)) { overlays.Add(r); continue; }
                int subs = SubMeshCount(r);
                Material[] mats = r.sharedMaterials;
                // Bounded by both the sub-mesh count and the material count; a renderer without a
                // mesh gives zero sub-meshes and adds nothing.
                for (int s = 0; s < subs && s < mats.Length; s++)
                {
                    Material m = mats[s];
                    if (m == null) continue;
                    if (SkipExteriorShader(m)) continue;
                    // Kerbals are judged by shader name only; other parts also count a high render
                    // queue as transparent.
                    bool transparent = isKerbal ? IsTransparentShader(m) : IsTransparent(m);
                    // A part without an interior has nothing to show through glass, so its
                    // transparent sub-meshes are dropped from the exterior.
                    if (transparent && !hasIva) continue;
                    DrawItem d = new DrawItem(r, s);
                    // Only this branch assigns glass info and a mask to the draw item.
                    if (hasIva && !excluded)
                    {
                        if (flagRenderers.Contains(r) || MaterialGlass.NamedAsLamp(r.name))
                        {
                            // Flag, marking or lamp lens mesh: its source
                            // alpha is not panes.
                            d.glass = GlassInfo.None;
                            d.solid = true;
                        }
                        else
                        {
                            d.glass = MaterialGlass.For(m, transparent);
                            // A glass-named renderer may fall back to the
                            // material's diffuse for detection and mask.
                            if (!d.glass.informative && MaterialGlass.NamedAsGlass(r.name))
                                d.glass = GlassInfo.NamedWith(d.glass.albedo);
                            // The mask lookup receives this portal, the renderer and the glass
                            // info chosen just above.
                            d.mask = HullMasks.For(this, r, d.glass);
                        }
                    }
                    exterior.Add(d);
                }
            }

            // Log the hull glass findings once per part and interior.
            if (hasIva && !excluded && loggedGlass.Add(probeKey))
            {
                int on = 0, n = 0;
                string names = "";
                for (int e = 0; e < exterior.Count; e++)
                {
                    GlassInfo gi = exterior[e].glass;
                    if (gi == null) continue;
                    n++;
                    if (gi.informative) on++;
                    // Notes why a sub-mesh has no mask, unless it is solid or judged by its alpha
                    // channel.
                    string noMask = exterior[e].solid ? ", flag, marking or lamp: solid"
                        : exterior[e].mask == null && gi.channel != 6 ? ", no mask: " + HullMasks.WhyNoMask(exterior[e].r, gi) : "";
                    names += string.Format(" [{0} '{1}'{2} {3:P1}{4}{5}{6}]",
                        gi.source, exterior[e].r != null ? exterior[e].r.name : "?",
                        gi.tex != null ? " " + gi.tex.name : "", gi.glossyFraction,
                        gi.light != null ? string.Format(", lightmap {0} {1:P1}", gi.light.name, gi.litFraction) : "",
                        gi.informative ? "" : " ignored", noMask);
                }
                RWLog.Info("{0}: hull glass info on {1}/{2} sub-meshes:{3}",
                    part.name, on, n, names);
            }
        }

        // Author markings are opaque content, never windows. Takes the
        // FlagDecal modules' own mesh names, plus any renderer below a
        // transform named as a marking.
        private void CollectFlagRenderers()
        {
            flagRenderers.Clear();
            // Each FlagDecal names its quad transform; every renderer under each transform with
            // that name is marked, inactive ones included.
            List<FlagDecal> flags = part.FindModulesImplementing<FlagDecal>();
            for (int i = 0; i < flags.Count; i++)
            {
                string quad = flags[i].textureQuadName;
                if (string.IsNullOrEmpty(quad)) continue;
                foreach (Transform hit in part.FindModelTransforms(quad))
                {
                    Renderer[] rs = hit.GetComponentsInChildren<Renderer>(true);
                    for (int j = 0; j < rs.Length; j++) flagRenderers.Add(rs[j]);
                }
            }
            Renderer[] all = part.GetComponentsInChildren<Renderer>(true);
            for (int a = 0; a < all.Length; a++)
            {
                Transform t = all[a].transform;
                // The walk checks the renderer's own transform and its ancestors but stops below
                // the part's transform, so the part's root name never marks anything.
                while (t != null && t != part.transform)
                {
                    if (NamedAsMarking(t.name)) { flagRenderers.Add(all[a]); break; }
                    t = t.parent;
                }
            }
        }

        /// <summary>
        /// A case-insensitive substring test: "FlagQuad" and "Decals_L" both match.
        /// </summary>
        private static bool NamedAsMarking(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            for (int i = 0; i < MarkingNames.Length; i++)
                if (n.IndexOf(MarkingNames[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Shared by all portals: each part and renderer name pair is reported at most once.
        /// </summary>
        private static readonly HashSet<string> loggedCameraRenderers = new HashSet<string>();
        // Drop the model reference so the next scan starts over.
        public void InvalidateInterior() { model = null; }

        /// <summary>
        /// Returns early for parts without an interior. When the part has no internal model right
        /// now, the lists are cleared but model is kept.
        /// </summary>
        public void MaybeScanInterior(float now)
        {
            if (!hasIva) return;
            InternalModel m = part.internalModel;
            if (m == null) { Clear(); return; }
            // The same model is rescanned only after its timer runs out; a new model is scanned at
            // once.
            if (m == model && now < nextInteriorScan) return;
            bool changed = m != model;
            model = m;
            // Rescans every 4 to 5 s while the model is unchanged.
            nextInteriorScan = now + 4f + UnityEngine.Random.value;
            Clear();
            Renderer[] rs = m.GetComponentsInChildren<Renderer>(true);
            Dictionary<InternalProp, bool> instrumentCache = new Dictionary<InternalProp, bool>();
            bool haveBounds = false;
            Bounds world = new Bounds();
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                interiorRenderers.Add(r);
                // A renderer counts as crew when any of its parents carries a Kerbal component.
                bool kerbal = r.GetComponentInParent<Kerbal>() != null;
                if (!kerbal)
                {
                    nonKerbalRenderers.Add(r);
                    if (r.gameObject.layer == 16) kerbalLayerOthers.Add(r);
                }
                // Props are looked up only for non-crew renderers, so a kerbal is never also a
                // prop.
                InternalProp prop = kerbal ? null : r.GetComponentInParent<InternalProp>();
                bool inProp = prop != null;
                if (kerbal) kerbalRenderers.Add(r);
                else if (inProp) propRenderers.Add(r);
                // nonInstrumentRenderers also receives crew and every renderer outside props.
                if (inProp && IsInstrument(prop, instrumentCache)) instrumentRenderers.Add(r);
                else nonInstrumentRenderers.Add(r);
                if (!inProp) nonPropRenderers.Add(r);
                // The fallback probe is the first active non-crew MeshRenderer, which may sit
                // inside a prop.
                if (!kerbal && probeFallback == null && r is MeshRenderer && r.gameObject.activeInHierarchy) probeFallback = r;
                int subs = SubMeshCount(r);
                Material[] mats = r.sharedMaterials;
                bool hasShell = false;
                bool masksAll = false;
                // masksAll ends true only when at least one material is present and every non-null
                // material is a depth mask; a renderer whose materials are all null is not a mask.
                for (int s = 0; s < mats.Length; s++)
                {
                    if (mats[s] == null) continue;
                    if (!IsDepthMask(mats[s])) { masksAll = false; break; }
                    masksAll = true;
                }
                if (masksAll) depthMaskRenderers.Add(r);
                else if (!kerbal && !inProp && AllGlass(mats)) glassRenderers.Add(r);
                // Shell draws are the opaque, non-mask sub-meshes of renderers outside crew and
                // props.
                for (int s = 0; s < subs && s < mats.Length; s++)
                {
                    Material mat = mats[s];
                    if (mat == null) continue;
                    if (IsDepthMask(mat)) continue;
                    if (IsTransparent(mat)) continue;
                    // Crew and props are not part of the shell.
                    if (kerbal) continue;
                    if (inProp) continue;
                    interiorShell.Add(new DrawItem(r, s));
                    hasShell = true;
                }
                // The probe is the first active MeshRenderer that contributed shell geometry;
                // failing that, the fallback is used.
                if (hasShell && shellProbe == null && r is MeshRenderer && r.gameObject.activeInHierarchy)
                    shellProbe = r;
                Bounds b;
                // Only shell renderers widen the bounds, so props and crew never stretch the shell
                // radius.
                if (hasShell && WorldBounds(r, out b))
                {
                    if (!haveBounds) { world = b; haveBounds = true; }
                    else world.Encapsulate(b);
                }
            }
            if (shellProbe == null) shellProbe = probeFallback;
            if (haveBounds)
            {
                // The radius is half the diagonal of the world box: extents of (1, 2, 2) give 3 m.
                shellCenterLocal = m.transform.InverseTransformPoint(world.center);
                shellRadius = world.extents.magnitude;
                // All 8 corners of the world AABB, each transformed into
                // model-local space.
                Vector3 wc = world.center, we = world.extents;
                shellLocalBounds = new Bounds(shellCenterLocal, Vector3.zero);
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; for example, i = 5 gives (+x,
                // -y, +z). When the model is rotated against world axes, this local box is larger
                // than the shell.
                for (int i = 0; i < 8; i++)
                    shellLocalBounds.Encapsulate(m.transform.InverseTransformPoint(wc + new Vector3(
                        (i & 1) == 0 ? -we.x : we.x, (i & 2) == 0 ? -we.y : we.y,
                        (i & 4) == 0 ? -we.z : we.z)));
                haveShellBounds = true;
            }
            else
            {
                shellRadius = 0f;
                haveShellBounds = false;
                // Warns only when the interior is new, not on every timed rescan.
                if (changed)
                    RWLog.Warn("{0}: interior has no shell geometry outside props - no windows can be found", part.name);
            }
            if (changed)
                RWLog.Verbose("{0}: interior scanned ({1} renderers, {2} shell draws, {3} prop renderers of which {4} instruments, radius {5:F2} m)",
                                part.name, interiorRenderers.Count, interiorShell.Count,
                                propRenderers.Count, instrumentRenderers.Count, shellRadius);
        }

        /// <summary>
        /// Compares against unscaled time, so UpdateMotion must be passed unscaled time too.
        /// </summary>
        public bool Moving { get { return UnityEngine.Time.unscaledTime < movingUntil; } }

        // Signature of the model's pose relative to the part, plus the local
        // pose of up to 24 sampled shell renderers; a change marks the
        // interior as moving for two seconds.
        public void UpdateMotion(float now)
        {
            if (model == null) return;
            // The probe list is built once per scan and emptied by Clear. With 100 shell draws,
            // step is 4 and indices 0, 4, … are taken up to 24 transforms; a transform equal to
            // the previous one is skipped.
            if (motionProbe.Count == 0 && interiorShell.Count > 0)
            {
                int step = Math.Max(1, interiorShell.Count / 24);
                Transform last = null;
                for (int i = 0; i < interiorShell.Count && motionProbe.Count < 24; i += step)
                {
                    Renderer r = interiorShell[i].r;
                    if (r != null && r.transform != last) motionProbe.Add(last = r.transform);
                }
            }
            Transform mt = model.transform;
            // This is the model's rotation relative to where the live map places the interior;
            // without a part, the raw rotation is used.
            Quaternion pose = part != null
                ? Quaternion.Inverse(LiveMap().rot * part.transform.rotation * Alignment.PartToInterior) * mt.rotation
                : mt.rotation;
            Vector3 fwd = pose * Vector3.forward;
            Vector3 up = pose * Vector3.up;
            // Folds the forward and up axes into four numbers, so a rotation about most axes
            // changes the sum.
            Vector4 sig = new Vector4(
                fwd.x + 0.5f * up.x, fwd.y + 0.5f * up.y,
                fwd.z + 0.5f * up.z, up.y - fwd.x);
            for (int i = 0; i < motionProbe.Count; i++)
            {
                Transform t = motionProbe[i];
                if (t == null) continue;
                Vector3 p = mt.InverseTransformPoint(t.position);
                Vector3 f = mt.InverseTransformDirection(t.forward);
                Vector3 u = mt.InverseTransformDirection(t.up);
                // The (i + 1) weight makes the sum depend on which probe moved, not only on how
                // far.
                sig += new Vector4(p.x + f.x + 0.5f * u.x, p.y + f.y + 0.5f * u.y,
                                   p.z + f.z + 0.5f * u.z, (i + 1) * (f.x - f.z + u.y));
            }
            // A squared change above 1e-6 (a change of about 0.001) restarts the two-second
            // window; smaller differences count as noise.
            if (motionInit && (sig - motionSig).sqrMagnitude > 1e-6f)
                movingUntil = now + 2f;
            motionSig = sig;
            motionInit = true;
        }

        /// <summary>
        /// Diagnostic summary of the shell and prop renderers and whether each will draw. It reads
        /// state only and changes nothing.
        /// </summary>
        public string DrawState()
        {
            // Shell draw items are per sub-mesh, so renderers are deduplicated before counting.
            HashSet<Renderer> seen = new HashSet<Renderer>();
            for (int i = 0; i < interiorShell.Count; i++)
                if (interiorShell[i].r != null) seen.Add(interiorShell[i].r);
            int alive = 0, enabled = 0, forcedOff = 0, drawn = 0, propsDrawn = 0, layers = 0;
            var notDrawnExamples = new System.Text.StringBuilder();
            var drawnExamples = new System.Text.StringBuilder();
            int notDrawnShown = 0, drawnShown = 0;
            foreach (Renderer r in seen)
            {
                bool a = r.gameObject.activeInHierarchy, e = r.enabled, f = r.forceRenderingOff;
                if (a) alive++;
                if (e) enabled++;
                if (f) forcedOff++;
                // Builds a bitmask of the Unity layers (0 to 31) used by shell renderers.
                layers |= 1 << r.gameObject.layer;
                // Keeps up to 2 drawn and 4 not-drawn renderers as examples.
                if (a && e && !f) { drawn++; if (drawnShown++ < 2) drawnExamples.Append(" " + Describe(r)); }
                else if (notDrawnShown++ < 4) notDrawnExamples.Append(" " + Describe(r));
            }
            for (int i = 0; i < propRenderers.Count; i++)
            {
                Renderer r = propRenderers[i];
                if (r != null && r.gameObject.activeInHierarchy && r.enabled && !r.forceRenderingOff) propsDrawn++;
            }
            return string.Format(
                "{0}: stockHidden {1}, probe {2}; shell renderers {3}: active {4}, enabled {5}, forced off {6}, will draw {7} (layers 0x{8:X}); props {9}, will draw {10}; glass {11}, masks {12}; moving {13}, props on {14}, crew on {15}; drawn e.g.{16}; not drawn e.g.{17}",
                part.name, StockHidden, shellProbe != null ? Describe(shellProbe) : "none",
                seen.Count, alive, enabled, forcedOff, drawn, layers,
                propRenderers.Count, propsDrawn, glassRenderers.Count, depthMaskRenderers.Count,
                Moving, propsOn, crewOn, drawnExamples.ToString(), notDrawnExamples.ToString());
        }

        private static string Describe(Renderer r)
        {
            Material m = r.sharedMaterial;
            // For example, "[hull a1 e1 f0 L0 shader q2000]": active, enabled, forced off, layer,
            // shader and render queue; "-" and -1 mark a missing material.
            return string.Format("[{0} a{1} e{2} f{3} L{4} {5} q{6}]", r.name,
                r.gameObject.activeInHierarchy ? 1 : 0, r.enabled ? 1 : 0, r.forceRenderingOff ? 1 : 0,
                r.gameObject.layer, m != null && m.shader != null ? m.shader.name : "-",
                m != null ? m.renderQueue : -1);
        }

        /// <summary>
        /// Remembers the last state applied, so repeated calls with the same value skip the loop.
        /// </summary>
        private bool forcedOff;
        public void SetForceOff(bool off)
        {
            // Renderers added to the list after forcing are affected only by the next change of
            // state.
            if (off == forcedOff) return;
            forcedOff = off;
            for (int i = 0; i < interiorRenderers.Count; i++)
            {
                Renderer r = interiorRenderers[i];
                if (r != null) r.forceRenderingOff = off;
            }
        }

        private void Clear()
        {
            // Turns forced-off rendering back on before the lists are emptied, so no renderer is
            // left hidden.
            SetForceOff(false);
            interiorRenderers.Clear();
            depthMaskRenderers.Clear();
            glassRenderers.Clear();
            propRenderers.Clear();
            instrumentRenderers.Clear();
            nonInstrumentRenderers.Clear();
            kerbalLayerOthers.Clear();
            kerbalRenderers.Clear();
            interiorShell.Clear();
            nonKerbalRenderers.Clear();
            nonPropRenderers.Clear();
            // The model, the shell bounds and both scan timers are left untouched.
            motionProbe.Clear();
            motionInit = false;
            shellProbe = null;
            probeFallback = null;
            parkedHidden = false;
        }

        // World AABB of the mesh bounds' eight transformed corners.
        private static bool WorldBounds(Renderer r, out Bounds b)
        {
            // Uses the mesh's local bounds with the renderer's transform; returns false when there
            // is no mesh.
            b = new Bounds();
            Mesh mesh = null;
            SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
            if (sk != null) mesh = sk.sharedMesh;
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null) return false;
            Bounds lb = mesh.bounds;
            Matrix4x4 l2w = r.transform.localToWorldMatrix;
            Vector3 c = lb.center, e = lb.extents;
            b = new Bounds(l2w.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(l2w.MultiplyPoint3x4(corner));
            }
            return true;
        }

        public static int SubMeshCount(Renderer r)
        {
            // Zero when there is no mesh, so the callers' sub-mesh loops add nothing.
            Mesh mesh = null;
            SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
            if (sk != null) mesh = sk.sharedMesh;
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null) return 0;
            return mesh.subMeshCount;
        }

        // An interior prop is an instrument if it carries an InternalModule
        // from any assembly other than FreeIva.
        private static bool IsInstrument(InternalProp ip, Dictionary<InternalProp, bool> cache)
        {
            bool cached;
            // The cache is made fresh for each interior scan, so each prop is checked once per
            // scan.
            if (cache.TryGetValue(ip, out cached)) return cached;
            bool result = false;
            if (ip.internalModules != null)
            {
                for (int i = 0; i < ip.internalModules.Count && !result; i++)
                {
                    InternalModule im = ip.internalModules[i];
                    if (im != null && im.GetType().Assembly.GetName().Name != "FreeIva")
                        result = true;
                }
            }
            cache[ip] = result;
            return result;
        }

        public static bool IsTransparent(Material m)
        {
            // A render queue of 2450 or higher counts as transparent whatever the shader: queue
            // 3000 is transparent, while queue 2000 then depends on the shader name.
            if (m.renderQueue >= 2450) return true;
            return IsTransparentShader(m);
        }
        // Judged by the shader's name alone.
        public static bool IsTransparentShader(Material m)
        {
            string s = m.shader != null ? m.shader.name : "";
            return s.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Translucent", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("/Alpha/", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // Every rendered sub-mesh that is not a depth mask is transparent,
        // and there is at least one.
        private static bool AllGlass(Material[] mats)
        {
            bool any = false;
            // Null and depth-mask materials are ignored, so a renderer with only masks or only
            // nulls is not glass.
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null || IsDepthMask(m)) continue;
                if (!IsTransparent(m)) return false;
                any = true;
            }
            return any;
        }

        // Depth mask shaders write depth without colour: interior window masks.
        public static bool IsDepthMask(Material m)
        {
            string s = m.shader != null ? m.shader.name : "";
            return s.IndexOf("DepthMask", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Depth Mask", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Below the flight camera's pivot or under any camera within the part:
        // not hull geometry.
        private bool OnCamera(Transform t, Transform camPivot)
        {
            // The walk ends at the part's transform, so cameras above the part are never seen.
            while (t != null && t != part.transform)
            {
                if (t == camPivot || t.GetComponent<Camera>() != null) return true;
                t = t.parent;
            }
            return false;
        }

        // Shell overlays, by renderer name or shader family.
        private static bool IsHullOverlay(Renderer r)
        {
            string name = r.name;
            if (name.StartsWith("losket", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith("Overlay", StringComparison.OrdinalIgnoreCase))
                return true;
            Material m = r.sharedMaterial;
            return m != null && m.shader != null
                   && m.shader.name.StartsWith("Losket/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SkipExteriorShader(Material m)
        {
            // Waterfall, Hidden/, particle, additive and depth-mask shaders are dropped from the
            // exterior before transparency is judged.
            string s = m.shader != null ? m.shader.name : "";
            return s.StartsWith("Waterfall", StringComparison.OrdinalIgnoreCase)
                   || s.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)
                   || s.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                   || s.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                   || IsDepthMask(m);
        }
    }
}
