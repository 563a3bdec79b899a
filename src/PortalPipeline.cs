/*
 * Draws ship interiors into the window areas of the flight camera each frame. It renders them
 * off-screen and blends them in through command buffers attached to that camera. On each pre-cull
 * of the main camera, RenderPasses groups the visible interiors by a shared rigid mapping and
 * crops the projection to the union of their window rectangles. It records the hull-id,
 * glass-surface, behind-hull and interior-shell passes into one buffer and executes it at once,
 * then renders interior colour with a hidden camera, partly from a cached static picture. The
 * composite, inside and late buffers read those textures later in the frame, and cut-out quads
 * enabled here are switched off at post-render. Init must succeed first; Dispose undoes every hook
 * and allocation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace RealWindows
{
    /// <summary>
    /// One instance owns all its cameras, textures, materials and command buffers. The interiors,
    /// occluders and allInteriors lists are filled from outside and read here each frame.
    /// </summary>
    public class PortalPipeline : IDisposable
    {
        /// <summary>
        /// Indices into phaseSum. Each value must equal the position of its label in PhaseNames,
        /// because TakePhases pairs sums with names by index.
        /// </summary>
        private const int PhSetup = 0, PhCommands = 1, PhSubmit = 2, PhMotion = 3,
            PhCabin = 4, PhCrew = 5, PhOther = 6;
        /// <summary>
        /// Its length also sizes phaseSum, so a new phase needs both a constant and a name here.
        /// </summary>
        private static readonly string[] PhaseNames = { "setup", "commands", "submit",
            "motion", "cabin redraw", "crew pass", "other" };

        /// <summary>
        /// Gate checked in OnPreCullAny before any pass runs. Suspend clears it.
        /// </summary>
        public bool wantActive;
        /// <summary>
        /// Stopwatch time, in milliseconds, at which the previous phase ended. It is reset to 0
        /// together with the stopwatch at the start of each main-camera pre-cull.
        /// </summary>
        private double lapMark;
        private int phaseFrames;
        /// <summary>
        /// Milliseconds summed per phase over every frame since the last TakePhases.
        /// </summary>
        private readonly double[] phaseSum = new double[PhaseNames.Length];
        /// <summary>
        /// Reported by TakePhases as listsSum / listsFrames and then zeroed with the phase sums.
        /// </summary>
        public double listsSum;
        public int listsFrames;

        /// <summary>
        /// Candidate interiors for this frame. BuildGroups walks them in order, so the order
        /// decides frame ids and the first match for the camera-inside test.
        /// </summary>
        public readonly List<PartPortal> interiors = new List<PartPortal>();
        /// <summary>
        /// Parts whose exterior hulls are drawn into the id and behind layers. MarkOccluders sets
        /// hullInView on each one before DrawHulls reads it.
        /// </summary>
        public readonly List<PartPortal> occluders = new List<PartPortal>();
        /// <summary>
        /// Every interior whose visibility this class toggles through SetForceOff, including parked
        /// ones and neighbours drawn as context.
        /// </summary>
        public readonly List<PartPortal> allInteriors = new List<PartPortal>();

        /// <summary>
        /// The flight camera. It is picked up lazily in OnPreCullAny and is the only camera that
        /// triggers the passes.
        /// </summary>
        private Camera main;
        /// <summary>
        /// Disabled camera that renders interior colour only through the explicit Render calls in
        /// RenderGroups.
        /// </summary>
        private Camera intCam;
        private GameObject intCamGO;

        /// <summary>
        /// idRT and surfaceRT form one two-target pass sharing idRT's depth. frontRT holds the
        /// interior shells, behindRT a second hull layer, and colorRT the interior colour at
        /// interior scale.
        /// </summary>
        private RenderTexture idRT, surfaceRT, frontRT, colorRT, behindRT;
        /// <summary>
        /// True when this frame recorded the behind layer. It drives _RW_SeeThrough and lets
        /// PickHoleParts choose any cut-outs.
        /// </summary>
        private bool behindDrawn;
        private Material matCover;
        private Mesh coverMesh;
        /// <summary>
        /// Pool of cut-out quad renderers, grown by Cover and reused by index each frame.
        /// </summary>
        private readonly List<MeshRenderer> covers = new List<MeshRenderer>();
        private readonly MaterialPropertyBlock coverBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Parts given a cut-out this frame, farthest first. The cover with index c belongs to
        /// holeParts[c].
        /// </summary>
        private readonly List<PartPortal> holeParts = new List<PartPortal>();
        /// <summary>
        /// Indexed by frameId: 1 marks a part with a cut-out, 0 marks none. Uploaded as
        /// _RW_HoleIds.
        /// </summary>
        private readonly float[] holeIds = new float[MaxIds];
        private bool coversActive;
        /// <summary>
        /// reordered and reorderedWas are parallel lists. Entry i holds a renderer whose
        /// sortingOrder was raised and the value it had before, which DisableCovers puts back.
        /// </summary>
        private readonly List<Renderer> reordered = new List<Renderer>();
        private readonly List<int> reorderedWas = new List<int>();
        /// <summary>
        /// Keeps a renderer shared by two hole parts from being raised twice. A second record would
        /// capture the already-raised order and restore that instead of the original.
        /// </summary>
        private readonly HashSet<Renderer> reorderSeen = new HashSet<Renderer>();
        public readonly DecalStandIns decalStandIns = new DecalStandIns();
        /// <summary>
        /// Cover c sorts at 1000 + 2c and its part's exterior renderers at 1000 + 2c + 1. Each part
        /// therefore draws right after its own quad and before the next, nearer one.
        /// </summary>
        private const int CoverOrderBase = 1000;
        public int holeFrames = 0;

        /// <summary>
        /// Unscaled time of the last static cache render. -1 forces the next check to redraw with
        /// reason Start.
        /// </summary>
        private float staticAt = -1f;
        /// <summary>
        /// Camera pose per group, relative to the group's first member part, at the time the static
        /// cache was drawn. Indexed by group number.
        /// </summary>
        private readonly List<Vector3> staticPos = new List<Vector3>();
        private readonly List<Quaternion> staticRot = new List<Quaternion>();

        private readonly RenderTargetIdentifier[] hullTargets = new RenderTargetIdentifier[2];

        /// <summary>
        /// Static interior cache and the depth target for the kerbal pass. All three stay null
        /// unless SplitSupported holds, which routes RenderInteriorColour to the single-pass path.
        /// </summary>
        private RenderTexture staticColorRT, staticDepthRT, dynDepthRT;
        /// <summary>
        /// Viewport area the cache was drawn for, widened by the cache margin. The window union
        /// must stay inside it for the cache to be reused.
        /// </summary>
        private Rect staticRect;
        private Matrix4x4 staticProj;
        private int staticHash = 0;
        public int staticRedraws = 0, staticReuses = 0, kerbalSkips = 0;
        /// <summary>
        /// Recorded afresh and executed immediately in each RenderPasses. It is never attached to a
        /// camera.
        /// </summary>
        private readonly CommandBuffer cbPasses = new CommandBuffer { name = "RealWindows passes" };
        /// <summary>
        /// Attached to the main camera at compositeEvent. BuildComposite rebuilds it when the sky
        /// option or rendering path changes.
        /// </summary>
        private readonly CommandBuffer cbComposite = new CommandBuffer { name = "RealWindows composite" };
        /// <summary>
        /// Built once in Init and attached at insideEvent only while insideRedraw is set.
        /// </summary>
        private readonly CommandBuffer cbInside = new CommandBuffer { name = "RealWindows inside view" };
        /// <summary>
        /// Textures the composite samples this frame: either the static cache directly, or the
        /// working targets after a kerbal pass.
        /// </summary>
        private RenderTexture interiorTex, interiorDepthTex;
        /// <summary>
        /// Renderers forced off for one group's render and switched back on right after it. Only
        /// ones that were not already forced off are recorded, so renderers hidden by other code
        /// stay hidden.
        /// </summary>
        private readonly List<Renderer> masksHidden = new List<Renderer>();
        private readonly List<Renderer> staticHidden = new List<Renderer>();
        /// <summary>
        /// Maps a frameId to its group index, with -1 for none. Uploaded as _RW_IdGroup.
        /// </summary>
        private readonly float[] idGroup = new float[MaxIds];

        /// <summary>
        /// intCam culls to these two layers, and the behind-depth camera removes both from the main
        /// camera's mask.
        /// </summary>
        private const int LayerKerbals = 16, LayerInternal = 20;
        /// <summary>
        /// Size and HDR flag the screen-sized targets were made for. EnsureRTs compares against
        /// these to decide on reallocation.
        /// </summary>
        private int rtW, rtH;
        private bool rtHDR;
        private Material matCullBack, matHull, matProbe, matComposite;

        /// <summary>
        /// Rebuilt each frame by BuildGroups. A group's index here is what PartPortal.group and
        /// idGroup refer to.
        /// </summary>
        private readonly List<PortalGroup> groups = new List<PortalGroup>();
        /// <summary>
        /// Emptied groups kept for reuse so BuildGroups does not allocate every frame.
        /// </summary>
        private readonly Stack<PortalGroup> groupPool = new Stack<PortalGroup>();
        /// <summary>
        /// Renderers enabled just for one group's render and disabled again after intCam.Render.
        /// </summary>
        private readonly List<Renderer> flippedEnabled = new List<Renderer>();
        private readonly List<Part> apiParts = new List<Part>();

        /// <summary>
        /// Part-to-portal lookup over allInteriors, rebuilt each RenderInteriorColour and used by
        /// AddNeighbour.
        /// </summary>
        private readonly Dictionary<Part, PartPortal> byPart = new Dictionary<Part, PartPortal>();
        /// <summary>
        /// Neighbours drawn as context for the group currently being built. contextClaimed spans
        /// every group in a frame, so a neighbour goes only to the first group that reaches it.
        /// </summary>
        private readonly HashSet<PartPortal> context = new HashSet<PartPortal>();
        private readonly HashSet<PartPortal> contextClaimed = new HashSet<PartPortal>();
        /// <summary>
        /// planes is the full view frustum, cropPlanes the frustum of the cropped projection, and
        /// groupPlanes the cropped frustum in the current group's interior space.
        /// </summary>
        private readonly Plane[] planes = new Plane[6];
        private readonly Plane[] cropPlanes = new Plane[6];
        private readonly Plane[] groupPlanes = new Plane[6];

        private Camera compositeCamera;
        private CameraEvent compositeEvent;
        private bool compositeAttached;
        private Camera insideCamera;
        private CameraEvent insideEvent;
        private bool insideAttached;
        /// <summary>
        /// Size of the per-id shader arrays. Frame ids at or above it are left out of idGroup and
        /// holeIds.
        /// </summary>
        public const int MaxIds = 128;

        // Saved once: overwriting it read the pass's own mode back as the original.
        private DepthTextureMode originalDepthMode;
        /// <summary>
        /// Set once originalDepthMode holds the camera's own mode. RestoreDepthMode clears it.
        /// </summary>
        private bool depthModeTouched;
        private bool cameraSwitched;
        /// <summary>
        /// Unscaled time of the next periodic CheckCamera. A camera-mode event forces an earlier
        /// check.
        /// </summary>
        private float nextCameraCheck;
        private bool warnedDepth;
        private bool warnedBuffer;
        /// <summary>
        /// Starts true, so nothing attaches until Init finds a camera with startEnabled set or a
        /// caller clears it.
        /// </summary>
        public bool suspended = true;

        /// <summary>
        /// Interior the camera stands inside this frame. It skips the window tests and is drawn
        /// over the whole screen.
        /// </summary>
        private PartPortal insidePart;
        public bool ivaView;
        public Part ivaPart;
        /// <summary>
        /// That interior's frameId, or 0. Any positive value makes the composite cover the full
        /// screen and blocks per-window occluder culling and cut-outs.
        /// </summary>
        public int insideId;

        /// <summary>
        /// Union of this frame's window rectangles in viewport units, padded in RenderPasses. It
        /// becomes intCam.rect and the composite's draw rectangle.
        /// </summary>
        private Rect windowRect;
        /// <summary>
        /// cropProj stretches windowRect over the whole clip space. fullProj is the camera's
        /// uncropped projection, used to build other crops.
        /// </summary>
        private Matrix4x4 cropProj, fullProj;
        private readonly Stopwatch timer = new Stopwatch();
        private double timeSum;
        private int timeFrames;
        public int lastCulled;
        private IVASun ivaSun;
        /// <summary>
        /// Game shadow distance saved before FitShadows changes it. -1 means nothing saved, so
        /// RestoreShadows leaves the setting alone.
        /// </summary>
        private float shadowDistanceGame = -1f;

        /// <summary>
        /// True while the passes run, so camera events raised by our own renders are ignored.
        /// </summary>
        private bool rendering;
        private bool renderedThisFrame;
        public int lastGroupCount;
        public int lastInteriorCount;
        public int probesBakedTotal;
        public float diagAt = -1f;
        /// <summary>
        /// Counts of static cache redraws per Redraw reason, indexed by the enum value.
        /// </summary>
        public readonly int[] redrawWhy = new int[(int)Redraw.Count];
        public enum Redraw { Start, Request, Refresh, Set, Area, Projection, View, Count }
        private enum ColourPass { All, Static, Kerbals }
        private float buffersLogAt = -1f;
        /// <summary>
        /// Game shadow quality saved while interior renders change it. A null value means nothing
        /// to restore.
        /// </summary>
        private ShadowQuality? shadowsGame;

        /// <summary>
        /// Sky option and deferred flag cbComposite was last built with. UpdateSky rebuilds the
        /// buffer when either differs.
        /// </summary>
        private bool builtSky, builtDeferred;
        private readonly CommandBuffer cbLate = new CommandBuffer { name = "RealWindows cut-out glass" };
        private Camera lateCamera;
        private bool lateAttached;
        private const CameraEvent LateEvent = CameraEvent.AfterForwardAlpha;
        private Material matFix;
        private Camera behindCam;
        private RenderTexture behindDepthRT;
        private RenderTexture behindColorRT;
        private readonly List<Renderer> behindHidden = new List<Renderer>();
        /// <summary>
        /// Type names of behaviours found on the depth camera and switched off, listed by
        /// CameraReport.
        /// </summary>
        private readonly HashSet<string> foreignOnDepthCamera = new HashSet<string>();
        public int behindRenders;
        private bool warnedBehind;
        private bool builtLate;
        public int lastOccludersDrawn;
        private readonly List<Vector4> winRects = new List<Vector4>();
        /// <summary>
        /// One baked mesh per skinned kerbal renderer. bakedFrames records the frame it was last
        /// baked in, for reuse within a frame and for pruning.
        /// </summary>
        private readonly Dictionary<Renderer, Mesh> bakedMeshes = new Dictionary<Renderer, Mesh>();
        private readonly Dictionary<Renderer, int> bakedFrames = new Dictionary<Renderer, int>();
        private readonly List<Renderer> bakedDead = new List<Renderer>();
        private int bakedPruneFrame = 0;

        /// <summary>
        /// Average milliseconds per pre-cull since the last call, then reset. For example, 6 ms
        /// over 3 frames returns 2.0, and no frames returns 0.
        /// </summary>
        public double TakeAverageMs()
        {
            double avg = timeFrames > 0 ? timeSum / timeFrames : 0.0;
            timeSum = 0;
            timeFrames = 0;
            return avg;
        }

        /// <summary>
        /// Charges the time since the previous Lap to the given phase and moves the mark to now.
        /// Time not lapped before the next call lands in that next phase.
        /// </summary>
        private void Lap(int phase)
        {
            double now = timer.Elapsed.TotalMilliseconds;
            phaseSum[phase] += now - lapMark;
            lapMark = now;
        }

        /// <summary>
        /// Builds a line such as "lists 0.40, setup 0.10, commands 0.30, …" and zeroes every sum.
        /// Phase averages divide by phaseFrames, which counts only frames whose passes rendered.
        /// </summary>
        public string TakePhases()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("lists {0:F2}", listsFrames > 0 ? listsSum / listsFrames : 0.0);
            for (int i = 0; i < phaseSum.Length; i++)
            {
                sb.AppendFormat(", {0} {1:F2}", PhaseNames[i], phaseFrames > 0 ? phaseSum[i] / phaseFrames : 0.0);
                phaseSum[i] = 0;
            }
            phaseFrames = 0;
            listsSum = 0;
            listsFrames = 0;
            return sb.ToString();
        }

        /// <summary>
        /// Returns false without creating anything while the shader bundle is not ready, so a
        /// caller can try again. Materials must exist before BuildComposite records draws with
        /// them.
        /// </summary>
        public bool Init()
        {
            if (!ShaderBundle.Ready)
                return false;

            matCullBack = new Material(ShaderBundle.IdShader) { name = "RW id cull back" };
            // Used only for the interior shells drawn into frontRT, with back faces culled.
            matCullBack.SetFloat(PID_Cull, (float)CullMode.Back);
            matHull = new Material(ShaderBundle.HullShader) { name = "RW hull" };
            matProbe = new Material(ShaderBundle.ProbeShader) { name = "RW probe" };
            matComposite = new Material(ShaderBundle.CompositeShader) { name = "RW composite" };
            if (ShaderBundle.CoverShader != null)
                matCover = new Material(ShaderBundle.CoverShader) { name = "RW window cut-out" };
            // Shares the composite shader but uses pass 2 for the sky fix in BuildComposite. It
            // gets its own parameters in RenderPasses.
            matFix = new Material(ShaderBundle.CompositeShader) { name = "RW sky depth fix" };

            if (RWSettings.bindCameraTarget)
                cbInside.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            BuildComposite(false);
            // Six procedural vertices with the triangle topology make two triangles, drawn with
            // composite pass 1. This buffer is never rebuilt after Init.
            cbInside.DrawProcedural(Matrix4x4.identity, matComposite, 1, MeshTopology.Triangles, 6);
            // Fifteen seconds from now, UpdateSky arranges one log of the main camera's buffers,
            // when verbose logging is on.
            buffersLogAt = Time.unscaledTime + 15f;

            // Configurable after release: Enum.Parse throws for a misspelling, and the inside view is optional, so an unknown value falls back rather than breaking the pipeline.
            try { insideEvent = (CameraEvent)Enum.Parse(typeof(CameraEvent), RWSettings.insideCompositeEvent, true); }
            catch (Exception) { insideEvent = CameraEvent.AfterForwardAlpha; }
            // Same fallback pattern for the composite event, defaulting to right after forward
            // opaque.
            try { compositeEvent = (CameraEvent)Enum.Parse(typeof(CameraEvent), RWSettings.compositeEvent, true); }
            catch (Exception) { compositeEvent = CameraEvent.AfterForwardOpaque; }

            intCamGO = new GameObject("RealWindows InteriorCamera");
            intCam = intCamGO.AddComponent<Camera>();
            intCam.enabled = false;
            // Only the two interior layers, cleared to transparent black so empty pixels carry
            // zero alpha.
            intCam.cullingMask = 1 << LayerInternal | 1 << LayerKerbals;
            intCam.clearFlags = CameraClearFlags.SolidColor;
            intCam.backgroundColor = new Color(0, 0, 0, 0);
            intCam.allowMSAA = false;
            intCam.useOcclusionCulling = false;
            // A misspelt rendering-path setting falls back to Forward rather than failing Init.
            RenderingPath intPath;
            try { intPath = (RenderingPath)Enum.Parse(typeof(RenderingPath), RWSettings.interiorRenderingPath, true); }
            catch (Exception) { intPath = RenderingPath.Forward; }
            intCam.renderingPath = intPath;

            if (RWSettings.verboseLogging)
                diagAt = Time.unscaledTime + 20f;
            // These handlers fire for every camera. Each one filters for main itself.
            Camera.onPreCull += OnPreCullAny;
            Camera.onPreRender += OnPreRenderAny;
            Camera.onPostRender += OnPostRenderAny;
            GameEvents.OnCameraChange.Add(OnCameraChange);
            // A zero draw rectangle makes the composite draw nothing until the first frame that
            // renders.
            matComposite.SetVector(PID_DrawRect, Vector4.zero);

            // Without startEnabled, or without a flight camera yet, the pipeline stays suspended
            // and unattached.
            if (RWSettings.startEnabled && FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
            {
                main = FlightCamera.fetch.mainCamera;
                suspended = false;
                Attach();
                AttachInside();
            }
            return true;
        }

        /// <summary>
        /// Covers are disabled first, so reordered exterior renderers get their sorting order back
        /// before the quads are destroyed. Each buffer is removed from its camera before it is
        /// released.
        /// </summary>
        public void Dispose()
        {
            Camera.onPreCull -= OnPreCullAny;
            Camera.onPreRender -= OnPreRenderAny;
            Camera.onPostRender -= OnPostRenderAny;
            GameEvents.OnCameraChange.Remove(OnCameraChange);
            DisableCovers();
            decalStandIns.Dispose();
            for (int i = 0; i < covers.Count; i++)
            {
                if (covers[i] != null)
                    UnityEngine.Object.Destroy(covers[i].gameObject);
            }
            covers.Clear();
            if (coverMesh != null)
                UnityEngine.Object.Destroy(coverMesh);
            ReleaseBaked();
            if (matCover != null) UnityEngine.Object.Destroy(matCover);
            Detach();
            DetachInside();
            RestoreDepthMode();
            // Parked interiors are shown again so they do not stay hidden after the pipeline is
            // gone.
            for (int i = 0; i < allInteriors.Count; i++)
            {
                PartPortal pp = allInteriors[i];
                if (pp.parkedHidden)
                {
                    pp.SetForceOff(false);
                    pp.parkedHidden = false;
                }
            }
            ReleaseRTs();
            if (intCamGO != null)
                UnityEngine.Object.Destroy(intCamGO);
            if (matCullBack != null) UnityEngine.Object.Destroy(matCullBack);
            if (matHull != null) UnityEngine.Object.Destroy(matHull);
            if (matProbe != null) UnityEngine.Object.Destroy(matProbe);
            if (matComposite != null) UnityEngine.Object.Destroy(matComposite);
            DetachLate();
            ReleaseBehind();
            if (behindCam != null)
                UnityEngine.Object.Destroy(behindCam.gameObject);
            if (matFix != null) UnityEngine.Object.Destroy(matFix);
            cbPasses.Release();
            cbComposite.Release();
            cbInside.Release();
            cbLate.Release();
        }

        /// <summary>
        /// Detaches every buffer, restores the depth flag, unparks interiors and empties the part
        /// lists. Nothing draws again until the lists are refilled and wantActive is set. staticAt
        /// = -1 forces a fresh cache.
        /// </summary>
        public void Suspend()
        {
            wantActive = false;
            suspended = true;
            DetachLate();
            Detach();
            DetachInside();
            RestoreDepthMode();
            for (int i = 0; i < allInteriors.Count; i++)
            {
                if (allInteriors[i].parkedHidden)
                {
                    allInteriors[i].SetForceOff(false);
                    allInteriors[i].parkedHidden = false;
                }
            }
            interiors.Clear();
            occluders.Clear();
            allInteriors.Clear();
            staticAt = -1f;
        }

        /// <summary>
        /// Hides the interiors of parts not on the active vessel. SetForceOff is called only when
        /// the wanted state changes, and RenderInteriorColour re-applies parkedHidden after each
        /// frame's renders.
        /// </summary>
        public void UpdateParking()
        {
            Vessel activeVessel = FlightGlobals.ActiveVessel;
            for (int i = 0; i < allInteriors.Count; i++)
            {
                PartPortal pp = allInteriors[i];
                bool wantParked = pp.part.vessel != activeVessel;
                if (wantParked != pp.parkedHidden)
                {
                    pp.SetForceOff(wantParked);
                    pp.parkedHidden = wantParked;
                }
            }
        }

        /// <summary>
        /// Runs the whole pass chain before the main camera culls, so every texture its attached
        /// buffers sample is ready within the same frame.
        /// </summary>
        private void OnPreCullAny(Camera cam)
        {
            if (rendering)
                return; // Our own internal capture.
            if (main == null || cam != main)
            {
                // The flight camera may not exist at Init, so the first main-camera event adopts
                // it.
                if (main == null && FlightCamera.fetch != null)
                    main = FlightCamera.fetch.mainCamera;
                if (cam != main)
                    return; // Track/map/IVA: nothing to geometrise, nothing drawn.
            }
            DisableCovers(); // The behind capture below must not show the cut-outs.
            rendering = true;
            // The stopwatch and lapMark restart together, so the first Lap measures from the start
            // of this frame.
            timer.Reset();
            timer.Start();
            lapMark = 0;
            try
            {
                // RenderPasses runs only when wanted and there are interiors. It can still return
                // false when no interior passes the window tests.
                renderedThisFrame = wantActive && interiors.Count > 0 && RenderPasses();
                if (renderedThisFrame)
                {
                    // Charges the tail after the last lap, and counts the frame for the phase
                    // averages only when something was drawn.
                    Lap(PhOther);
                    phaseFrames++;
                }
            }
            catch (Exception ex)
            {
                RWLog.Error("render passes threw - disabling for this frame: {0}", ex);
                renderedThisFrame = false;
            }
            finally
            {
                // In finally, so shadow settings changed by interior renders are restored even
                // when a pass throws.
                RestoreShadows();
                rendering = false;
                timer.Stop();
                timeSum += timer.Elapsed.TotalMilliseconds;
                timeFrames++;
            }

            // Runs every two seconds, or at once after a camera-mode change.
            if (cameraSwitched || Time.unscaledTime >= nextCameraCheck)
                CheckCamera();

            if (!renderedThisFrame)
            {
                if (matComposite != null)
                    matComposite.SetVector(PID_DrawRect, Vector4.zero); // Picture becomes a no-op.
                if (matFix != null)
                    matFix.SetVector(PID_DrawRect, Vector4.zero);
                // A frame without the passes leaves the cache's view unknown, so the next drawn
                // frame redraws it.
                staticAt = -1f;
            }

            // Attach and AttachInside return early when already on the current main camera, so
            // calling them every frame is cheap. Calling them every frame also re-adds buffers
            // after CheckCamera detached them.
            if (suspended)
            {
                Detach();
                DetachInside();
            }
            else
            {
                Attach();
                AttachInside();
            }

            UpdateSky();
        }

        /// <summary>
        /// Returns false when no interior survives BuildGroups. Otherwise it fills every texture
        /// and material parameter the composite needs and returns true.
        /// </summary>
        private bool RenderPasses()
        {
            // Pass resolution follows renderScale with a floor of 16. For example, 1920 × 0.5
            // gives 960.
            int w = Mathf.Max(16, Mathf.RoundToInt(main.pixelWidth * RWSettings.renderScale));
            int h = Mathf.Max(16, Mathf.RoundToInt(main.pixelHeight * RWSettings.renderScale));
            EnsureRTs(w, h, main.allowHDR);

            Matrix4x4 view = main.worldToCameraMatrix;
            Matrix4x4 proj = main.projectionMatrix;
            GeometryUtility.CalculateFrustumPlanes(main, planes);

            // frameId 0 means not drawn this frame. BuildGroups then numbers drawn interiors from
            // 1, so 0 in the id texture means no interior.
            for (int i = 0; i < occluders.Count; i++)
                occluders[i].frameId = 0;
            for (int i = 0; i < allInteriors.Count; i++)
                allInteriors[i].frameId = 0;

            BuildGroups();
            if (groups.Count == 0)
                return false;

            insideId = insidePart != null ? insidePart.frameId : 0;
            Lap(PhSetup);

            // Slack the crop so no texel in the screen is left at clear colour.
            float slack = 2f * Mathf.Max(1f, RWSettings.feather) + 2f;
            Rect area = windowRect;
            area.xMin = Mathf.Clamp01(area.xMin - slack / main.pixelWidth);
            area.yMin = Mathf.Clamp01(area.yMin - slack / main.pixelHeight);
            area.xMax = Mathf.Clamp01(area.xMax + slack / main.pixelWidth);
            area.yMax = Mathf.Clamp01(area.yMax + slack / main.pixelHeight);
            windowRect = area;
            fullProj = proj;
            // Crop maps the padded area onto the full clip space. intCam can then render just that
            // region at full resolution, and cropPlanes culls against it.
            cropProj = Crop(area) * proj;
            GeometryUtility.CalculateFrustumPlanes(cropProj * view, cropPlanes);

            // Uses the uncropped view-projection, because the window rectangles it compares
            // against are in full-screen viewport units.
            MarkOccluders(proj * view);

            RenderTexture oldActive = RenderTexture.active;
            cbPasses.Clear();
            // At most one hull-mask bake a frame, tried before any pass is recorded.
            BakeNextMask();
            int probesThisFrame = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                for (int j = 0; j < groups[i].members.Count; j++)
                {
                    PartPortal pp = groups[i].members[j];
                    pp.probe = Probes.Get(pp);
                    // Bakes at most one missing probe a frame, recorded into cbPasses ahead of the
                    // hull pass. Every member's probe is still fetched, because DrawHulls reads
                    // p.probe.
                    if (!pp.probe.baked && probesThisFrame < 1)
                    {
                        if (Probes.Bake(cbPasses, pp, pp.probe, matProbe))
                        {
                            probesThisFrame++;
                            probesBakedTotal++;
                        }
                    }
                }
            }
            hullTargets[0] = idRT;
            hullTargets[1] = surfaceRT;
            // Hull id and glass surface are written together as two targets sharing idRT's depth
            // buffer.
            cbPasses.SetRenderTarget(hullTargets, idRT.depthBuffer);
            cbPasses.ClearRenderTarget(true, true, Color.clear);

            // Hulls are drawn with the camera's own matrices at full target size. The scissor, not
            // the projection, limits them to the window area.
            cbPasses.SetViewProjectionMatrices(view, proj);
            cbPasses.SetGlobalVector("_RW_CamPos", main.transform.position);
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            cbPasses.SetGlobalVector("_RW_SunDir", sun != null ? -sun.transform.forward : Vector3.up);
            cbPasses.SetGlobalFloat("_RW_Smoothness", RWSettings.glassSmoothness);
            cbPasses.SetGlobalFloat("_RW_DirtScale", RWSettings.glassDirtScale);
            cbPasses.SetGlobalFloat("_RW_OpenFraction", RWSettings.probeOpenFraction);
            cbPasses.SetGlobalFloat("_RW_WallMargin", RWSettings.probeWallMargin);
            cbPasses.SetGlobalFloat(PID_Behind, 0);
            // Pixel rectangle of the padded area, rounded outwards. For example, 0.245–0.5 of an
            // 800 px target gives 196 to 400.
            Rect pixelArea = new Rect(
                Mathf.Floor(area.xMin * rtW), Mathf.Floor(area.yMin * rtH),
                0f, 0f);
            pixelArea.xMax = Mathf.Ceil(area.xMax * rtW);
            pixelArea.yMax = Mathf.Ceil(area.yMax * rtH);
            // Scissoring is used only when it saves pixels, and never in debug mode, where the
            // composite covers the whole screen.
            bool scissor = RWSettings.scissorPasses
                && RWSettings.debugMode == 0
                && (pixelArea.width < rtW || pixelArea.height < rtH);
            if (scissor)
                cbPasses.EnableScissorRect(pixelArea);
            DrawHulls(cropPlanes);
            if (scissor)
                cbPasses.DisableScissorRect();

            // A second hull pass into behindRT. The shader gets the front layer, its texel size
            // and a 0.05 offset so it can compare each fragment with what the first pass kept.
            behindDrawn = RWSettings.seeThroughWindows && behindRT != null;
            if (behindDrawn)
            {
                cbPasses.SetRenderTarget(behindRT);
                cbPasses.ClearRenderTarget(true, true, Color.clear);
                cbPasses.SetGlobalFloat(PID_Behind, 1);
                cbPasses.SetGlobalTexture(PID_FrontLayer, idRT);
                cbPasses.SetGlobalVector(PID_LayerSize, new Vector4(1f / rtW, 1f / rtH, 0, 0));
                cbPasses.SetGlobalFloat(PID_BehindEps, 0.05f);
                if (scissor)
                    cbPasses.EnableScissorRect(pixelArea);
                DrawHulls(cropPlanes);
                if (scissor)
                    cbPasses.DisableScissorRect();
                cbPasses.SetGlobalFloat(PID_Behind, 0);
            }

            cbPasses.SetRenderTarget(frontRT);
            cbPasses.ClearRenderTarget(true, true, Color.clear);
            if (scissor)
                cbPasses.EnableScissorRect(pixelArea);
            for (int gi = 0; gi < groups.Count; gi++)
            {
                PortalGroup grp = groups[gi];
                // Moves world space into this group's interior space. The group's shells then
                // appear where its windows are on screen.
                Matrix4x4 groupView = view * grp.map.InverseMatrix;
                cbPasses.SetViewProjectionMatrices(groupView, proj);
                GeometryUtility.CalculateFrustumPlanes(cropProj * groupView, groupPlanes);
                for (int i = 0; i < grp.members.Count; i++)
                {
                    PartPortal pp = grp.members[i];
                    cbPasses.SetGlobalFloat(PID_PartId, pp.frameId);
                    // Each shell draws with its own frameId set. Disabled shell renderers are
                    // still drawn when the part's stock interior is hidden.
                    DrawList(pp.interiorShell, matCullBack, pp.StockHidden);
                }
            }
            if (scissor)
                cbPasses.DisableScissorRect();

            // Must follow the behind pass, since hole parts are chosen only when behindDrawn is
            // set.
            PickHoleParts();
            // Only the composite material uses scene depth. The cover and sky-fix materials get
            // the same parameters without it.
            SetCompositeParams(matComposite, sun, true);
            if (matCover != null)
                SetCompositeParams(matCover, sun, false);

            // The sky-fix material is used only when the current composite buffer was built with
            // the sky path for deferred rendering.
            bool lateSky = builtSky && builtDeferred && RWSettings.seeThroughWindows && matFix != null;
            if (lateSky)
                SetCompositeParams(matFix, sun, false);

            Lap(PhCommands);

            // Runs every pass recorded above now, before interior colour is rendered.
            Graphics.ExecuteCommandBuffer(cbPasses);
            Lap(PhSubmit);

            RenderInteriorColour();

            BindInterior(matComposite);
            BindInterior(matCover);
            if (lateSky)
                BindInterior(matFix);
            // The behind-depth capture runs only when there are cut-outs and the camera renders
            // deferred. Short-circuiting keeps it from running otherwise.
            bool behindCut = lateSky && holeParts.Count > 0
                && main.actualRenderingPath == RenderingPath.DeferredShading
                && RenderBehindDepth();
            if (matFix != null)
                matFix.SetFloat("_RW_UseBehindDepth", behindCut ? 1f : 0f);

            Lap(PhOther);
            RenderTexture.active = oldActive;

            // Enabled last, after the behind-depth capture that must not see the quads.
            // OnPostRenderAny switches them off again.
            EnableCovers();

            lastGroupCount = groups.Count;
            return true;
        }

        /// <summary>
        /// Picks up to seeThroughHoleParts of the nearest drawn parts for cut-out quads. For
        /// example, distances 3, 8, 1, 12 and 5 with a limit of 3 keep 1, 3 and 5, then reverse
        /// them to 5, 3, 1.
        /// </summary>
        private void PickHoleParts()
        {
            for (int i = 0; i < holeIds.Length; i++)
                holeIds[i] = 0f;
            holeParts.Clear();
            // No cut-outs unless a behind layer exists, and none from an IVA view or from inside
            // an interior.
            if (!behindDrawn || matCover == null || ivaView || insideId > 0)
                return;
            for (int gi = 0; gi < groups.Count; gi++)
            {
                for (int i = 0; i < groups[gi].members.Count; i++)
                {
                    PartPortal pp = groups[gi].members[i];
                    if (pp.frameId > 0 && pp.frameId < MaxIds && pp.part != null)
                        holeParts.Add(pp);
                }
            }
            holeParts.Sort((a, b) => a.distance.CompareTo(b.distance));
            if (holeParts.Count > RWSettings.seeThroughHoleParts)
                holeParts.RemoveRange(RWSettings.seeThroughHoleParts, holeParts.Count - RWSettings.seeThroughHoleParts);
            holeParts.Reverse(); // Far first: nearer quads overdraw them.
            for (int i = 0; i < holeParts.Count; i++)
                holeIds[holeParts[i].frameId] = 1f;
        }

        /// <summary>
        /// Places one quad per hole part and raises that part's opaque exterior and overlay
        /// renderers to sort just after it. Transparent exterior renderers keep their order.
        /// </summary>
        private void EnableCovers()
        {
            if (holeParts.Count == 0 || matCover == null)
                return;
            if (coverMesh == null)
            {
                coverMesh = new Mesh { name = "RW cut-out quad" };
                // A unit quad from 0 to 1. Where it lands on screen comes from the shader
                // parameters set below.
                coverMesh.vertices = new[] {
                    new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f),
                    new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f) };
                coverMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
                // Re-anchored to the camera every frame: the culler must never throw a corner out of the near plane.
                coverMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            }
            Vector3 camPos = main.transform.position;
            matCover.SetFloat("_RW_CoverEps", 0.02f);
            matCover.SetVector("_RW_CoverCam", new Vector4(camPos.x, camPos.y, camPos.z,
                main.pixelWidth));
            reorderSeen.Clear();
            for (int c = 0; c < holeParts.Count; c++)
            {
                PartPortal pp = holeParts[c];
                MeshRenderer cr = Cover(c);
                // Each quad sits at the camera position. This keeps the culler's test, with the
                // huge bounds, from ever dropping it.
                cr.transform.position = camPos;
                cr.sortingOrder = CoverOrderBase + 2 * c;
                coverBlock.SetFloat("_RW_CoverId", pp.frameId);
                // The part's screen rectangle padded the same way as the window crop.
                coverBlock.SetVector("_RW_CoverRect", PadRect(pp.screenArea));
                cr.SetPropertyBlock(coverBlock);
                cr.enabled = true;
                for (int i = 0; i < pp.exterior.Count; i++)
                {
                    Renderer r = pp.exterior[i].r;
                    if (r == null || !reorderSeen.Add(r))
                        continue;
                    if (AnyTransparent(r))
                        continue;
                    reordered.Add(r);
                    reorderedWas.Add(r.sortingOrder);
                    r.sortingOrder = CoverOrderBase + 2 * c + 1;
                }
                for (int i = 0; i < pp.overlays.Count; i++)
                {
                    Renderer r = pp.overlays[i];
                    if (r == null || !reorderSeen.Add(r))
                        continue;
                    reordered.Add(r);
                    reorderedWas.Add(r.sortingOrder);
                    r.sortingOrder = CoverOrderBase + 2 * c + 1;
                }
            }
            coversActive = true;
            holeFrames++;
            decalStandIns.Show(reorderSeen, CoverOrderBase);
        }

        /// <summary>
        /// Pads a viewport rectangle by the feather slack and returns it as (xMin, yMin, xMax,
        /// yMax). For example, feather 1 gives 4 px, or about 0.0021 of a 1920 px width.
        /// </summary>
        private Vector4 PadRect(Rect r)
        {
            float slack = 2f * Mathf.Max(1f, RWSettings.feather) + 2f;
            float sx = slack / Mathf.Max(1, main.pixelWidth);
            float sy = slack / Mathf.Max(1, main.pixelHeight);
            return new Vector4(
                Mathf.Clamp01(r.xMin - sx), Mathf.Clamp01(r.yMin - sy),
                Mathf.Clamp01(r.xMax + sx), Mathf.Clamp01(r.yMax + sy));
        }

        /// <summary>
        /// Grows the pool up to index i and returns that cover. New quads start disabled and use
        /// coverMesh, which EnableCovers creates before any call.
        /// </summary>
        private MeshRenderer Cover(int i)
        {
            while (covers.Count <= i)
            {
                GameObject go = new GameObject("RealWindows Cut-out " + covers.Count) { layer = 0 };
                go.AddComponent<MeshFilter>().sharedMesh = coverMesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = matCover;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                r.allowOcclusionWhenDynamic = false;
                r.enabled = false;
                covers.Add(r);
            }
            return covers[i];
        }

        /// <summary>
        /// True when any shared material counts as transparent by PartPortal.IsTransparent. Empty
        /// slots are ignored.
        /// </summary>
        private static bool AnyTransparent(Renderer r)
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && PartPortal.IsTransparent(mats[i]))
                    return true;
            }
            return false;
        }

        private void DisableCovers()
        {
            if (!coversActive)
                return;
            decalStandIns.Hide();
            for (int i = 0; i < covers.Count; i++)
            {
                if (covers[i] != null)
                    covers[i].enabled = false;
            }
            for (int i = 0; i < reordered.Count; i++)
            {
                if (reordered[i] != null)
                    reordered[i].sortingOrder = reorderedWas[i];
            }
            reordered.Clear();
            reorderedWas.Clear();
            coversActive = false;
        }

        private void OnPostRenderAny(Camera cam)
        {
            if (cam == main)
                DisableCovers(); // The quad never leaks into any camera rendering after the main scene.
        }

        /// <summary>
        /// Sets every parameter the composite shaders read, mostly from settings and this frame's
        /// targets. Call it after BuildGroups and after the passes are recorded, since it reads
        /// frame ids, hole ids and behindDrawn.
        /// </summary>
        private void SetCompositeParams(Material mat, Light sun, bool sceneDepth)
        {
            mat.SetTexture("_RW_IdTex", idRT);
            mat.SetTexture("_RW_SurfaceTex", surfaceRT);
            Color sunColor = sun != null
                ? sun.color * sun.intensity
                : Color.white;
            mat.SetColor("_RW_SunColor", sunColor * RWSettings.glassSpecular);
            mat.SetFloat("_RW_Reflection", RWSettings.glassReflection);
            mat.SetFloat("_RW_Dirt", RWSettings.glassDirt);
            mat.SetTexture("_RW_FrontTex", frontRT);
            // When behindRT is missing, idRT stands in so the sampler is never left unbound.
            mat.SetTexture("_RW_BehindTex", behindRT != null ? behindRT : idRT);
            mat.SetFloat("_RW_SeeThrough", behindDrawn ? 1f : 0f);
            mat.SetFloat("_RW_HullEps", RWSettings.hullEpsilon);
            mat.SetFloat("_RW_SceneEps", RWSettings.sceneDepthEpsilon);
            mat.SetFloat("_RW_UseSceneDepth", sceneDepth && RWSettings.useSceneDepth ? 1f : 0f);
            mat.SetFloat("_RW_Transmission", RWSettings.transmission);
            mat.SetColor("_RW_Tint", RWSettings.glassTint);
            mat.SetFloat("_RW_Feather", RWSettings.feather);
            mat.SetFloat("_RW_Debug", RWSettings.debugMode);
            mat.SetFloat("_RW_FlipY", RWSettings.flipY);
            mat.SetFloat("_RW_InsideId", insideId);
            // In debug or inside views the composite covers the full screen. Otherwise it covers
            // only the padded window union.
            mat.SetVector(PID_DrawRect, RWSettings.debugMode > 0 || insideId > 0
                ? new Vector4(0f, 0f, 1f, 1f)
                : new Vector4(windowRect.xMin, windowRect.yMin, windowRect.xMax, windowRect.yMax));
            for (int i = 0; i < MaxIds; i++)
                idGroup[i] = -1f;
            for (int gi = 0; gi < groups.Count; gi++)
            {
                for (int i = 0; i < groups[gi].members.Count; i++)
                {
                    int id = groups[gi].members[i].frameId;
                    if (id > 0 && id < MaxIds)
                        idGroup[id] = gi;
                }
            }
            mat.SetFloatArray("_RW_IdGroup", idGroup);
            mat.SetFloat("_RW_SeeNeighbours", RWSettings.seeIntoNeighbours ? 1f : 0f);
            mat.SetFloatArray("_RW_HoleIds", holeIds);
            // Interior depth is offered only on the cached path, where the static and kerbal depth
            // targets exist.
            bool hasDepth = RWSettings.interiorRefresh >= 0f
                && staticColorRT != null && staticDepthRT != null && dynDepthRT != null;
            mat.SetFloat("_RW_HasInteriorDepth", hasDepth ? 1f : 0f);
        }

        private static readonly int PID_PartId = Shader.PropertyToID("_RW_PartId");
        private static readonly int PID_Cull = Shader.PropertyToID("_RW_Cull");
        private static readonly int PID_HasProbe = Shader.PropertyToID("_RW_HasProbe");
        private static readonly int PID_ProbeTex = Shader.PropertyToID("_RW_ProbeTex");
        private static readonly int PID_WorldToProbe = Shader.PropertyToID("_RW_WorldToProbe");
        private static readonly int PID_Sources = Shader.PropertyToID("_RW_Sources");
        private static readonly int PID_SourceCount = Shader.PropertyToID("_RW_SourceCount");
        private static readonly int PID_MaskMode = Shader.PropertyToID("_RW_MaskMode");
        private static readonly int PID_MaskTex = Shader.PropertyToID("_RW_MaskTex");
        private static readonly int PID_Behind = Shader.PropertyToID("_RW_Behind");
        private static readonly int PID_FrontLayer = Shader.PropertyToID("_RW_FrontLayer");
        private static readonly int PID_LayerSize = Shader.PropertyToID("_RW_LayerSize");
        private static readonly int PID_BehindEps = Shader.PropertyToID("_RW_BehindEps");
        private static readonly int PID_DrawRect = Shader.PropertyToID("_RW_DrawRect");

        /// <summary>
        /// Tries one mask bake for a member whose probe finished in an earlier frame, and stops at
        /// the first success.
        /// </summary>
        private void BakeNextMask()
        {
            for (int gi = 0; gi < groups.Count; gi++)
            {
                for (int i = 0; i < groups[gi].members.Count; i++)
                {
                    PartPortal pp = groups[gi].members[i];
                    ProbeData p = Probes.Get(pp);
                    if (p.baked && p.bakedFrame < Time.frameCount && HullMasks.BakeNext(pp, p, matHull))
                        return; // One per frame: the rest land on the next.
                }
            }
        }

        /// <summary>
        /// Adds a neighbouring part as context for one group when it is on the same vessel, not
        /// drawn as a member itself and usable. A part already claimed by an earlier group this
        /// frame is skipped.
        /// </summary>
        private void AddNeighbour(Part n, int g, PortalGroup grp)
        {
            PartPortal pp;
            if (n == null || n.vessel != grp.vessel || !byPart.TryGetValue(n, out pp))
                return;
            if (pp.frameId > 0 || !pp.InteriorUsable || contextClaimed.Contains(pp))
                return;
            context.Add(pp);
            contextClaimed.Add(pp);
        }

        /// <summary>
        /// Forces off depth masks and interior glass as the settings ask, recording each in
        /// masksHidden for RenderGroups to undo.
        /// </summary>
        private void HideMasks(PartPortal p)
        {
            if (RWSettings.hideDepthMasks)
                HideAll(p.depthMaskRenderers);
            if (RWSettings.hideInteriorGlass)
                HideAll(p.glassRenderers);
        }

        private void HideAll(List<Renderer> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r = list[i];
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    masksHidden.Add(r);
                }
            }
        }

        /// <summary>
        /// Temporarily enables renderers of an interior whose stock renderers are hidden. The
        /// kerbal pass on a still part takes only its kerbals, and otherwise the prop and
        /// instrument settings pick the list.
        /// </summary>
        private void FlipOn(PartPortal p, ColourPass pass, bool props)
        {
            if (!p.StockHidden)
                return;
            List<Renderer> list = pass == ColourPass.Kerbals && !p.Moving
                ? p.kerbalRenderers
                : (!props ? p.nonPropRenderers
                          : (RWSettings.drawInstruments ? p.interiorRenderers : p.nonInstrumentRenderers));
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r = list[i];
                if (r != null && !r.enabled)
                {
                    r.enabled = true;
                    flippedEnabled.Add(r);
                }
            }
        }

        /// <summary>
        /// Records shell draws for one interior. Inactive objects are skipped, and disabled
        /// renderers are drawn only when the stock interior is hidden. Enabled ones must pass the
        /// group frustum, while disabled ones skip that test.
        /// </summary>
        private void DrawList(List<DrawItem> list, Material mat, bool stockHidden)
        {
            for (int i = 0; i < list.Count; i++)
            {
                DrawItem it = list[i];
                Renderer r = it.r;
                if (r == null || !r.gameObject.activeInHierarchy)
                    continue;
                if (!r.enabled && !stockHidden)
                    continue;
                if (r.enabled && !GeometryUtility.TestPlanesAABB(groupPlanes, r.bounds))
                    continue;
                cbPasses.DrawRenderer(r, mat, it.sub, 0);
            }
        }

        /// <summary>
        /// Builds a matrix that scales and shifts clip x and y so the given viewport rectangle
        /// fills −1 to 1. For x 0.5–1: sx = 2 and c = 0.5, so viewport 0.5 (clip 0) maps to −1 and
        /// viewport 1 maps to 1.
        /// </summary>
        private static Matrix4x4 Crop(Rect r)
        {
            float sx = 1f / Mathf.Max(r.width, 0.0001f), sy = 1f / Mathf.Max(r.height, 0.0001f);
            float c = r.xMin + r.xMax - 1f, d = r.yMin + r.yMax - 1f;
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = sx; m.m03 = -c * sx;
            m.m11 = sy; m.m13 = -d * sy;
            return m;
        }

        /// <summary>
        /// Projects the eight box corners to viewport space. It returns false when the box is
        /// outside the frustum or smaller than minWindowPixels on its longer side, and keeps the
        /// full screen when any corner is at or behind the near plane.
        /// </summary>
        private bool ScreenArea(Bounds b, out Rect area)
        {
            area = new Rect(0f, 0f, 1f, 1f);
            if (!GeometryUtility.TestPlanesAABB(planes, b))
                return false;
            Vector3 c = b.center, e = b.extents;
            float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                Vector3 v = main.WorldToViewportPoint(corner);
                if (v.z <= main.nearClipPlane)
                    return true; // Behind or straddling the plane: collapse would lose a vertex. Stay safe.
                minX = Mathf.Min(minX, v.x); minY = Mathf.Min(minY, v.y);
                maxX = Mathf.Max(maxX, v.x); maxY = Mathf.Max(maxY, v.y);
            }
            area = Rect.MinMaxRect(Mathf.Clamp01(minX), Mathf.Clamp01(minY),
                Mathf.Clamp01(maxX), Mathf.Clamp01(maxY));
            return Mathf.Max((maxX - minX) * main.pixelWidth, (maxY - minY) * main.pixelHeight) >= RWSettings.minWindowPixels
                && area.width > 0 && area.height > 0;
        }

        /// <summary>
        /// First interior whose shell contains the camera. There is none in IVA view or when
        /// showInteriorWhenInside is off.
        /// </summary>
        private PartPortal FindCameraInside()
        {
            if (!RWSettings.showInteriorWhenInside || ivaView)
                return null;
            for (int i = 0; i < interiors.Count; i++)
            {
                if (CameraIn(interiors[i]))
                    return interiors[i];
            }
            return null;
        }

        /// <summary>
        /// Maps the camera into the part's interior space with its live map and tests it against
        /// the shell bounds shrunk by 0.1 in size. Only parts within 15 units are tested.
        /// </summary>
        private bool CameraIn(PartPortal p)
        {
            if (p.part == null || !p.InteriorUsable || !p.haveShellBounds || p.distance > 15f)
                return false;
            RigidMap m = p.LiveMap();
            Vector3 v = p.model.transform.InverseTransformPoint(m.Apply(main.transform.position));
            Bounds b = p.shellLocalBounds;
            b.Expand(-0.1f);
            return b.Contains(v); // Inside the volume, not merely inside its view cone.
        }

        /// <summary>
        /// Returns last frame's groups to the pool, then numbers each interior that passes the
        /// usable, IVA and window tests from 1, in list order. Each numbered interior joins the
        /// first group on its vessel whose map agrees within tolerance, or starts a new one.
        /// </summary>
        private void BuildGroups()
        {
            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].members.Clear();
                groupPool.Push(groups[i]);
            }
            groups.Clear();
            int nextId = 0;
            lastInteriorCount = 0;
            lastCulled = 0;
            bool first = false;
            insidePart = FindCameraInside();
            for (int i = 0; i < interiors.Count; i++)
            {
                PartPortal p = interiors[i];
                if (p.part == null || p.part.vessel == null || !p.InteriorUsable)
                    continue;
                // In IVA view, the part being viewed and any part around the camera are left out
                // and counted as culled.
                if (ivaView && (p.part == ivaPart || CameraIn(p)))
                {
                    lastCulled++;
                    continue;
                }
                Rect area = new Rect(0f, 0f, 1f, 1f);
                // The interior around the camera keeps the full-screen area and skips the window
                // tests.
                if (p != insidePart)
                {
                    if (!p.MayHaveWindows || !p.WindowBounds(out Bounds b) || !ScreenArea(b, out area))
                    {
                        lastCulled++;
                        continue;
                    }
                }
                if (!first)
                {
                    windowRect = area;
                    first = true;
                }
                else
                {
                    windowRect = Rect.MinMaxRect(
                        Mathf.Min(windowRect.xMin, area.xMin), Mathf.Min(windowRect.yMin, area.yMin),
                        Mathf.Max(windowRect.xMax, area.xMax), Mathf.Max(windowRect.yMax, area.yMax));
                }
                p.screenArea = area;
                // Detail follows the window's larger on-screen side in pixels. The interior around
                // the camera gets the maximum.
                p.UpdateDetail(p == insidePart
                    ? float.MaxValue
                    : Mathf.Max(area.width * main.pixelWidth, area.height * main.pixelHeight));
                p.map = p.LiveMap();
                p.frameId = ++nextId;
                lastInteriorCount++;
                PortalGroup grp = null;
                for (int j = 0; j < groups.Count; j++)
                {
                    PortalGroup g = groups[j];
                    if (g.vessel != p.part.vessel)
                        continue;
                    Alignment.Disagreement(g.map, p.map, p.part.transform.position,
                        out float posErr, out float angErr);
                    if (posErr <= RWSettings.groupPositionTolerance
                        && angErr <= RWSettings.groupAngleTolerance)
                    {
                        grp = g;
                        break;
                    }
                }
                if (grp == null)
                {
                    grp = groupPool.Count > 0 ? groupPool.Pop() : new PortalGroup();
                    grp.map = p.map;
                    grp.vessel = p.part.vessel;
                    groups.Add(grp);
                }
                grp.members.Add(p);
                // The index into groups is stored, which RenderGroups and idGroup compare against.
                p.group = groups.IndexOf(grp);
            }
        }

        /// <summary>
        /// The static cache needs texture copies for the kerbal pass and a depth texture format.
        /// </summary>
        private static bool SplitSupported
        {
            get
            {
                return SystemInfo.copyTextureSupport != CopyTextureSupport.None
                    && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth);
            }
        }

        /// <summary>
        /// Matches intCam to the main camera's lens, crop and rect, then renders interior colour
        /// either as cached cabin plus crew pass or in one pass. Afterwards it puts back shadows,
        /// the IVA sun and each interior's parked visibility.
        /// </summary>
        private void RenderInteriorColour()
        {
            intCam.allowHDR = main.allowHDR;
            intCam.nearClipPlane = main.nearClipPlane;
            intCam.farClipPlane = main.farClipPlane;
            intCam.fieldOfView = main.fieldOfView;
            intCam.aspect = main.aspect;
            intCam.rect = windowRect;
            intCam.projectionMatrix = cropProj;

            ShadowQuality savedShadows = QualitySettings.shadows;
            // Stored in the field as well, so OnPreCullAny's finally restores quality if a render
            // throws.
            shadowsGame = savedShadows;
            if (!RWSettings.interiorShadows)
                QualitySettings.shadows = ShadowQuality.Disable;
            if (ivaSun == null && RWSettings.aimIvaSunPerGroup)
                ivaSun = UnityEngine.Object.FindObjectOfType<IVASun>();
            Quaternion savedSun = ivaSun != null ? ivaSun.transform.rotation : Quaternion.identity;
            byPart.Clear();
            for (int i = 0; i < allInteriors.Count; i++)
            {
                if (allInteriors[i].part != null)
                    byPart[allInteriors[i].part] = allInteriors[i];
            }
            float now = Time.unscaledTime;
            int frame = Time.frameCount;
            for (int i = 0; i < allInteriors.Count; i++)
            {
                // Moving parts update every frame, others every fourth frame, staggered by index.
                // At frame 100, index 0 updates (100 & 3 = 0) and index 1 does not.
                if (allInteriors[i].Moving || ((frame + i) & 3) == 0)
                    allInteriors[i].UpdateMotion(now);
            }
            Lap(PhMotion);
            shadowDistanceGame = QualitySettings.shadowDistance;

            if (RWSettings.interiorRefresh >= 0f && staticColorRT != null && staticDepthRT != null
                && dynDepthRT != null)
            {
                if (StaticStale())
                {
                    // The cache is drawn over a wider area than the windows, so small camera moves
                    // stay inside staticRect and keep it valid.
                    float margin = Mathf.Max(0f, RWSettings.interiorCacheMargin);
                    Rect wide = Rect.MinMaxRect(
                        Mathf.Clamp01(windowRect.xMin - margin), Mathf.Clamp01(windowRect.yMin - margin),
                        Mathf.Clamp01(windowRect.xMax + margin), Mathf.Clamp01(windowRect.yMax + margin));
                    intCam.rect = wide;
                    intCam.projectionMatrix = Crop(wide) * fullProj;
                    RenderGroups(ColourPass.Static);
                    intCam.rect = windowRect;
                    intCam.projectionMatrix = cropProj;
                    RememberStaticView(wide);
                    staticRedraws++;
                }
                else
                    staticReuses++;
                Lap(PhCabin);
                if (NeedKerbalPass())
                {
                    // The kerbal pass starts from the cached cabin colour and depth, so crew are
                    // depth-tested against the cabin without redrawing it.
                    Graphics.CopyTexture(staticColorRT, colorRT);
                    Graphics.CopyTexture(staticDepthRT, dynDepthRT);
                    if (!RWSettings.kerbalShadows)
                        QualitySettings.shadows = ShadowQuality.Disable;
                    RenderGroups(ColourPass.Kerbals);
                    interiorTex = colorRT;
                    interiorDepthTex = dynDepthRT;
                }
                else
                {
                    interiorTex = staticColorRT;
                    interiorDepthTex = staticDepthRT;
                    kerbalSkips++;
                }
                Lap(PhCrew);
            }
            else
            {
                RenderGroups(ColourPass.All);
                interiorTex = colorRT;
                interiorDepthTex = dynDepthRT;
                Lap(PhCabin);
            }
            intCam.targetTexture = null;
            RestoreShadows();
            if (ivaSun != null)
                ivaSun.transform.rotation = savedSun;
            // RenderGroups leaves the last group's force-off states behind, so each interior
            // returns to its parking state.
            for (int i = 0; i < allInteriors.Count; i++)
                allInteriors[i].SetForceOff(allInteriors[i].parkedHidden);
        }

        /// <summary>
        /// For each group, shows only its members and context neighbours, switches renderers on or
        /// off for the pass, and poses intCam through the group's map. It then renders and undoes
        /// every temporary change. Only group 0 of a non-kerbal pass clears, so later groups and
        /// the crew pass layer on top.
        /// </summary>
        private void RenderGroups(ColourPass pass)
        {
            Transform camT = main.transform;
            Transform sunT = ivaSun != null ? ivaSun.sunT : null;
            switch (pass)
            {
                case ColourPass.All:
                    intCam.targetTexture = colorRT;
                    intCam.cullingMask = 1 << LayerInternal | 1 << LayerKerbals;
                    break;
                case ColourPass.Static:
                    intCam.SetTargetBuffers(staticColorRT.colorBuffer, staticDepthRT.depthBuffer);
                    intCam.cullingMask = 1 << LayerInternal | 1 << LayerKerbals;
                    break;
                default: // Kerbals only.
                    intCam.SetTargetBuffers(colorRT.colorBuffer, dynDepthRT.depthBuffer);
                    intCam.cullingMask = 1 << LayerKerbals;
                    break;
            }
            for (int g = 0; g < groups.Count; g++)
            {
                PortalGroup grp = groups[g];
                BuildContext(g);
                bool anyMoving = false;
                for (int i = 0; i < allInteriors.Count; i++)
                {
                    PartPortal p = allInteriors[i];
                    // Drawn when it is a member of this group or one of its context neighbours.
                    bool draw = (p.frameId > 0 && p.group == g) || context.Contains(p);
                    if (draw && p.Moving)
                    {
                        if (pass == ColourPass.Static)
                            draw = false; // Kept out of the cache, so it cannot smear along.
                        else
                            anyMoving = true;
                    }
                    p.SetForceOff(!draw);
                }
                staticHidden.Clear();
                // When anything is moving, the internal layer comes back. Every still part's
                // non-kerbal renderers are hidden, so only moving parts and crew repaint over the
                // copied cache.
                if (pass == ColourPass.Kerbals)
                {
                    intCam.cullingMask = anyMoving ? (1 << LayerInternal | 1 << LayerKerbals) : (1 << LayerKerbals);
                    if (anyMoving)
                    {
                        for (int i = 0; i < allInteriors.Count; i++)
                        {
                            PartPortal p = allInteriors[i];
                            if (p.Moving)
                                continue; // Only parts that really left their place redraw.
                            if (p.frameId > 0 && p.group == g || context.Contains(p))
                            {
                                for (int j = 0; j < p.nonKerbalRenderers.Count; j++)
                                {
                                    Renderer r = p.nonKerbalRenderers[j];
                                    if (r != null && !r.forceRenderingOff)
                                    {
                                        r.forceRenderingOff = true;
                                        staticHidden.Add(r);
                                    }
                                }
                            }
                        }
                    }
                }
                // Neighbours follow the group: props or crew on any member turn them on for
                // context too.
                bool grpProps = false, grpCrew = false;
                for (int i = 0; i < grp.members.Count; i++)
                {
                    grpProps |= grp.members[i].propsOn;
                    grpCrew |= grp.members[i].crewOn;
                }
                flippedEnabled.Clear();
                masksHidden.Clear();
                for (int i = 0; i < grp.members.Count; i++)
                {
                    FlipOn(grp.members[i], pass, grp.members[i].propsOn);
                    HideMasks(grp.members[i]);
                }
                foreach (PartPortal nb in context)
                {
                    FlipOn(nb, pass, grpProps);
                    HideMasks(nb);
                }
                for (int i = 0; i < grp.members.Count; i++)
                    ApplyDetail(grp.members[i], grp.members[i].propsOn, grp.members[i].crewOn, pass);
                foreach (PartPortal nb in context)
                    ApplyDetail(nb, grpProps, grpCrew, pass);
                // The camera pose goes through the group's map, so the interior is seen from where
                // its windows are.
                intCam.transform.SetPositionAndRotation(grp.map.Apply(camT.position), grp.map.Apply(camT.rotation));
                intCam.clearFlags = (g == 0 && pass != ColourPass.Kerbals)
                    ? CameraClearFlags.SolidColor
                    : CameraClearFlags.Nothing;
                // The IVA sun is turned the same way so interior lighting matches the exterior.
                if (ivaSun != null && sunT != null)
                    ivaSun.transform.rotation = grp.map.Apply(sunT.rotation);
                if (QualitySettings.shadows != ShadowQuality.Disable)
                    FitShadows(grp, camT);
                // Outside hooks are told around each non-static render with the parts shown in it.
                bool apiHooked = pass != ColourPass.Static && RealWindowsApi.HasSubscribers;
                if (apiHooked)
                {
                    apiParts.Clear();
                    for (int i = 0; i < grp.members.Count; i++)
                        apiParts.Add(grp.members[i].part);
                    foreach (PartPortal nb in context)
                        apiParts.Add(nb.part);
                    RealWindowsApi.Fire(true, apiParts);
                }
                if (pass == ColourPass.Static && diagAt >= 0f && Time.unscaledTime >= diagAt)
                    LogDrawState(g, grp);
                intCam.Render();
                if (apiHooked)
                    RealWindowsApi.Fire(false, apiParts);
                foreach (Renderer r in flippedEnabled)
                {
                    if (r != null)
                        r.enabled = false;
                }
                foreach (Renderer r in masksHidden)
                {
                    if (r != null)
                        r.forceRenderingOff = false;
                }
                foreach (Renderer r in staticHidden)
                {
                    if (r != null)
                        r.forceRenderingOff = false;
                }
                staticHidden.Clear();
            }
        }

        /// <summary>
        /// Puts back any saved shadow quality and distance and clears the saved values, so a second
        /// call changes nothing.
        /// </summary>
        private void RestoreShadows()
        {
            if (shadowsGame.HasValue)
                QualitySettings.shadows = shadowsGame.Value;
            shadowsGame = null;
            if (shadowDistanceGame > 0f)
                QualitySettings.shadowDistance = shadowDistanceGame;
            shadowDistanceGame = -1f;
        }

        /// <summary>
        /// Shrinks the shadow distance to just cover the group's shells from the mapped camera,
        /// capped at the game's value. For example, a reach of 10 gives max(5, 11.5) = 11.5.
        /// </summary>
        private void FitShadows(PortalGroup grp, Transform camT)
        {
            if (!RWSettings.fitInteriorShadows || shadowDistanceGame <= 0f)
                return;
            Vector3 camPos = grp.map.Apply(camT.position);
            float reach = 0f;
            for (int i = 0; i < grp.members.Count; i++)
                reach = Mathf.Max(reach, ReachOf(grp.members[i], camPos));
            foreach (PartPortal q in context)
                reach = Mathf.Max(reach, ReachOf(q, camPos));
            if (reach <= 0f)
                return;
            QualitySettings.shadowDistance = Mathf.Min(shadowDistanceGame, Mathf.Max(5f, reach * 1.05f + 1f));
        }

        /// <summary>
        /// Distance from the camera to the shell centre plus the shell radius. It is 0 when no
        /// shell bounds are known, and FitShadows then ignores the part.
        /// </summary>
        private static float ReachOf(PartPortal q, Vector3 cam)
        {
            if (q.model == null || !q.haveShellBounds)
                return 0f;
            return (q.model.transform.TransformPoint(q.shellCenterLocal) - cam).magnitude + q.shellRadius;
        }

        /// <summary>
        /// Logs camera settings, quality settings and every member's and neighbour's draw state for
        /// one group.
        /// </summary>
        private void LogDrawState(int g, PortalGroup grp)
        {
            if (g == groups.Count - 1)
                diagAt = -1f; // One report, not one per group.
            RWLog.Info("draw state, group {0}: camera path {1} (actual {2}), mask 0x{3:X}, rect {4}, near {5:F3} far {6:F0}, shadows {7} dist {8:F1}",
                g, intCam.renderingPath, intCam.actualRenderingPath, intCam.cullingMask, intCam.rect,
                intCam.nearClipPlane, intCam.farClipPlane, QualitySettings.shadows, QualitySettings.shadowDistance);
            for (int i = 0; i < grp.members.Count; i++)
                RWLog.Info("draw state member {0}", grp.members[i].DrawState());
            foreach (PartPortal p in context)
                RWLog.Info("draw state neighbour {0}", p.DrawState());
        }

        /// <summary>
        /// Hides renderers for one interior according to the pass. The crew pass hides a still
        /// part's other kerbal-layer renderers. Otherwise, props are hidden when off and
        /// instruments when the setting is off. Crew are kept out of the static cache and out of a
        /// crew pass that has crew off.
        /// </summary>
        private void ApplyDetail(PartPortal q, bool props, bool crew, ColourPass pass)
        {
            if (pass == ColourPass.Kerbals && !q.Moving)
                HideAll(q.kerbalLayerOthers);
            else if (!props)
                HideAll(q.propRenderers);
            else if (!RWSettings.drawInstruments)
                HideAll(q.instrumentRenderers);
            if (pass == ColourPass.Static)
            {
                if (crew)
                    HideAll(q.kerbalRenderers); // Kept out of the cache; the kerbal pass draws them.
            }
            else if (pass == ColourPass.Kerbals && !crew && !q.Moving)
                HideAll(q.kerbalRenderers);
        }

        /// <summary>
        /// Fills context with neighbours of group g. contextClaimed resets only at group 0, so
        /// callers must walk groups from 0 upward, as RenderGroups and NeedKerbalPass do.
        /// </summary>
        private void BuildContext(int g)
        {
            context.Clear();
            if (g == 0)
                contextClaimed.Clear();
            if (!RWSettings.renderNeighbours)
                return;
            PortalGroup grp = groups[g];
            for (int i = 0; i < grp.members.Count; i++)
            {
                Part part = grp.members[i].part;
                AddNeighbour(part.parent, g, grp);
                for (int j = 0; j < part.children.Count; j++)
                    AddNeighbour(part.children[j], g, grp);
                for (int j = 0; j < part.attachNodes.Count; j++)
                    AddNeighbour(part.attachNodes[j].attachedPart, g, grp);
            }
        }

        /// <summary>
        /// Reports whether anything needs repainting over the cache: outside hooks, crew shown in a
        /// member or neighbour, or a moving part.
        /// </summary>
        private bool NeedKerbalPass()
        {
            if (RealWindowsApi.HasSubscribers)
                return true; // A run painted into the cached picture would never repaint.
            for (int g = 0; g < groups.Count; g++)
            {
                List<PartPortal> members = groups[g].members;
                bool crew = false;
                for (int i = 0; i < members.Count; i++)
                {
                    crew |= members[i].crewOn;
                    if (members[i].HasKerbals && members[i].crewOn || members[i].Moving)
                        return true;
                }
                BuildContext(g);
                foreach (PartPortal q in context)
                {
                    if (q.HasKerbals && crew || q.Moving)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Binds this frame's interior colour, falling back to colorRT, and its depth when present.
        /// A null material is ignored.
        /// </summary>
        private void BindInterior(Material mat)
        {
            if (mat == null)
                return;
            mat.SetTexture("_RW_InteriorTex", interiorTex != null ? interiorTex : colorRT);
            if (interiorDepthTex != null)
                mat.SetTexture("_RW_InteriorDepth", interiorDepthTex);
        }

        /// <summary>
        /// Same test as StaticStaleWhy, counting the reason in redrawWhy when a redraw is due.
        /// </summary>
        private bool StaticStale()
        {
            bool stale = StaticStaleWhy(out Redraw why);
            if (stale)
                redrawWhy[(int)why]++;
            return stale;
        }

        /// <summary>
        /// Tests run in a fixed order, and why is set before each, so it names the first reason
        /// found. The set check comes before the view check, which guarantees staticPos has an
        /// entry for every group it indexes.
        /// </summary>
        private bool StaticStaleWhy(out Redraw why)
        {
            why = Redraw.Start;
            if (staticAt < 0f)
                return true;
            why = Redraw.Request;
            if (RealWindowsApi.TakeRedrawRequest())
                return true;
            why = Redraw.Refresh;
            if (RWSettings.interiorRefresh > 0f && Time.unscaledTime - staticAt >= RWSettings.interiorRefresh)
                return true;
            why = Redraw.Set;
            if (groups.Count != staticPos.Count || ViewHash() != staticHash)
                return true;
            why = Redraw.Area;
            // Half a texel of slack, so float noise in the projection cannot cost a redraw.
            float tx = 0.5f / Mathf.Max(1, rtW), ty = 0.5f / Mathf.Max(1, rtH);
            // Redraw when the window union leaves the cached area by more than half a texel. On a
            // 1600 px target that is 0.0003.
            if (windowRect.xMin < staticRect.xMin - tx || windowRect.yMin < staticRect.yMin - ty
                || windowRect.xMax > staticRect.xMax + tx || windowRect.yMax > staticRect.yMax + ty)
                return true;
            why = Redraw.Projection;
            Matrix4x4 pj = main.nonJitteredProjectionMatrix; // projectionMatrix moves with the TAA jitter every frame.
            for (int i = 0; i < 16; i++)
            {
                if (Mathf.Abs(pj[i] - staticProj[i]) > 1e-5f)
                    return true;
            }
            why = Redraw.View;
            // With a pixel budget, reprojection decides. Otherwise plain distance and angle limits
            // in host-relative space do.
            float px = RWSettings.interiorRedrawPixels, move = RWSettings.interiorRedrawMove;
            float turn = RWSettings.interiorRedrawTurn;
            for (int g = 0; g < groups.Count; g++)
            {
                CameraInGroup(g, out Vector3 pos, out Quaternion rot);
                if (px > 0f)
                {
                    if (ViewShiftPixels(g, pos, rot, pj) > px)
                        return true;
                }
                else
                {
                    if ((pos - staticPos[g]).sqrMagnitude > move * move)
                        return true;
                    if (Quaternion.Angle(rot, staticRot[g]) > turn)
                        return true;
                }
            }
            return false;
        }

        // Reprojects sample points of each member through both views and returns how far apart they ended up on screen, in pixels.
        private float ViewShiftPixels(int g, Vector3 pos, Quaternion rot, Matrix4x4 proj)
        {
            List<PartPortal> members = groups[g].members;
            Part host = members.Count > 0 ? members[0].part : null;
            if (host == null)
                return float.MaxValue;
            // Negates z so the pose matrices follow the camera-space convention of looking down
            // −z, as worldToCameraMatrix does.
            Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            Matrix4x4 now = proj * flip * Matrix4x4.TRS(pos, rot, Vector3.one).inverse;
            Matrix4x4 was = proj * flip * Matrix4x4.TRS(staticPos[g], staticRot[g], Vector3.one).inverse;
            // A clip-space difference of 2 spans the full screen, so half the pixel size converts
            // it. For example, 0.01 on a 1920 px width is 9.6 px.
            float halfW = 0.5f * Mathf.Max(1, main.pixelWidth), halfH = 0.5f * Mathf.Max(1, main.pixelHeight);
            Transform hostT = host.transform;
            float worst = 0f;
            for (int p = 0; p < members.Count; p++)
            {
                if (members[p].part == null)
                    continue;
                // Sample points are the member centre, the point of its box nearest the camera and
                // six axis points at the half size. All are in host-local space, matching the
                // host-relative poses.
                Vector3 mid = hostT.InverseTransformPoint(members[p].part.transform.position);
                float halfBox = Mathf.Max(0.5f, members[p].shellRadius);
                Vector3 reach = pos - mid;
                Vector3 near = reach.sqrMagnitude > halfBox * halfBox
                    ? mid + reach.normalized * halfBox : mid;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = c == 0 ? mid
                        : c == 1 ? near
                        : mid + halfBox * (c == 2 ? Vector3.right : c == 3 ? Vector3.left
                            : c == 4 ? Vector3.up : c == 5 ? Vector3.down
                            : c == 6 ? Vector3.forward : Vector3.back);
                    Vector4 a = now * new Vector4(corner.x, corner.y, corner.z, 1f);
                    Vector4 b = was * new Vector4(corner.x, corner.y, corner.z, 1f);
                    bool infrontA = a.w > 1e-3f, infrontB = b.w > 1e-3f;
                    if (!infrontA && !infrontB)
                        continue;
                    if (infrontA != infrontB)
                        return float.MaxValue; // Crossed the plane: every pixel scale is wrong for it.
                    float dx = (a.x / a.w - b.x / b.w) * halfW;
                    float dy = (a.y / a.w - b.y / b.w) * halfH;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > worst) worst = d;
                }
            }
            return worst;
        }

        /// <summary>
        /// Camera pose relative to the group's first member part, so motion of the whole vessel
        /// does not count as a view change.
        /// </summary>
        private void CameraInGroup(int g, out Vector3 pos, out Quaternion rot)
        {
            Transform camT = main.transform;
            Part host = groups[g].members.Count > 0 ? groups[g].members[0].part : null;
            if (host == null)
            {
                // No host to be relative to: fall back to world space measured in the current coordinates.
                pos = groups[g].map.Apply(camT.position);
                rot = groups[g].map.Apply(camT.rotation);
                return;
            }
            Transform h = host.transform;
            pos = h.InverseTransformPoint(camT.position);
            rot = Quaternion.Inverse(h.rotation) * camT.rotation;
        }

        /// <summary>
        /// Saves everything StaticStaleWhy compares against: time, drawn area, unjittered
        /// projection, hash and per-group poses.
        /// </summary>
        private void RememberStaticView(Rect drawn)
        {
            staticAt = Time.unscaledTime;
            staticRect = drawn;
            staticProj = main.nonJitteredProjectionMatrix;
            staticHash = ViewHash();
            staticPos.Clear();
            staticRot.Clear();
            for (int g = 0; g < groups.Count; g++)
            {
                CameraInGroup(g, out Vector3 pos, out Quaternion rot);
                staticPos.Add(pos);
                staticRot.Add(rot);
            }
        }

        /// <summary>
        /// Combines group layout, member models, props and crew flags, and every interior's model
        /// and moving flag into one number. Any change to these forces a cache redraw.
        /// </summary>
        private int ViewHash()
        {
            int h = 17;
            for (int g = 0; g < groups.Count; g++)
            {
                h = h * 31 + g;
                List<PartPortal> members = groups[g].members;
                for (int i = 0; i < members.Count; i++)
                    h = (h * 31 + (members[i].model != null ? members[i].model.GetInstanceID() : 0)) * 4
                        + (members[i].propsOn ? 1 : 0) + (members[i].crewOn ? 2 : 0);
            }
            for (int i = 0; i < allInteriors.Count; i++)
                h = h * 31 + (allInteriors[i].model != null ? allInteriors[i].model.GetInstanceID() : 0) * 2
                    + (allInteriors[i].Moving ? 1 : 0);
            return h;
        }

        /// <summary>
        /// Only sets a flag. The next OnPreCullAny runs CheckCamera.
        /// </summary>
        private void OnCameraChange(CameraManager.CameraMode mode)
        {
            cameraSwitched = true;
        }

        // Catches another mod re-targeting the camera, ejecting our buffers or turning the depth texture off.
        private void CheckCamera()
        {
            bool switched = cameraSwitched;
            cameraSwitched = false;
            nextCameraCheck = Time.unscaledTime + 2f;
            if (main == null)
                return;
            // Only a flag this class set is checked. If the camera's own mode never needed depth,
            // nothing was touched.
            bool depthReset = depthModeTouched && (main.depthTextureMode & DepthTextureMode.Depth) == 0;
            bool bufferGone = (compositeAttached && !HasBuffer(compositeCamera, compositeEvent, cbComposite))
                || (insideAttached && !HasBuffer(insideCamera, insideEvent, cbInside));
            if (switched || depthReset || bufferGone)
            {
                RWLog.Verbose("camera {0}: {1} rendering, depth texture {2}, HDR {3}, composite {4}",
                    CameraManager.Instance != null ? CameraManager.Instance.currentCameraMode.ToString() : "?",
                    main.actualRenderingPath, main.depthTextureMode, main.allowHDR,
                    !compositeAttached ? "detached" : bufferGone ? "removed by another mod" : "attached");
            }
            if (depthReset && !warnedDepth)
            {
                warnedDepth = true;
                RWLog.Warn("another mod cleared the flight camera's depth texture flag ({0} rendering); set again",
                    main.actualRenderingPath);
            }
            if (bufferGone && !warnedBuffer)
            {
                warnedBuffer = true;
                RWLog.Warn("another mod removed Real Windows' command buffer from the flight camera; added again");
            }
            // Detaching clears the attached flags, so the next Attach and AttachInside add the
            // buffers back to main.
            if (bufferGone)
            {
                Detach();
                DetachInside();
                DetachLate();
            }
            // The cache is dropped after a switch or lost buffer.
            if (switched || bufferGone)
                staticAt = -1f; // New target: what it showed is no longer the same picture.
        }

        /// <summary>
        /// Matches by name, so any buffer with the same name counts as ours.
        /// </summary>
        private static bool HasBuffer(Camera cam, CameraEvent evt, CommandBuffer cb)
        {
            if (cam == null)
                return false;
            CommandBuffer[] bufs = cam.GetCommandBuffers(evt);
            for (int i = 0; i < bufs.Length; i++)
            {
                if (bufs[i] != null && bufs[i].name == cb.name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records the camera's own mode the first time only, then turns the depth texture on
        /// whenever it is off.
        /// </summary>
        private void EnsureDepthMode()
        {
            if (!RWSettings.useSceneDepth || main == null)
                return;
            if (!depthModeTouched)
            {
                originalDepthMode = main.depthTextureMode;
                depthModeTouched = true;
            }
            if ((main.depthTextureMode & DepthTextureMode.Depth) == 0)
                main.depthTextureMode |= DepthTextureMode.Depth;
        }

        private bool SkyWanted(bool deferred)
        {
            return RWSettings.skyThroughCutOuts && RWSettings.seeThroughWindows && deferred && matFix != null;
        }

        /// <summary>
        /// Records the sky-fix draws first when wanted, once on the camera target and once with
        /// resolved depth bound, then the composite pass 0 fullscreen triangles. builtSky and
        /// builtDeferred save what this build assumed.
        /// </summary>
        private void BuildComposite(bool deferred)
        {
            builtSky = RWSettings.skyThroughCutOuts;
            builtDeferred = deferred;
            cbComposite.Clear();
            bool sky = SkyWanted(deferred);
            if (sky)
            {
                cbComposite.SetGlobalTexture("_CameraGBufferTexture2", BuiltinRenderTextureType.GBuffer2);
                cbComposite.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                cbComposite.DrawProcedural(Matrix4x4.identity, matFix, 2, MeshTopology.Triangles, 6);
                cbComposite.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, BuiltinRenderTextureType.ResolvedDepth);
                cbComposite.DrawProcedural(Matrix4x4.identity, matFix, 2, MeshTopology.Triangles, 6);
            }
            if (RWSettings.bindCameraTarget || sky)
                cbComposite.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            cbComposite.DrawProcedural(Matrix4x4.identity, matComposite, 0, MeshTopology.Triangles, 6);
            if (main != null)
                RWLog.Verbose("sky through cut-outs {0} ({1} rendering)", sky ? "on" : "off", main.actualRenderingPath);
        }

        /// <summary>
        /// Rebuilds the composite buffer when the sky option or rendering path changes. It also
        /// turns the late-glass buffer's draw on or off and tells the composite which route is
        /// active through _RW_LateGlass.
        /// </summary>
        private void UpdateSky()
        {
            if (main == null)
                return;
            bool deferred = main.actualRenderingPath == RenderingPath.DeferredShading;
            if (RWSettings.skyThroughCutOuts != builtSky || deferred != builtDeferred)
                BuildComposite(deferred);
            bool late = SkyWanted(deferred) && !suspended;
            matComposite.SetFloat("_RW_LateGlass", late ? 1f : 0f);
            if (late != builtLate)
            {
                builtLate = late;
                cbLate.Clear();
                if (late)
                {
                    cbLate.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    cbLate.DrawProcedural(Matrix4x4.identity, matComposite, 3, MeshTopology.Triangles, 6);
                }
            }
            if (buffersLogAt > 0f && Time.unscaledTime >= buffersLogAt && RWSettings.verboseLogging)
            {
                buffersLogAt = -1f;
                // The log itself waits for the main camera's next pre-render, where its buffers
                // are in place.
                buffersLogPending = true;
            }
        }

        /// <summary>
        /// Renders scene depth behind the cut-outs into a cropped region, with interior layers and
        /// the hole parts' exteriors left out. Callers must ensure holeParts is not empty. Returns
        /// false when the shader or targets are missing.
        /// </summary>
        private bool RenderBehindDepth()
        {
            if (ShaderBundle.BehindDepthShader == null)
                return false;
            int w = main.pixelWidth;
            int h = main.pixelHeight;
            if (behindDepthRT == null || behindDepthRT.width != w || behindDepthRT.height != h)
            {
                ReleaseBehind();
                // Full camera size, so viewport rectangles map onto them directly.
                behindDepthRT = new RenderTexture(w, h, 32, RenderTextureFormat.Depth) { name = "RW behind depth" };
                behindColorRT = new RenderTexture(w, h, 0, RenderTextureFormat.R8) { name = "RW behind colour (unused)" };
                if (!behindDepthRT.Create() || !behindColorRT.Create())
                {
                    if (!warnedBehind)
                    {
                        warnedBehind = true;
                        RWLog.Warn("depth-behind targets unavailable: through cut-outs, only open sky gets its depth back");
                    }
                    ReleaseBehind();
                    return false;
                }
            }
            if (behindCam == null)
            {
                GameObject go = new GameObject("DepthCamera");
                UnityEngine.Object.DontDestroyOnLoad(go);
                behindCam = go.AddComponent<Camera>();
                behindCam.enabled = false;
                behindCam.renderingPath = RenderingPath.Forward;
                behindCam.allowHDR = false;
                behindCam.allowMSAA = false;
                behindCam.useOcclusionCulling = false;
                behindCam.clearFlags = CameraClearFlags.SolidColor;
                behindCam.backgroundColor = Color.clear;
                behindCam.depthTextureMode = DepthTextureMode.None;
            }
            // Union of every hole rectangle, padded like the covers, so one cropped render covers
            // them all.
            Rect area = holeParts[0].screenArea;
            for (int i = 1; i < holeParts.Count; i++)
            {
                Rect r = holeParts[i].screenArea;
                area = Rect.MinMaxRect(Mathf.Min(area.xMin, r.xMin), Mathf.Min(area.yMin, r.yMin),
                    Mathf.Max(area.xMax, r.xMax), Mathf.Max(area.yMax, r.yMax));
            }
            Vector4 padded = PadRect(area);
            area = Rect.MinMaxRect(padded.x, padded.y, padded.z, padded.w);
            if (area.width <= 0f || area.height <= 0f)
                return false;
            Transform camT = main.transform;
            behindCam.transform.SetPositionAndRotation(camT.position, camT.rotation);
            behindCam.nearClipPlane = main.nearClipPlane;
            behindCam.farClipPlane = main.farClipPlane;
            behindCam.fieldOfView = main.fieldOfView;
            behindCam.aspect = main.aspect;
            // Main camera's layers without the two interior layers.
            behindCam.cullingMask = main.cullingMask & ~(1 << LayerInternal | 1 << LayerKerbals);
            behindCam.SetTargetBuffers(behindColorRT.colorBuffer, behindDepthRT.depthBuffer);
            behindCam.rect = area;
            behindCam.projectionMatrix = Crop(area) * fullProj;
            behindHidden.Clear();
            // The hole parts' own hulls are forced off, so the depth recorded is what lies behind
            // them.
            for (int i = 0; i < holeParts.Count; i++)
            {
                List<DrawItem> exterior = holeParts[i].exterior;
                for (int j = 0; j < exterior.Count; j++)
                {
                    Renderer r = exterior[j].r;
                    if (r != null && !r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                        behindHidden.Add(r);
                    }
                }
            }
            ShadowQuality savedShadows = QualitySettings.shadows;
            QualitySettings.shadows = ShadowQuality.Disable;
            // Strips command buffers and behaviours others attached to the depth camera, before
            // and again after the render.
            IsolateCamera(behindCam);
            try
            {
                behindCam.RenderWithShader(ShaderBundle.BehindDepthShader, "RenderType");
                behindRenders++;
            }
            finally
            {
                IsolateCamera(behindCam);
                QualitySettings.shadows = savedShadows;
                for (int i = 0; i < behindHidden.Count; i++)
                {
                    if (behindHidden[i] != null)
                        behindHidden[i].forceRenderingOff = false;
                }
                behindHidden.Clear();
                behindCam.targetTexture = null;
            }
            matFix.SetTexture("_RW_BehindDepthTex", behindDepthRT);
            return true;
        }

        private void IsolateCamera(Camera cam)
        {
            if (cam == null)
                return;
            if (cam.commandBufferCount > 0)
                cam.RemoveAllCommandBuffers();
            foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
            {
                if (mb == null || !mb.enabled)
                    continue;
                mb.enabled = false;
                string typeName = mb.GetType().FullName;
                if (foreignOnDepthCamera.Add(typeName))
                    RWLog.Info("switched off {0}, which another mod attached to Real Windows' depth camera", typeName);
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic of behaviours and buffers on the depth camera, the interior
        /// camera, the sun light and every active camera.
        /// </summary>
        public string CameraReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("depth camera: ");
            sb.Append(foreignOnDepthCamera.Count == 0 ? "nothing attached" : "switched off " + string.Join(", ", foreignOnDepthCamera));
            sb.Append("; interior camera components: ");
            if (intCam != null)
            {
                MonoBehaviour[] comps = intCam.GetComponents<MonoBehaviour>();
                int shown = 0;
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] != null)
                        sb.Append(shown++ > 0 ? ", " : "").Append(comps[i].GetType().Name).Append(comps[i].enabled ? "" : " (off)");
                }
                if (shown == 0)
                    sb.Append("none");
                sb.Append(", ").Append(intCam.commandBufferCount).Append(" command buffers");
            }
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            sb.Append("; sun light command buffers: ").Append(sun != null ? sun.commandBufferCount.ToString() : "?");
            Camera[] cams = Camera.allCameras;
            sb.Append("; ").Append(cams.Length).Append(" active cameras:");
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null)
                    continue;
                sb.Append(i > 0 ? "," : "").Append(' ').Append(c.name).Append(" (").Append(c.commandBufferCount)
                    .Append(" cb, ").Append(c.GetComponents<MonoBehaviour>().Length).Append(" scripts)");
            }
            return sb.ToString();
        }

        private void ReleaseBehind()
        {
            if (behindDepthRT != null)
            {
                behindDepthRT.Release();
                UnityEngine.Object.Destroy(behindDepthRT);
                behindDepthRT = null;
            }
            if (behindColorRT != null)
            {
                behindColorRT.Release();
                UnityEngine.Object.Destroy(behindColorRT);
                behindColorRT = null;
            }
        }

        /// <summary>
        /// Removes the late buffer only when it was added, and forgets the camera either way.
        /// </summary>
        private void DetachLate()
        {
            if (lateAttached && lateCamera != null)
                lateCamera.RemoveCommandBuffer(LateEvent, cbLate);
            lateAttached = false;
            lateCamera = null;
        }

        private bool buffersLogPending;

        /// <summary>
        /// Logs only once per arming by UpdateSky, and only for the main camera.
        /// </summary>
        private void OnPreRenderAny(Camera cam)
        {
            if (!buffersLogPending || cam != main)
                return;
            buffersLogPending = false;
            LogCameraBuffers();
        }

        public void LogCameraBuffers()
        {
            if (main == null)
                return;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("flight camera {0}: {1} rendering, HDR {2}, depth texture {3}, sky through cut-outs {4}; command buffers:",
                main.name, main.actualRenderingPath, main.allowHDR, main.depthTextureMode, builtDeferred && builtSky && RWSettings.seeThroughWindows ? "on" : "off");
            foreach (CameraEvent evt in (CameraEvent[])Enum.GetValues(typeof(CameraEvent)))
            {
                CommandBuffer[] bufs = main.GetCommandBuffers(evt);
                if (bufs.Length == 0)
                    continue;
                sb.Append(" | ").Append(evt).Append(": ");
                for (int i = 0; i < bufs.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(bufs[i].name);
            }
            RWLog.Info("{0}", sb.ToString());
        }

        /// <summary>
        /// Re-applies the depth flag on every call, so a flag cleared elsewhere comes back. The
        /// composite buffer moves to main only when it is not already there.
        /// </summary>
        private void Attach()
        {
            EnsureDepthMode();
            if (compositeAttached && compositeCamera == main)
                return;
            Detach();
            if (main == null)
                return;
            main.AddCommandBuffer(compositeEvent, cbComposite);
            compositeCamera = main;
            compositeAttached = true;
            RWLog.Verbose("composite attached to {0} at {1}", main.name, compositeEvent);
        }

        private void Detach()
        {
            if (!compositeAttached)
                return;
            if (compositeCamera != null)
                compositeCamera.RemoveCommandBuffer(compositeEvent, cbComposite);
            compositeAttached = false;
            compositeCamera = null;
        }

        /// <summary>
        /// The late-glass buffer follows main whatever the settings. The inside-view buffer is
        /// added only while insideRedraw is set.
        /// </summary>
        private void AttachInside()
        {
            if (!lateAttached || lateCamera != main)
            {
                DetachLate();
                if (main != null)
                {
                    main.AddCommandBuffer(LateEvent, cbLate);
                    lateCamera = main;
                    lateAttached = true;
                }
            }
            if (insideAttached && insideCamera == main)
                return;
            DetachInside();
            if (main == null || !RWSettings.insideRedraw)
                return;
            main.AddCommandBuffer(insideEvent, cbInside);
            insideCamera = main;
            insideAttached = true;
            RWLog.Verbose("inside view attached to {0} at {1}", main.name, insideEvent);
        }

        private void DetachInside()
        {
            if (!insideAttached)
                return;
            if (insideCamera != null)
                insideCamera.RemoveCommandBuffer(insideEvent, cbInside);
            insideAttached = false;
            insideCamera = null;
        }

        /// <summary>
        /// Removes the depth flag only when the camera's own mode lacked it, so a depth texture
        /// that was already wanted stays.
        /// </summary>
        private void RestoreDepthMode()
        {
            if (depthModeTouched && main != null && (originalDepthMode & DepthTextureMode.Depth) == 0)
                main.depthTextureMode &= ~DepthTextureMode.Depth;
            depthModeTouched = false;
        }

        /// <summary>
        /// Decides per occluder whether its hull is drawn this frame. Drawn interiors always are.
        /// With per-window culling off, an inside view or debug mode, all are; otherwise only hulls
        /// whose screen box meets a padded window.
        /// </summary>
        private void MarkOccluders(Matrix4x4 vp)
        {
            bool markAll = !RWSettings.cullOccludersPerWindow || insideId > 0 || RWSettings.debugMode > 0;
            winRects.Clear();
            if (!markAll)
            {
                for (int g = 0; g < groups.Count; g++)
                {
                    for (int i = 0; i < groups[g].members.Count; i++)
                        winRects.Add(PadRect(groups[g].members[i].screenArea));
                }
            }
            lastOccludersDrawn = 0;
            for (int i = 0; i < occluders.Count; i++)
            {
                PartPortal p = occluders[i];
                p.hullInView = markAll || p.frameId > 0 || HullOverlapsWindows(p, vp);
                if (p.hullInView)
                    lastOccludersDrawn++;
            }
        }

        // Screen bounds against the window rectangles: a hull that never touches a window cannot cut anything out there.
        private bool HullOverlapsWindows(PartPortal p, Matrix4x4 vp)
        {
            // Union of the enabled, active exterior renderer bounds. A part with none never
            // overlaps.
            Bounds b = default;
            bool any = false;
            for (int i = 0; i < p.exterior.Count; i++)
            {
                Renderer r = p.exterior[i].r;
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any)
                return false;
            Vector3 c = b.center, e = b.extents;
            float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector4 clip = vp * new Vector4(c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z), 1f);
                if (clip.w <= 1e-4f)
                    return true; // Straddling or behind the camera: collapse would lose a vertex.
                // Clip space to 0–1 viewport units, the same units as the padded window
                // rectangles. The test below counts touching edges as overlap.
                float x = clip.x / clip.w * 0.5f + 0.5f, y = clip.y / clip.w * 0.5f + 0.5f;
                minX = Mathf.Min(minX, x); minY = Mathf.Min(minY, y);
                maxX = Mathf.Max(maxX, x); maxY = Mathf.Max(maxY, y);
            }
            for (int j = 0; j < winRects.Count; j++)
            {
                Vector4 w = winRects[j];
                if (maxX >= w.x && minX <= w.z && maxY >= w.y && minY <= w.w)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records hull draws for every occluder in view. It sets the part id and sunlit flag,
        /// binds probe data for drawn interiors whose probe is baked, picks a mask mode per item,
        /// and draws a skinned kerbal through its baked mesh when one is available.
        /// </summary>
        private void DrawHulls(Plane[] cropPlanes)
        {
            for (int i = 0; i < occluders.Count; i++)
            {
                PartPortal p = occluders[i];
                if (p.part == null || !p.hullInView) // Off every window: nobody draws through it and nobody needs cutting there.
                    continue;
                cbPasses.SetGlobalFloat(PID_PartId, p.frameId);
                bool confident = p.frameId > 0 && p.HasConfidentWindows;
                cbPasses.SetGlobalFloat("_RW_SunLit",
                    p.part.vessel != null && p.part.vessel.directSunlight ? 1f : 0f);
                if (p.frameId > 0 && p.probe != null && p.probe.baked)
                {
                    cbPasses.SetGlobalFloat(PID_HasProbe, 1f);
                    cbPasses.SetGlobalTexture(PID_ProbeTex, p.probe.tex);
                    cbPasses.SetGlobalMatrix(PID_WorldToProbe, Probes.WorldToProbe(p, p.probe));
                    cbPasses.SetGlobalVectorArray(PID_Sources, p.probe.sources);
                    cbPasses.SetGlobalFloat(PID_SourceCount, p.probe.sourceCount);
                }
                else
                    cbPasses.SetGlobalFloat(PID_HasProbe, 0f);
                for (int j = 0; j < p.exterior.Count; j++)
                {
                    DrawItem d = p.exterior[j];
                    Renderer r = d.r;
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                        continue;
                    if (!GeometryUtility.TestPlanesAABB(cropPlanes, r.bounds))
                        continue;
                    cbPasses.SetGlobalFloat(PID_MaskMode, HullMode(p, d, confident));
                    if (p.isKerbal && BakedKerbal(r, out Mesh baked, out Matrix4x4 localToWorld))
                        cbPasses.DrawMesh(baked, localToWorld, matHull, d.sub, 0);
                    else
                        cbPasses.DrawRenderer(r, matHull, d.sub, 0);
                }
            }
        }

        // Baked into our own mesh once per frame however many passes use it.
        private bool BakedKerbal(Renderer r, out Mesh mesh, out Matrix4x4 matrix)
        {
            mesh = null;
            matrix = Matrix4x4.identity;
            SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
            // Only skinned renderers with a mesh, and only while bakeKerbals is set.
            if (sr == null || !RWSettings.bakeKerbals || sr.sharedMesh == null)
                return false;
            Transform t = sr.transform;
            Vector3 s = t.lossyScale;
            if (Mathf.Abs(s.x - 1f) > 1e-3f || Mathf.Abs(s.y - 1f) > 1e-3f || Mathf.Abs(s.z - 1f) > 1e-3f)
                return false; // The baked matrix carries no scale: a scaled kerbal falls back to its renderer.
            int frame = Time.frameCount;
            // A new mesh gets frame −1, so it is baked on first use.
            if (!bakedMeshes.TryGetValue(r, out mesh) || mesh == null)
            {
                mesh = new Mesh { name = "RW baked kerbal" };
                mesh.MarkDynamic();
                bakedMeshes[r] = mesh;
                bakedFrames[r] = -1;
            }
            if (bakedFrames[r] != frame)
            {
                sr.BakeMesh(mesh);
                bakedFrames[r] = frame;
            }
            matrix = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
            // Pruning runs at most once every 600 frames. A mesh with no vertices returns false,
            // and the caller draws the renderer instead.
            if (frame - bakedPruneFrame > 600)
                PruneBaked(frame);
            return mesh.vertexCount > 0;
        }

        // Kerbals come and go across scene changes; a mesh baked for a kerbal that has left would otherwise live to the end of the game.
        private void PruneBaked(int frame)
        {
            bakedPruneFrame = frame;
            bakedDead.Clear();
            foreach (KeyValuePair<Renderer, int> kv in bakedFrames)
            {
                if (kv.Key == null || frame - kv.Value > 600)
                    bakedDead.Add(kv.Key);
            }
            for (int i = 0; i < bakedDead.Count; i++)
            {
                if (bakedMeshes.TryGetValue(bakedDead[i], out Mesh m) && m != null)
                    UnityEngine.Object.Destroy(m);
                bakedMeshes.Remove(bakedDead[i]);
                bakedFrames.Remove(bakedDead[i]);
            }
        }

        private void ReleaseBaked()
        {
            foreach (Mesh m in bakedMeshes.Values)
            {
                if (m != null)
                    UnityEngine.Object.Destroy(m);
            }
            bakedMeshes.Clear();
            bakedFrames.Clear();
        }

        /// <summary>
        /// Returns the _RW_MaskMode value for one hull item, binding a mask texture when one is
        /// used. The order of tests sets precedence: solid items and rejected named masks give 3
        /// before any texture is considered. Named masks on drawn parts give 1. Glass on channel 6
        /// gives 4 unnamed or 2 named.
        /// </summary>
        private float HullMode(PartPortal p, DrawItem d, bool confident)
        {
            if (d.solid)
                return 3f;
            if (d.mask != null && d.mask.named && d.mask.namedRejected)
                return 3f;
            if (p.frameId > 0 && d.mask != null && d.mask.named && d.mask.tex != null)
            {
                cbPasses.SetGlobalTexture(PID_MaskTex, d.mask.tex);
                return 1f;
            }
            if (p.frameId > 0 && d.glass != null && d.glass.channel == 6)
            {
                if (!d.glass.named)
                    return 4f;
                return 2f;
            }
            if (p.frameId > 0 && d.mask != null
                && d.mask.tex != null)
            {
                cbPasses.SetGlobalTexture(PID_MaskTex, d.mask.tex);
                return 1f;
            }
            // A drawn part without a mask, or whose mask finished with no texture, gives 3 only
            // when its windows are confident. Anything else gives 0.
            bool hasWindows = p.frameId > 0 && (d.mask == null || (d.mask.done && d.mask.tex == null));
            if (hasWindows && confident)
                return 3f;
            return 0f;
        }

        /// <summary>
        /// Reallocates every target together when size, HDR or interior scale changed, or when idRT
        /// is no longer created. The interior targets follow interiorScale, clamped to 0.1–1; for
        /// example, 1920 × 0.5 gives 960.
        /// </summary>
        private void EnsureRTs(int w, int h, bool hdr)
        {
            float interiorScale = Mathf.Clamp(RWSettings.interiorScale, 0.1f, 1f);
            int interiorW = Mathf.Max(16, Mathf.RoundToInt(w * interiorScale));
            int interiorH = Mathf.Max(16, Mathf.RoundToInt(h * interiorScale));
            if (idRT != null && rtW == w && rtH == h && rtHDR == hdr && idRT.IsCreated()
                && colorRT != null && colorRT.width == interiorW && colorRT.height == interiorH)
                return;
            ReleaseRTs();
            rtW = w;
            rtH = h;
            rtHDR = hdr;
            // Two-channel float when supported, else four. It is used for frontRT.
            RenderTextureFormat idFmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGFloat)
                ? RenderTextureFormat.RGFloat : RenderTextureFormat.ARGBFloat;
            idRT = MakeRT("RW hull id+mask", w, h, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear, 24);
            surfaceRT = MakeRT("RW glass surface", w, h, RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear, 0);
            frontRT = MakeRT("RW interior front", w, h, idFmt);
            behindRT = MakeRT("RW hull behind windows", w, h, RenderTextureFormat.ARGBFloat);
            colorRT = MakeRT("RW interior colour", interiorW, interiorH,
                hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default,
                RenderTextureReadWrite.Default, 24);
            colorRT.filterMode = FilterMode.Bilinear;
            // Without copy and depth support the cache targets stay null, and RenderInteriorColour
            // takes its single-pass route.
            if (SplitSupported)
            {
                staticColorRT = MakeRT("RW interior static colour", interiorW, interiorH, colorRT.format,
                    RenderTextureReadWrite.Default, 0);
                staticColorRT.filterMode = FilterMode.Bilinear;
                staticDepthRT = MakeRT("RW interior static depth", interiorW, interiorH,
                    RenderTextureFormat.Depth);
                dynDepthRT = MakeRT("RW interior kerbal depth", interiorW, interiorH,
                    RenderTextureFormat.Depth);
            }
            RWLog.Info("render targets {0}x{1}, interior {2}x{3} (hdr={4}, id format {5})",
                w, h, interiorW, interiorH, hdr, idFmt);
        }

        /// <summary>
        /// Point-filtered, clamped, single-sample and without mips, so id and depth values are read
        /// back unblended. Created at once.
        /// </summary>
        private static RenderTexture MakeRT(string name, int w, int h, RenderTextureFormat fmt,
            RenderTextureReadWrite rw = RenderTextureReadWrite.Linear, int depth = 24)
        {
            RenderTexture rt = new RenderTexture(w, h, depth, fmt, rw);
            rt.name = name;
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.antiAliasing = 1;
            rt.useMipMap = false;
            rt.autoGenerateMips = false;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Releases and destroys all eight targets and clears every reference, including the bound
        /// interior textures. staticAt is reset because the cache went with them.
        /// </summary>
        private void ReleaseRTs()
        {
            RenderTexture[] all = { idRT, surfaceRT, frontRT, behindRT, colorRT,
                staticColorRT, staticDepthRT, dynDepthRT };
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    all[i].Release();
                    UnityEngine.Object.Destroy(all[i]);
                }
            }
            idRT = surfaceRT = frontRT = behindRT = colorRT
                = staticColorRT = staticDepthRT = dynDepthRT = null;
            interiorTex = interiorDepthTex = null;
            staticAt = -1f;
        }
    }
}
