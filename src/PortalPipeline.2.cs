using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealWindows
{
    /// <summary>
    /// The whole rendering pipeline.
    ///
    /// Frame sequence:
    ///   1. id / hull pass: the outside shell of every occluder gets its part id
    ///      and a mask mode per renderer (solid, named mask, glass channel)
    ///   2. front pass: the interior shells of every group, drawn in the group's
    ///      own frame, give the frontmost interior depth
    ///   3. interior colour: a second camera renders each group of aligned
    ///      parts, split into a cached static part and a kerbal part when
    ///      supported
    ///   4. composite onto the main camera at the configured camera event
    /// </summary>
    public class PortalPipeline : IDisposable
    {
        static readonly int PID_PartId = Shader.PropertyToID("_RW_PartId");
        static readonly int PID_Cull = Shader.PropertyToID("_RW_Cull");
        static readonly int PID_HasProbe = Shader.PropertyToID("_RW_HasProbe");
        static readonly int PID_ProbeTex = Shader.PropertyToID("_RW_ProbeTex");
        static readonly int PID_WorldToProbe = Shader.PropertyToID("_RW_WorldToProbe");
        static readonly int PID_Sources = Shader.PropertyToID("_RW_Sources");
        static readonly int PID_SourceCount = Shader.PropertyToID("_RW_SourceCount");
        static readonly int PID_MaskMode = Shader.PropertyToID("_RW_MaskMode");
        static readonly int PID_MaskTex = Shader.PropertyToID("_RW_MaskTex");

        const int LayerKerbals = 16;
        const int LayerInternal = 20;
        public const int MaxIds = 128;

        enum ColourPass
        {
            All = 0,
            Static = 1,
            Kerbals = 2,
        }

        // ------------------------------------------------------------------ state

        public bool wantActive;
        /// The main camera whose pass we are piggy-backing (FlightCamera.mainCamera).
        /// Our CameraEvents are attached to the component itself, so only the
        /// camera we last drew on gets the composite.
        Camera main;
        Camera intCam;
        GameObject intCamGO;

        RenderTexture idRT;
        RenderTexture surfaceRT;
        RenderTexture frontRT;
        RenderTexture colorRT;
        RenderTexture staticColorRT, staticDepthRT, dynDepthRT;

        // The colour pass splits into a static part, redrawn only when something
        // changed, and a kerbal part every frame. What "changed" means is
        // remembered when the static part is drawn.
        float staticAt = -1f;
        Rect staticRect;
        Matrix4x4 staticProj;
        int staticHash;
        public int staticRedraws, staticReuses;
        readonly List<Vector3> staticPos = new List<Vector3>();
        readonly List<Quaternion> staticRot = new List<Quaternion>();

        int rtW, rtH;
        bool rtHDR;

        Material matCullBack;
        Material matHull;
        Material matProbe;
        Material matComposite;

        Camera compositeCamera;
        CameraEvent compositeEvent;
        bool compositeAttached;

        Camera insideCamera;
        CameraEvent insideEvent;
        bool insideAttached;

        DepthTextureMode originalDepthMode;
        bool depthModeTouched;

        PartPortal insidePart;
        public bool ivaView;
        public Part ivaPart;
        public int insideId;

        Rect windowRect;
        Matrix4x4 cropProj;

        double timeSum;
        int timeFrames;
        public int lastCulled;
        IVASun ivaSun;
        bool rendering;
        bool renderedThisFrame;
        public int lastGroupCount;
        public int lastInteriorCount;
        public int probesBakedTotal;

        public readonly List<PartPortal> interiors = new List<PartPortal>();
        public readonly List<PartPortal> occluders = new List<PartPortal>();
        /// Every possible portal, drawn this frame or not.
        public readonly List<PartPortal> allInteriors = new List<PartPortal>();

        readonly RenderTargetIdentifier[] hullTargets = new RenderTargetIdentifier[2];
        readonly CommandBuffer cbPasses = new CommandBuffer { name = "RealWindows passes" };
        readonly CommandBuffer cbComposite = new CommandBuffer { name = "RealWindows composite" };
        readonly CommandBuffer cbInside = new CommandBuffer { name = "RealWindows inside view" };
        readonly List<Renderer> masksHidden = new List<Renderer>();
        readonly List<Renderer> staticHidden = new List<Renderer>();
        readonly float[] idGroup = new float[MaxIds];
        readonly List<PortalGroup> groups = new List<PortalGroup>();
        readonly Stack<PortalGroup> groupPool = new Stack<PortalGroup>();
        readonly List<Renderer> flippedEnabled = new List<Renderer>();
        readonly List<Part> apiParts = new List<Part>();
        readonly Dictionary<Part, PartPortal> byPart = new Dictionary<Part, PartPortal>();
        readonly HashSet<PartPortal> context = new HashSet<PartPortal>();
        readonly Plane[] planes = new Plane[6];
        readonly Plane[] cropPlanes = new Plane[6];
        readonly Plane[] groupPlanes = new Plane[6];
        readonly Stopwatch timer = new Stopwatch();

        public double TakeAverageMs()
        {
            // Returns the mean time per frame since the last call, and 0 when no frame was timed.
            // Each call restarts the count.
            double avg = timeFrames > 0 ? timeSum / timeFrames : 0.0;
            timeSum = 0.0;
            timeFrames = 0;
            return avg;
        }

        // ------------------------------------------------------------------ setup

        public bool Init()
        {
            if (!ShaderBundle.Ready) return false;

            matCullBack = new Material(ShaderBundle.IdShader) { name = "RW id cull back" };
            matCullBack.SetFloat(PID_Cull, (int)CullMode.Back);
            matHull = new Material(ShaderBundle.HullShader) { name = "RW hull" };
            matProbe = new Material(ShaderBundle.ProbeShader) { name = "RW probe" };
            matComposite = new Material(ShaderBundle.CompositeShader) { name = "RW composite" };

            // One three-vertex procedural triangle covers the screen. Composite shader pass 0 is
            // used for the outside view and pass 1 for the inside view.
            cbComposite.DrawProcedural(Matrix4x4.identity, matComposite, 0, MeshTopology.Triangles, 3);
            cbInside.DrawProcedural(Matrix4x4.identity, matComposite, 1, MeshTopology.Triangles, 3);

            // An unparsable event name in the settings falls back to a fixed camera event.
            try { insideEvent = (CameraEvent)Enum.Parse(typeof(CameraEvent), RWSettings.insideCompositeEvent, true); }
            catch (Exception) { insideEvent = CameraEvent.AfterForwardAlpha; }
            try { compositeEvent = (CameraEvent)Enum.Parse(typeof(CameraEvent), RWSettings.compositeEvent, true); }
            catch (Exception) { compositeEvent = CameraEvent.AfterForwardOpaque; }

            intCamGO = new GameObject("RealWindows InteriorCamera");
            intCam = intCamGO.AddComponent<Camera>();
            intCam.enabled = false;
            // The interior camera is disabled and driven only by explicit Render calls. It sees
            // only the kerbal and internal layers and clears to transparent black.
            intCam.cullingMask = (1 << LayerKerbals) | (1 << LayerInternal);
            intCam.clearFlags = CameraClearFlags.SolidColor;
            intCam.backgroundColor = new Color(0, 0, 0, 0);
            intCam.allowMSAA = false;
            intCam.useOcclusionCulling = false;
            RenderingPath path;
            try { path = (RenderingPath)Enum.Parse(typeof(RenderingPath), RWSettings.interiorRenderingPath, true); }
            catch (Exception) { path = RenderingPath.Forward; }
            intCam.renderingPath = path;

            Camera.onPreCull += OnPreCullAny;
            return true;
        }

        public void Dispose()
        {
            Camera.onPreCull -= OnPreCullAny;
            Detach();
            DetachInside();
            RestoreDepthMode();
            // Parked parts are shown again before the targets and materials go.
            for (int i = 0; i < allInteriors.Count; i++)
            {
                PartPortal p = allInteriors[i];
                if (p.parkedHidden)
                {
                    p.SetForceOff(false);
                    p.parkedHidden = false;
                }
            }
            ReleaseRTs();
            if (intCamGO != null) UnityEngine.Object.Destroy(intCamGO);
            if (matCullBack != null) UnityEngine.Object.Destroy(matCullBack);
            if (matHull != null) UnityEngine.Object.Destroy(matHull);
            if (matProbe != null) UnityEngine.Object.Destroy(matProbe);
            if (matComposite != null) UnityEngine.Object.Destroy(matComposite);
            cbPasses.Release();
            cbComposite.Release();
            cbInside.Release();
        }

        /// Switch off entirely: composite detached, parked parts shown again and
        /// every portal list dropped.
        public void Suspend()
        {
            // Clearing every list means a later frame renders nothing until the lists are filled
            // again.
            wantActive = false;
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
            // The static cache is dropped so the next active frame redraws it.
            staticAt = -1f;
        }

        // ---------------------------------------------------------------- driving

        /// Interiors of parts off the active vessel are forced off.
        public void UpdateParking()
        {
            Vessel active = FlightGlobals.ActiveVessel;
            for (int i = 0; i < allInteriors.Count; i++)
            {
                PartPortal p = allInteriors[i];
                // Every part not on the active vessel is parked. Only changes are applied.
                bool park = p.part.vessel != active;
                if (park != p.parkedHidden)
                {
                    p.SetForceOff(park);
                    p.parkedHidden = park;
                }
            }
        }

        void OnPreCullAny(Camera cam)
        {
            // Re-entry while the passes run is ignored. The interior camera's own Render call also
            // raises onPreCull.
            if (rendering) return;
            // The main camera is fetched lazily from FlightCamera. Every other camera returns
            // without work.
            if (main == null || cam != main)
            {
                if (main == null && FlightCamera.fetch != null)
                    main = FlightCamera.fetch.mainCamera;
                if (cam != main) return;
            }

            rendering = true;
            timer.Reset();
            timer.Start();
            try
            {
                // Passes run only when active and with interiors present. An exception disables
                // only this frame.
                renderedThisFrame = wantActive && interiors.Count > 0 && RenderPasses();
            }
            catch (Exception e)
            {
                RWLog.Error("render passes threw - disabling for this frame: {0}", e);
                renderedThisFrame = false;
            }
            finally
            {
                rendering = false;
                timer.Stop();
                timeSum += timer.Elapsed.TotalMilliseconds;
                timeFrames++;
            }

            if (renderedThisFrame) Attach();
            else Detach();
            if (renderedThisFrame && insideId > 0) AttachInside();
            else DetachInside();
            // A frame without rendering marks the static cache stale, so the next drawn frame
            // redraws it.
            if (!renderedThisFrame) staticAt = -1f;
        }

        bool RenderPasses()
        {
            // The render scale applies, with a floor of 16 pixels on each side.
            int w = Mathf.Max(16, Mathf.RoundToInt(main.pixelWidth * RWSettings.renderScale));
            int h = Mathf.Max(16, Mathf.RoundToInt(main.pixelHeight * RWSettings.renderScale));
            EnsureRTs(w, h, main.allowHDR);
            Matrix4x4 view = main.worldToCameraMatrix;
            Matrix4x4 proj = main.projectionMatrix;
            GeometryUtility.CalculateFrustumPlanes(main, planes);

            // Every frameId is reset to 0 first, because "frameId > 0" is the test for "drawn this
            // frame" throughout. A part skipped by BuildGroups must not keep an old id.
            for (int i = 0; i < occluders.Count; i++) occluders[i].frameId = 0;
            for (int i = 0; i < allInteriors.Count; i++) allInteriors[i].frameId = 0;
            BuildGroups();
            if (groups.Count == 0) return false;
            // insideId stays 0 when the camera is in no part. 0 is also the value that keeps the
            // inside command buffer detached.
            insideId = insidePart != null ? insidePart.frameId : 0;

            // The window rectangle is widened by twice the feather plus 2 pixels on each side. For
            // example, feather 1 at 1920 px wide gives pad 4, and xMin drops by 4/1920.
            float pad = 2f * Mathf.Max(1f, RWSettings.feather) + 2f;
            Rect area = windowRect;
            area.xMin = Mathf.Clamp01(area.xMin - pad / main.pixelWidth);
            area.yMin = Mathf.Clamp01(area.yMin - pad / main.pixelHeight);
            area.xMax = Mathf.Clamp01(area.xMax + pad / main.pixelWidth);
            area.yMax = Mathf.Clamp01(area.yMax + pad / main.pixelHeight);
            windowRect = area;
            // cropProj narrows the main projection to the window rectangle. This lets every pass
            // and the interior camera render only that part of the screen at full target size.
            cropProj = Crop(area) * proj;
            GeometryUtility.CalculateFrustumPlanes(cropProj * view, cropPlanes);

            RenderTexture prevActive = RenderTexture.active;
            cbPasses.Clear();
            // The mask bake is queued before the probe bake below, so a probe baked this frame
            // never gets its mask in the same frame.
            BakeNextMask();

            int baked = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                for (int k = 0; k < groups[g].members.Count; k++)
                {
                    PartPortal p = groups[g].members[k];
                    p.probe = Probes.Get(p);
                    // At most one probe is baked per frame to spread the cost. The others wait for
                    // later frames.
                    if (!p.probe.baked && baked < 1 && Probes.Bake(cbPasses, p, p.probe, matProbe))
                    {
                        baked++;
                        probesBakedTotal++;
                    }
                }
            }

            hullTargets[0] = idRT;
            hullTargets[1] = surfaceRT;
            // The id and the glass surface are written together to two targets that share idRT's
            // depth buffer.
            cbPasses.SetRenderTarget(hullTargets, idRT.depthBuffer);
            cbPasses.ClearRenderTarget(true, true, Color.clear, 1f);
            cbPasses.SetViewProjectionMatrices(view, proj);
            cbPasses.SetGlobalVector("_RW_CamPos", main.transform.position);
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            cbPasses.SetGlobalVector("_RW_SunDir", sun != null ? -sun.transform.forward : Vector3.up);
            cbPasses.SetGlobalFloat("_RW_Smoothness", RWSettings.glassSmoothness);
            cbPasses.SetGlobalFloat("_RW_DirtScale", RWSettings.glassDirtScale);
            cbPasses.SetGlobalFloat("_RW_OpenFraction", RWSettings.probeOpenFraction);
            cbPasses.SetGlobalFloat("_RW_WallMargin", RWSettings.probeWallMargin);

            for (int i = 0; i < occluders.Count; i++)
            {
                PartPortal o = occluders[i];
                if (o.part == null) continue;
                cbPasses.SetGlobalFloat(PID_PartId, o.frameId);
                // "confident" holds only for parts drawn this frame whose windows are known. Only
                // these may become solid when no mask exists.
                bool confident = o.frameId > 0 && o.HasConfidentWindows;
                cbPasses.SetGlobalFloat("_RW_SunLit", o.part.vessel != null && o.part.vessel.directSunlight ? 1f : 0f);
                if (o.frameId > 0 && o.probe != null && o.probe.baked)
                {
                    cbPasses.SetGlobalFloat(PID_HasProbe, 1f);
                    cbPasses.SetGlobalTexture(PID_ProbeTex, o.probe.tex);
                    cbPasses.SetGlobalMatrix(PID_WorldToProbe, Probes.WorldToProbe(o, o.probe));
                    cbPasses.SetGlobalVectorArray(PID_Sources, o.probe.sources);
                    cbPasses.SetGlobalFloat(PID_SourceCount, o.probe.sourceCount);
                }
                else
                {
                    cbPasses.SetGlobalFloat(PID_HasProbe, 0f);
                }

                for (int k = 0; k < o.exterior.Count; k++)
                {
                    DrawItem d = o.exterior[k];
                    Renderer r = d.r;
                    // Disabled, inactive, or off-crop renderers are skipped. The crop planes limit
                    // hull drawing to the padded window rectangle.
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (!GeometryUtility.TestPlanesAABB(cropPlanes, r.bounds)) continue;
                    // The checks below are ordered, and the first match wins. A rejected named
                    // mask forces mode 3 before any texture is looked at. A named mask wins over
                    // the glass channel, and an unnamed mask texture comes after it. Mode stays 0
                    // when nothing matches.
                    float mode = 0f;
                    if (d.solid)
                        mode = 3f;
                    else if (d.mask != null && d.mask.named && d.mask.namedRejected)
                        mode = 3f;
                    else if (o.frameId > 0 && d.mask != null && d.mask.named && d.mask.tex != null)
                    {
                        mode = 1f;
                        cbPasses.SetGlobalTexture(PID_MaskTex, d.mask.tex);
                    }
                    else if (o.frameId > 0 && d.glass != null && d.glass.channel == 6)
                        mode = 2f;
                    else if (o.frameId > 0 && d.mask != null && d.mask.tex != null)
                    {
                        mode = 1f;
                        cbPasses.SetGlobalTexture(PID_MaskTex, d.mask.tex);
                    }
                    else if (o.frameId > 0 && (d.mask == null || d.mask.done && d.mask.tex == null) && confident)
                        mode = 3f;
                    cbPasses.SetGlobalFloat(PID_MaskMode, mode);
                    cbPasses.DrawRenderer(r, matHull, d.sub, 0);
                }
            }

            cbPasses.SetRenderTarget(frontRT);
            cbPasses.ClearRenderTarget(true, true, Color.clear, 1f);
            for (int g = 0; g < groups.Count; g++)
            {
                PortalGroup grp = groups[g];
                // Each group is drawn in its own frame: the view is composed with the inverse of
                // the group map, so the interiors line up with their aligned parts.
                Matrix4x4 groupView = view * grp.map.InverseMatrix;
                cbPasses.SetViewProjectionMatrices(groupView, proj);
                // Group frustum planes are rebuilt from the crop projection in the group frame.
                // DrawList culls against them.
                GeometryUtility.CalculateFrustumPlanes(cropProj * groupView, groupPlanes);
                for (int k = 0; k < grp.members.Count; k++)
                {
                    PartPortal p = grp.members[k];
                    cbPasses.SetGlobalFloat(PID_PartId, p.frameId);
                    // StockHidden lets DrawList draw interior renderers that are switched off.
                    DrawList(p.interiorShell, matCullBack, p.StockHidden);
                }
            }

            // All queued passes run at once here, before the interior camera renders colour.
            Graphics.ExecuteCommandBuffer(cbPasses);
            RenderInteriorColour();
            // The caller's active render target is put back. The passes and the interior camera
            // change it.
            RenderTexture.active = prevActive;

            matComposite.SetTexture("_RW_IdTex", idRT);
            matComposite.SetTexture("_RW_SurfaceTex", surfaceRT);
            Color sunColor = sun != null ? sun.color * sun.intensity : Color.white;
            matComposite.SetColor("_RW_SunColor", sunColor * RWSettings.glassSpecular);
            matComposite.SetFloat("_RW_Reflection", RWSettings.glassReflection);
            matComposite.SetFloat("_RW_Dirt", RWSettings.glassDirt);
            matComposite.SetTexture("_RW_FrontTex", frontRT);
            matComposite.SetTexture("_RW_InteriorTex", colorRT);
            matComposite.SetFloat("_RW_HullEps", RWSettings.hullEpsilon);
            matComposite.SetFloat("_RW_SceneEps", RWSettings.sceneDepthEpsilon);
            matComposite.SetFloat("_RW_UseSceneDepth", RWSettings.useSceneDepth ? 1f : 0f);
            matComposite.SetFloat("_RW_Transmission", RWSettings.transmission);
            matComposite.SetColor("_RW_Tint", RWSettings.glassTint);
            matComposite.SetFloat("_RW_Feather", RWSettings.feather);
            matComposite.SetFloat("_RW_Debug", (float)RWSettings.debugMode);
            matComposite.SetFloat("_RW_FlipY", RWSettings.flipY);
            matComposite.SetFloat("_RW_InsideId", insideId);

            // Id 0 and ids of MaxIds or more keep -1, meaning no group. Ids count from 1, so at
            // most MaxIds - 1 parts map to a group.
            for (int i = 0; i < MaxIds; i++) idGroup[i] = -1f;
            for (int g = 0; g < groups.Count; g++)
            {
                for (int k = 0; k < groups[g].members.Count; k++)
                {
                    int id = groups[g].members[k].frameId;
                    if (id > 0 && id < MaxIds) idGroup[id] = g;
                }
            }
            matComposite.SetFloatArray("_RW_IdGroup", idGroup);
            matComposite.SetFloat("_RW_SeeNeighbours", RWSettings.seeIntoNeighbours ? 1f : 0f);
            lastGroupCount = groups.Count;
            return true;
        }

        /// At most one hull mask is baked per frame, for a part whose probe was
        /// baked in an earlier frame.
        void BakeNextMask()
        {
            for (int g = 0; g < groups.Count; g++)
            {
                for (int k = 0; k < groups[g].members.Count; k++)
                {
                    PartPortal p = groups[g].members[k];
                    ProbeData probe = Probes.Get(p);
                    if (probe.baked && probe.bakedFrame < Time.frameCount && HullMasks.BakeNext(p, probe, matHull))
                        return;
                }
            }
        }

        void AddNeighbour(Part n, int g, PortalGroup grp)
        {
            // Neighbours must sit on the group's vessel and have a portal.
            if (n == null || ReferenceEquals(n.vessel, grp.vessel) == false) return;
            if (!byPart.TryGetValue(n, out PartPortal p)) return;
            // A neighbour already in this group is skipped, as is one without a usable interior.
            // The && binds before ||.
            if (p.frameId > 0 && p.group == g || !p.InteriorUsable) return;
            context.Add(p);
        }

        // ------------------------------------------------------ colour and depth

        void HideMasks(PartPortal p)
        {
            if (!RWSettings.hideDepthMasks) return;
            for (int i = 0; i < p.depthMaskRenderers.Count; i++)
            {
                Renderer r = p.depthMaskRenderers[i];
                // Only renderers this code switched off are recorded. Restoring therefore never
                // unhides one that was already hidden.
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    masksHidden.Add(r);
                }
            }
        }

        void FlipOn(PartPortal p)
        {
            // FlipOn matters only for parts whose stock interior is hidden. It records just the
            // renderers it enabled, so they can be disabled again after the render.
            if (!p.StockHidden) return;
            for (int i = 0; i < p.interiorRenderers.Count; i++)
            {
                Renderer r = p.interiorRenderers[i];
                if (r != null && !r.enabled)
                {
                    r.enabled = true;
                    flippedEnabled.Add(r);
                }
            }
        }

        void DrawList(List<DrawItem> list, Material mat, bool stockHidden)
        {
            for (int j = 0; j < list.Count; j++)
            {
                DrawItem d = list[j];
                Renderer r = d.r;
                // A disabled renderer is drawn only for stock-hidden parts. Such a renderer has
                // stale bounds, so it is not frustum-tested.
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                if (!r.enabled && !stockHidden) continue;
                if (r.enabled && !GeometryUtility.TestPlanesAABB(groupPlanes, r.bounds)) continue;
                cbPasses.DrawRenderer(r, mat, d.sub);
            }
        }

        static Matrix4x4 Crop(Rect r)
        {
            // Width and height are floored at 1e-4 to avoid division by zero. This maps the
            // rectangle onto the full clip range. For x from 0.5 to 1, sx = 2 and ex = 0.5, so m03
            // = -1 and clip x 0..1 becomes -1..1.
            float sx = 1f / Mathf.Max(r.width, 1e-4f), sy = 1f / Mathf.Max(r.height, 1e-4f);
            float ex = r.xMin + r.xMax - 1f, ey = r.yMin + r.yMax - 1f;
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = sx; m.m03 = -ex * sx;
            m.m11 = sy; m.m13 = -ey * sy;
            return m;
        }

        /// At least RWSettings.minWindowPixels on the window's larger screen side.
        bool ScreenArea(Bounds b, out Rect area)
        {
            // The default full-screen area is what the caller keeps when true is returned early.
            area = new Rect(0f, 0f, 1f, 1f);
            if (!GeometryUtility.TestPlanesAABB(planes, b)) return false;
            Vector3 c = b.center, e = b.extents;
            float xn = 1f, yn = 1f, xx = 0f, yx = 0f;
            for (int k = 0; k < 8; k++)
            {
                Vector3 world = c + new Vector3((k & 1) == 0 ? -e.x : e.x,
                    (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z);
                Vector3 v = main.WorldToViewportPoint(world);
                // When a corner lies at or behind the near plane, its projection cannot be
                // trusted. The window then counts as visible with the whole screen as its area.
                if (v.z <= main.nearClipPlane) return true;
                xn = Mathf.Min(xn, v.x); xx = Mathf.Max(xx, v.x);
                yn = Mathf.Min(yn, v.y); yx = Mathf.Max(yx, v.y);
            }
            area = Rect.MinMaxRect(Mathf.Clamp01(xn), Mathf.Clamp01(yn), Mathf.Clamp01(xx), Mathf.Clamp01(yx));
            // The larger side of the projected box must reach minWindowPixels. For example, a
            // width of 0.01 on a 1920 px screen is 19.2 px. Zero-area rectangles after clamping
            // are rejected.
            return Mathf.Max((xx - xn) * main.pixelWidth, (yx - yn) * main.pixelHeight) >= RWSettings.minWindowPixels
                   && area.width > 0f && area.height > 0f;
        }

        PartPortal FindCameraInside()
        {
            // The inside part is not sought in IVA view or when the setting is off.
            if (!RWSettings.showInteriorWhenInside || ivaView) return null;
            for (int i = 0; i < interiors.Count; i++)
                if (CameraIn(interiors[i])) return interiors[i];
            return null;
        }

        bool CameraIn(PartPortal p)
        {
            // Only usable interiors with shell bounds and a distance of at most 15 are tested.
            if (p.part == null || !p.InteriorUsable || !p.haveShellBounds || p.distance > 15f) return false;
            RigidMap map = p.LiveMap();
            // The camera position is first mapped through the live map, then into model space, so
            // the test runs in the interior's own frame.
            Vector3 local = p.model.transform.InverseTransformPoint(map.Apply(main.transform.position));
            Bounds shell = p.shellLocalBounds;
            // Expand(-0.1) shrinks the box by 0.05 on each side, so a camera right on the shell
            // does not count as inside.
            shell.Expand(-0.1f);
            return shell.Contains(local);
        }

        void BuildGroups()
        {
            // Groups return to a pool with their members cleared, so their objects are reused
            // across frames.
            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].members.Clear();
                groupPool.Push(groups[i]);
            }
            groups.Clear();
            int frame = 0;
            lastInteriorCount = 0;
            lastCulled = 0;
            bool any = false;
            insidePart = FindCameraInside();
            for (int i = 0; i < interiors.Count; i++)
            {
                PartPortal p = interiors[i];
                if (p.part == null || p.part.vessel == null || !p.InteriorUsable)
                {
                    continue;
                }
                // In IVA view, the occupied part and any part holding the camera are left out and
                // counted as culled.
                if (ivaView && (ReferenceEquals(p.part, ivaPart) || CameraIn(p)))
                {
                    lastCulled++;
                    continue;
                }
                Bounds wb;
                Rect area = new Rect(0, 0, 1, 1);
                // The part the camera is inside needs no window test. It keeps the full-screen
                // area.
                if (!ReferenceEquals(p, insidePart))
                {
                    if (!p.MayHaveWindows || !p.WindowBounds(out wb) || !ScreenArea(wb, out area))
                    {
                        lastCulled++;
                        continue;
                    }
                }
                // windowRect becomes the union of all accepted window areas, starting from the
                // first one.
                if (!any) { windowRect = area; any = true; }
                else windowRect = Rect.MinMaxRect(Mathf.Min(windowRect.xMin, area.xMin),
                    Mathf.Min(windowRect.yMin, area.yMin), Mathf.Max(windowRect.xMax, area.xMax),
                    Mathf.Max(windowRect.yMax, area.yMax));
                p.map = p.LiveMap();
                // frameIds are given out 1, 2, 3 ... in list order, only to parts that pass every
                // test.
                p.frameId = ++frame;
                lastInteriorCount++;
                PortalGroup grp = null;
                for (int k = 0; k < groups.Count; k++)
                {
                    PortalGroup g = groups[k];
                    if (g.vessel != p.part.vessel) continue;
                    float dd, da;
                    // A part joins the first group on the same vessel whose map agrees with its
                    // own within both tolerances. Otherwise it starts a new group from its own
                    // map.
                    Alignment.Disagreement(g.map, p.map, p.part.transform.position, out dd, out da);
                    if (dd <= RWSettings.groupPositionTolerance && da <= RWSettings.groupAngleTolerance)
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
                // p.group is the index into groups. The render passes compare it with the loop
                // index g.
                p.group = groups.IndexOf(grp);
            }
        }

        void RenderInteriorColour()
        {
            intCam.allowHDR = main.allowHDR;
            intCam.nearClipPlane = main.nearClipPlane;
            intCam.farClipPlane = main.farClipPlane;
            intCam.fieldOfView = main.fieldOfView;
            intCam.aspect = main.aspect;
            intCam.rect = windowRect;
            intCam.projectionMatrix = cropProj;

            // The shadow quality is saved here and restored after all passes.
            ShadowQuality shadows = QualitySettings.shadows;
            if (!RWSettings.interiorShadows) QualitySettings.shadows = ShadowQuality.Disable;
            if (ivaSun == null && RWSettings.aimIvaSunPerGroup)
                ivaSun = UnityEngine.Object.FindObjectOfType<IVASun>();
            // The IVA sun rotation is saved, because each group reaims it. It is put back after
            // rendering.
            Quaternion sunRot = ivaSun != null ? ivaSun.transform.rotation : Quaternion.identity;

            byPart.Clear();
            for (int i = 0; i < allInteriors.Count; i++)
                if (allInteriors[i].part != null) byPart[allInteriors[i].part] = allInteriors[i];
            float now = Time.unscaledTime;
            for (int i = 0; i < allInteriors.Count; i++)
                allInteriors[i].UpdateMotion(now);

            // A negative interiorRefresh, or missing split targets, makes every frame draw all
            // layers in one pass.
            bool split = RWSettings.interiorRefresh >= 0f && staticColorRT != null
                         && staticDepthRT != null && dynDepthRT != null;
            if (split)
            {
                if (StaticStale())
                {
                    RenderGroups(ColourPass.Static);
                    RememberStaticView();
                    staticRedraws++;
                }
                else
                {
                    staticReuses++;
                }
                // The cached static colour and depth are copied into the targets the kerbal pass
                // draws over. Kerbals are then depth-tested against the cached interior.
                Graphics.CopyTexture(staticColorRT, colorRT);
                Graphics.CopyTexture(staticDepthRT, dynDepthRT);
                if (!RWSettings.kerbalShadows) QualitySettings.shadows = ShadowQuality.Disable;
                RenderGroups(ColourPass.Kerbals);
            }
            else
            {
                RenderGroups(ColourPass.All);
            }

            intCam.targetTexture = null;
            QualitySettings.shadows = shadows;
            if (ivaSun != null) ivaSun.transform.rotation = sunRot;
            // Every portal's force-off flag is reset to its parking state after the per-group
            // toggling.
            for (int i = 0; i < allInteriors.Count; i++)
                allInteriors[i].SetForceOff(allInteriors[i].parkedHidden);
        }

        void RenderGroups(ColourPass pass)
        {
            Transform camT = main.transform;
            Transform sunT = ivaSun != null ? ivaSun.sunT : null;
            switch (pass)
            {
                case ColourPass.All:
                    intCam.targetTexture = colorRT;
                    intCam.cullingMask = (1 << LayerKerbals) | (1 << LayerInternal);
                    break;
                case ColourPass.Static:
                    intCam.SetTargetBuffers(staticColorRT.colorBuffer, staticDepthRT.depthBuffer);
                    intCam.cullingMask = 1 << LayerInternal;
                    break;
                default:
                    intCam.SetTargetBuffers(colorRT.colorBuffer, dynDepthRT.depthBuffer);
                    intCam.cullingMask = 1 << LayerKerbals;
                    break;
            }

            for (int g = 0; g < groups.Count; g++)
            {
                PortalGroup grp = groups[g];
                context.Clear();
                if (RWSettings.renderNeighbours)
                {
                    for (int i = 0; i < grp.members.Count; i++)
                    {
                        Part part = grp.members[i].part;
                        AddNeighbour(part.parent, g, grp);
                        for (int k = 0; k < part.children.Count; k++)
                            AddNeighbour(part.children[k], g, grp);
                        for (int k = 0; k < part.attachNodes.Count; k++)
                            AddNeighbour(part.attachNodes[k].attachedPart, g, grp);
                    }
                }

                // Moving interiors cannot be cached: the static pass leaves them
                // out and the kerbal pass draws them in full.
                bool movingShown = false;
                for (int i = 0; i < allInteriors.Count; i++)
                {
                    PartPortal p = allInteriors[i];
                    // A portal shows when it belongs to this group this frame, or when it is a
                    // neighbour in context.
                    bool show = p.frameId > 0 && p.group == g || context.Contains(p);
                    if (show && p.Moving)
                    {
                        // Moving interiors are left out of the static cache and drawn by the
                        // kerbal pass instead.
                        if (pass == ColourPass.Static) show = false;
                        else movingShown = true;
                    }
                    p.SetForceOff(!show);
                }

                staticHidden.Clear();
                if (pass == ColourPass.Kerbals)
                {
                    // When a moving interior is shown, the internal layer must be drawn too. The
                    // non-kerbal renderers of still parts are then hidden, because the copied
                    // static image already holds them.
                    intCam.cullingMask = movingShown
                        ? (1 << LayerKerbals) | (1 << LayerInternal)
                        : 1 << LayerKerbals;
                    if (movingShown)
                    {
                        for (int i = 0; i < allInteriors.Count; i++)
                        {
                            PartPortal p = allInteriors[i];
                            if (p.Moving) continue;
                            if (!(p.frameId > 0 && p.group == g || context.Contains(p))) continue;
                            for (int k = 0; k < p.nonKerbalRenderers.Count; k++)
                            {
                                Renderer r = p.nonKerbalRenderers[k];
                                if (r != null && !r.forceRenderingOff)
                                {
                                    r.forceRenderingOff = true;
                                    staticHidden.Add(r);
                                }
                            }
                        }
                    }
                }

                flippedEnabled.Clear();
                masksHidden.Clear();
                for (int i = 0; i < grp.members.Count; i++)
                {
                    FlipOn(grp.members[i]);
                    HideMasks(grp.members[i]);
                }
                foreach (PartPortal p in context)
                {
                    FlipOn(p);
                    HideMasks(p);
                }

                intCam.transform.SetPositionAndRotation(grp.map.Apply(camT.position), grp.map.Apply(camT.rotation));
                // Only the first group of an All or Static pass clears the target. Later groups
                // and the kerbal pass draw over what is already there.
                intCam.clearFlags = g == 0 && pass != ColourPass.Kerbals
                    ? CameraClearFlags.SolidColor
                    : CameraClearFlags.Nothing;
                if (ivaSun != null && sunT != null)
                    ivaSun.transform.rotation = grp.map.Apply(sunT.rotation);

                // API subscribers are told before and after each render except the static one,
                // with the group's members and neighbours.
                bool notify = pass != ColourPass.Static && RealWindowsApi.HasSubscribers;
                if (notify)
                {
                    apiParts.Clear();
                    for (int i = 0; i < grp.members.Count; i++) apiParts.Add(grp.members[i].part);
                    foreach (PartPortal p in context) apiParts.Add(p.part);
                    RealWindowsApi.Fire(true, apiParts);
                }
                intCam.Render();
                if (notify) RealWindowsApi.Fire(false, apiParts);

                // What was switched for this group is undone before the next group, so each group
                // starts from the same state.
                for (int i = 0; i < flippedEnabled.Count; i++)
                    if (flippedEnabled[i] != null) flippedEnabled[i].enabled = false;
                for (int i = 0; i < masksHidden.Count; i++)
                    if (masksHidden[i] != null) masksHidden[i].forceRenderingOff = false;
                for (int i = 0; i < staticHidden.Count; i++)
                    if (staticHidden[i] != null) staticHidden[i].forceRenderingOff = false;
                staticHidden.Clear();
            }
        }

        bool StaticStale()
        {
            // The checks run from cheapest to costliest. They are: no cache, an API request, the
            // refresh period, a change in groups or membership, window growth, projection change,
            // then camera movement per group.
            if (staticAt < 0f || RealWindowsApi.TakeRedrawRequest()) return true;
            if (RWSettings.interiorRefresh > 0f && Time.unscaledTime - staticAt >= RWSettings.interiorRefresh)
                return true;
            if (groups.Count != staticPos.Count || ViewHash() != staticHash) return true;

            // Half a texel of slack keeps rounding from triggering a redraw. Only growth of the
            // window counts, since a cached larger area still covers a smaller one.
            float halfX = 0.5f / Mathf.Max(1, rtW);
            float halfY = 0.5f / Mathf.Max(1, rtH);
            if (windowRect.xMin < staticRect.xMin - halfX || windowRect.yMin < staticRect.yMin - halfY
                || windowRect.xMax > staticRect.xMax + halfX || windowRect.yMax > staticRect.yMax + halfY)
                return true;

            Matrix4x4 proj = main.nonJitteredProjectionMatrix;
            // Each of the 16 matrix entries is compared with a 1e-5 tolerance.
            for (int i = 0; i < 16; i++)
                if (Mathf.Abs(proj[i] - staticProj[i]) > 1e-5f) return true;

            Transform camT = main.transform;
            float move = RWSettings.interiorRedrawMove;
            float turn = RWSettings.interiorRedrawTurn;
            for (int g = 0; g < groups.Count; g++)
            {
                // Camera movement is measured in each group's frame, so a moving vessel alone does
                // not force a redraw.
                if ((groups[g].map.Apply(camT.position) - staticPos[g]).sqrMagnitude > move * move) return true;
                if (Quaternion.Angle(groups[g].map.Apply(camT.rotation), staticRot[g]) > turn) return true;
            }
            return false;
        }

        void RememberStaticView()
        {
            staticAt = Time.unscaledTime;
            staticRect = windowRect;
            staticProj = main.nonJitteredProjectionMatrix;
            staticHash = ViewHash();
            staticPos.Clear();
            staticRot.Clear();
            Transform camT = main.transform;
            for (int g = 0; g < groups.Count; g++)
            {
                staticPos.Add(groups[g].map.Apply(camT.position));
                staticRot.Add(groups[g].map.Apply(camT.rotation));
            }
        }

        int ViewHash()
        {
            // The hash covers group order, each group's member models, and every portal's model
            // with its moving flag.
            int h = 17;
            for (int g = 0; g < groups.Count; g++)
            {
                h = h * 31 + g;
                List<PartPortal> members = groups[g].members;
                for (int k = 0; k < members.Count; k++)
                    h = h * 31 + (members[k].model != null ? members[k].model.GetInstanceID() : 0);
            }
            for (int i = 0; i < allInteriors.Count; i++)
            {
                PartPortal p = allInteriors[i];
                // The moving flag occupies the low bit, so starting or stopping motion changes the
                // hash.
                h = h * 31 + (p.model != null ? p.model.GetInstanceID() : 0) * 2 + (p.Moving ? 1 : 0);
            }
            return h;
        }

        // ---------------------------------------------------------------- attach

        void Attach()
        {
            // A composite already attached to the current main camera is kept. One on an older
            // camera is moved.
            if (compositeAttached)
            {
                if (ReferenceEquals(compositeCamera, main)) return;
                Detach();
            }
            if (main == null) return;
            // The original depth texture mode is saved only once, so RestoreDepthMode puts back
            // the camera's own value.
            if (RWSettings.useSceneDepth && !depthModeTouched)
            {
                originalDepthMode = main.depthTextureMode;
                main.depthTextureMode |= DepthTextureMode.Depth;
                depthModeTouched = true;
            }
            main.AddCommandBuffer(compositeEvent, cbComposite);
            compositeCamera = main;
            compositeAttached = true;
            RWLog.Verbose("composite attached to {0} at {1}", main.name, compositeEvent);
        }

        void Detach()
        {
            if (!compositeAttached) return;
            if (compositeCamera != null)
                compositeCamera.RemoveCommandBuffer(compositeEvent, cbComposite);
            compositeAttached = false;
            compositeCamera = null;
        }

        void AttachInside()
        {
            if (insideAttached)
            {
                if (ReferenceEquals(insideCamera, main)) return;
                DetachInside();
            }
            if (main == null || !RWSettings.insideRedraw) return;
            main.AddCommandBuffer(insideEvent, cbInside);
            insideCamera = main;
            insideAttached = true;
            RWLog.Verbose("inside view attached to {0} at {1}", main.name, insideEvent);
        }

        void DetachInside()
        {
            if (!insideAttached) return;
            if (insideCamera != null)
                insideCamera.RemoveCommandBuffer(insideEvent, cbInside);
            insideAttached = false;
            insideCamera = null;
        }

        void RestoreDepthMode()
        {
            if (depthModeTouched && main != null)
                main.depthTextureMode = originalDepthMode;
            depthModeTouched = false;
        }

        // ---------------------------------------------------------------- targets

        void EnsureRTs(int w, int h, bool hdr)
        {
            // Targets are rebuilt only when the size or HDR setting changes, or when the id target
            // was lost.
            if (idRT != null && rtW == w && rtH == h && rtHDR == hdr && idRT.IsCreated()) return;
            ReleaseRTs();
            rtW = w; rtH = h; rtHDR = hdr;
            RenderTextureFormat idFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGFloat)
                ? RenderTextureFormat.RGFloat : RenderTextureFormat.ARGBFloat;
            idRT = MakeRT("RW hull id+mask", w, h, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear, 24);
            surfaceRT = MakeRT("RW glass surface", w, h, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear, 0);
            frontRT = MakeRT("RW interior front", w, h, idFormat, RenderTextureReadWrite.Linear, 24);
            colorRT = MakeRT("RW interior colour", w, h, hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default,
                             RenderTextureReadWrite.Default, 24);
            colorRT.filterMode = FilterMode.Bilinear;
            if (SplitSupported)
            {
                staticColorRT = MakeRT("RW interior static colour", w, h, colorRT.format, RenderTextureReadWrite.Default, 0);
                staticDepthRT = MakeRT("RW interior static depth", w, h, RenderTextureFormat.Depth, RenderTextureReadWrite.Linear, 24);
                dynDepthRT = MakeRT("RW interior kerbal depth", w, h, RenderTextureFormat.Depth, RenderTextureReadWrite.Linear, 24);
            }
            RWLog.Info("render targets {0}x{1} (hdr={2}, id format {3})", w, h, hdr, idFormat);
        }

        /// <summary>
        /// Splitting needs texture copies and a depth texture format.
        /// </summary>
        static bool SplitSupported => SystemInfo.copyTextureSupport != CopyTextureSupport.None
            && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth);

        static RenderTexture MakeRT(string name, int w, int h, RenderTextureFormat fmt,
                                    RenderTextureReadWrite rw = RenderTextureReadWrite.Linear,
                                    int depth = 24)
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

        void ReleaseRTs()
        {
            RenderTexture[] all = { idRT, surfaceRT, frontRT, colorRT, staticColorRT, staticDepthRT, dynDepthRT };
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null) { all[i].Release(); UnityEngine.Object.Destroy(all[i]); }
            idRT = surfaceRT = frontRT = colorRT = staticColorRT = staticDepthRT = dynDepthRT = null;
            // The static cache is invalid once its textures are gone.
            staticAt = -1f;
        }
    }
}
