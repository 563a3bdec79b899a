/*
 * Keeps the crew portraits of a part in step with whether its vessel is active, and bakes each
 * window's interior into a layered probe texture. RWPortraits.Process walks the seats of the
 * part's internal model. On the active vessel it reattaches any kerbal that lacks a portrait or
 * part link; otherwise it tears that kerbal's portrait down. Probes.Get returns one cached
 * ProbeData per probe key and clears its baked flag when the texture is gone. Bake then records
 * draws for up to MaxSources viewpoints, six faces each, and WorldToProbe maps window coordinates
 * into the frame those viewpoints are stored in.
 */
using System;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealWindows
{
    /// <summary>
    /// Keeps the crew portraits of a part in step with whether its vessel is
    /// the active one.
    /// </summary>
    public static class RWPortraits
    {
        /// <summary>
        /// Matches portraits by reference to the Kerbal object, whereas InActiveCrew below matches
        /// by name.
        /// </summary>
        private static bool HasPortrait(Kerbal crew)
        {
            var gallery = KerbalPortraitGallery.Instance;
            for (int p = 0; p < gallery.Portraits.Count; p++)
                if (gallery.Portraits[p].crewMember == crew) return true;
            return false;
        }

        /// <summary>
        /// Items whose kerbal is null are skipped, so they never match.
        /// </summary>
        private static bool InActiveCrew(Kerbal crew)
        {
            var gallery = KerbalPortraitGallery.Instance;
            for (int i = 0; i < gallery.ActiveCrewItems.Count; i++)
            {
                KerbalPortraitGallery.ActiveCrewItem item = gallery.ActiveCrewItems[i];
                if (item.kerbal != null && item.kerbal.name == crew.name) return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the kerbal's state to DEAD before the gallery cleanup; RestorePortrait sets it back
        /// to ALIVE.
        /// </summary>
        private static void DestroyPortrait(Kerbal kerbal)
        {
            kerbal.InPart = null;
            kerbal.SetVisibleInPortrait(false);
            kerbal.state = Kerbal.States.DEAD;

            // Walks backwards so RemoveAt does not shift entries not yet visited; every entry with
            // the same crew name is removed, duplicates included.
            for (int c = KerbalPortraitGallery.Instance.ActiveCrew.Count - 1; c >= 0; c--)
                if (KerbalPortraitGallery.Instance.ActiveCrew[c].crewMemberName == kerbal.crewMemberName)
                    KerbalPortraitGallery.Instance.ActiveCrew.RemoveAt(c);

            // Inactive portraits are despawned first, then this kerbal's own, and the UI controls
            // are refreshed last.
            KerbalPortraitGallery.Instance.DespawnInactivePortraits();
            KerbalPortraitGallery.Instance.DespawnPortrait(kerbal);
            KerbalPortraitGallery.Instance.UIControlsUpdate();
        }

        private static void RestorePortrait(Part part, Kerbal kerbal)
        {
            // Dead or Unowned kerbals are left as they are: no part link, no portrait, no state
            // change.
            if (kerbal.rosterStatus == ProtoCrewMember.RosterStatus.Dead ||
                kerbal.protoCrewMember.type == ProtoCrewMember.KerbalType.Unowned)
                return;

            kerbal.InPart = part;
            kerbal.SetVisibleInPortrait(true);

            // Start runs only when the kerbal is in neither gallery list, with a one-second static
            // overlay and randomizeOnStartup switched off beforehand.
            if (!InActiveCrew(kerbal) && !HasPortrait(kerbal))
            {
                kerbal.staticOverlayDuration = 1f;
                kerbal.randomizeOnStartup = false;
                kerbal.Start();
            }

            kerbal.state = Kerbal.States.ALIVE;
        }

        /// <summary>
        /// Meant to be called repeatedly; each call moves every seated kerbal towards the state
        /// that matches the vessel.
        /// </summary>
        public static void Process(Part part)
        {
            try
            {
                if (part.internalModel == null || KerbalPortraitGallery.Instance == null)
                    return;

                InternalModel model = part.internalModel;

                for (int s = 0; s < model.seats.Count; s++)
                {
                    Kerbal k = model.seats[s].kerbalRef;
                    if (k == null) continue;

                    // On the active vessel a restore happens when InPart points elsewhere or is
                    // null, or no portrait exists. Elsewhere a teardown happens only while a link
                    // or portrait remains, so a kerbal that is already cleared is skipped.
                    if (part.vessel.isActiveVessel)
                    {
                        if (k.InPart != part || !HasPortrait(k))
                            RestorePortrait(part, k);
                    }
                    else if (k.InPart != null || HasPortrait(k))
                    {
                        DestroyPortrait(k);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the seat loop, so later seats wait for the next call; only the
                // message is logged, at verbose level.
                RWLog.Verbose("portrait processing failed for {0}: {1}", part.name, ex.Message);
            }
        }
    }

    /// <summary>
    /// One window's baked surroundings: a small stack of cube faces, one set per
    /// viewpoint along the seats, rendered from the interior meshes.
    /// </summary>
    public class ProbeData
    {
        /// <summary>
        /// A single-channel 2D array with MaxSources * 6 slices, laid out as viewpoint * 6 + face.
        /// </summary>
        public RenderTexture tex;
        public Vector3 centerLocal;   // centre of the baked volume, part local
        /// <summary>
        /// Copied from the shell radius at bake time and sets the far plane of the probe cameras.
        /// </summary>
        public float radius;
        /// <summary>
        /// Number of filled entries in sources; entries past it may hold values from an earlier
        /// bake.
        /// </summary>
        public int sourceCount;
        public bool baked;
        /// <summary>
        /// Time.frameCount when the bake was recorded.
        /// </summary>
        public int bakedFrame;
        public string key;

        /// <summary>
        /// Each entry is the viewpoint's offset from centerLocal, rotated into the model's frame,
        /// with w set to 0.
        /// </summary>
        public readonly Vector4[] sources = new Vector4[Probes.MaxSources]; // probe-local viewpoints

        /// <summary>
        /// A texture that was released or lost makes the probe invalid even when baked is still
        /// set.
        /// </summary>
        public bool Valid => baked && tex != null && tex.IsCreated();
    }

    /// <summary>
    /// Bake and lookup for window probes, cached by probe key.
    /// </summary>
    public static class Probes
    {
        /// <summary>
        /// With 8 sources the texture holds 8 * 6 = 48 slices.
        /// </summary>
        public const int MaxSources = 8;

        /// <summary>
        /// Keyed by PartPortal.probeKey, so portals that share a key share one ProbeData and one
        /// texture.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ProbeData> cache =
            new System.Collections.Generic.Dictionary<string, ProbeData>();

        private static readonly int PID_ProbeCenter = Shader.PropertyToID("_RW_ProbeCenter");

        /// <summary>
        /// Scratch list shared by every Bake and cleared at its start.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> viewPoints =
            new System.Collections.Generic.List<Vector3>();

        public static ProbeData Get(PartPortal p)
        {
            if (!cache.TryGetValue(p.probeKey, out ProbeData d))
            {
                d = new ProbeData { key = p.probeKey };
                cache[p.probeKey] = d;
            }
            // Clearing baked here marks the entry for a fresh bake once its texture has gone.
            if (!d.Valid) d.baked = false;
            return d;
        }

        /// <summary>The whole window-to-probe mapping combined into one matrix.</summary>
        public static Matrix4x4 WorldToProbe(PartPortal p, ProbeData d)
        {
            // The probe frame sits at the world-space shell centre with the model's rotation and
            // unit scale; its inverse is applied after p.map.Matrix, so points pass through the
            // map first and then into the probe frame.
            Transform t = p.model.transform;
            Matrix4x4 probeToWindow = Matrix4x4.TRS(
                t.TransformPoint(d.centerLocal), t.rotation, Vector3.one).inverse;
            return probeToWindow * p.map.Matrix;
        }

        // 90-degree probe cameras.
        public static readonly Vector3[] Fwd = {
            new Vector3(1, 0, 0), new Vector3(-1, 0, 0),
            new Vector3(0, 1, 0), new Vector3(0, -1, 0),
            new Vector3(0, 0, 1), new Vector3(0, 0, -1) };
        /// <summary>
        /// Row i gives camera i's right, up and forward axes; the faces run in the order +X, -X,
        /// +Y, -Y, +Z, -Z, which matches Unity's CubemapFace order.
        /// </summary>
        public static readonly Vector3[] Right = {
            new Vector3(0, 0, -1), new Vector3(0, 0, 1),
            new Vector3(1, 0, 0), new Vector3(1, 0, 0),
            new Vector3(1, 0, 0), new Vector3(-1, 0, 0) };
        public static readonly Vector3[] Up = {
            new Vector3(0, 1, 0), new Vector3(0, 1, 0),
            new Vector3(0, 0, -1), new Vector3(0, 0, 1),
            new Vector3(0, 1, 0), new Vector3(0, 1, 0) };

        /// <summary>
        /// View points the probes are centred on: the eye of each seat (up to
        /// six), their mean when there are several, the midpoints between
        /// neighbours, and side offsets of the first when fewer than three result.
        /// A model without usable seats gets the centre alone.
        /// </summary>
        private static void CollectViewPoints(PartPortal p, Vector3 centre, System.Collections.Generic.List<Vector3> pts)
        {
            // side starts as the model's right axis and is replaced by the first usable seat's
            // right axis.
            System.Collections.Generic.List<InternalSeat> seats = p.model.seats;
            Vector3 side = p.model.transform.right;

            // At most six eyes are collected; seats without a transform add nothing.
            for (int s = 0; seats != null && s < seats.Count && pts.Count < 6; s++)
            {
                InternalSeat seat = seats[s];
                if (seat == null || seat.seatTransform == null) continue;
                Transform t = seat.seatTransform;
                Vector3 eye;
                // Without a kerbal eye, the eye is guessed as the seat's kerbal offset raised 0.4
                // m along the seat's up axis.
                if (seat.kerbalRef != null && seat.kerbalRef.eyeTransform != null)
                    eye = seat.kerbalRef.eyeTransform.position + t.rotation * seat.kerbalEyeOffset;
                else
                    eye = t.TransformPoint(seat.kerbalOffset) + t.up * 0.4f;
                if (pts.Count == 0) side = t.right;
                pts.Add(eye);
            }

            // Worked counts: three seats give 3 eyes, the mean and 2 midpoints, 6 in all; six
            // seats give 6 eyes, the mean and one midpoint before MaxSources stops the loop; one
            // seat gives the eye plus two side points 0.2 m away; two seats give 4.
            int n = pts.Count;
            if (n == 0)
            {
                pts.Add(centre);
                return;
            }

            if (n > 1)
            {
                Vector3 mean = Vector3.zero;
                for (int i = 0; i < n; i++) mean += pts[i];
                pts.Add(mean / n);
            }

            for (int i = 0; i + 1 < n && pts.Count < MaxSources; i++)
                pts.Add((pts[i] + pts[i + 1]) * 0.5f);

            if (pts.Count < 3)
            {
                Vector3 a = pts[0];
                pts.Add(a + side * 0.2f);
                pts.Add(a - side * 0.2f);
            }
        }

        /// <summary>
        /// Draws the interior shell into the probe's cubemap faces from each view
        /// point.
        /// </summary>
        public static bool Bake(CommandBuffer cb, PartPortal p, ProbeData d, Material probeMat)
        {
            // Returns false with no change to the texture or to baked.
            if (p.interiorShell.Count == 0 || p.shellRadius <= 0f) return false;

            // Resolution is clamped to 32 through 512; a change of setting causes reallocation
            // below.
            int res = Mathf.Clamp(RWSettings.probeResolution, 32, 512);

            // Reallocates when the texture is missing, lost, or a different size, releasing and
            // destroying the old one first.
            if (d.tex == null || !d.tex.IsCreated() || d.tex.width != res)
            {
                if (d.tex != null) { d.tex.Release(); UnityEngine.Object.Destroy(d.tex); }
                RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf)
                    ? RenderTextureFormat.RHalf : RenderTextureFormat.RFloat;
                d.tex = new RenderTexture(res, res, 0, fmt, RenderTextureReadWrite.Linear)
                {
                    name = "RW probe " + d.key,
                    dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray,
                    volumeDepth = MaxSources * 6,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    autoGenerateMips = false
                };
                d.tex.Create();
            }

            d.centerLocal = p.shellCenterLocal;
            d.radius = p.shellRadius;
            Transform t = p.model.transform;
            Vector3 centre = t.TransformPoint(d.centerLocal);
            Quaternion rot = t.rotation;

            viewPoints.Clear();
            CollectViewPoints(p, centre, viewPoints);
            d.sourceCount = viewPoints.Count;
            // A 90-degree square frustum with its far plane at twice the radius plus 0.5, e.g.
            // radius 1.5 gives 3.5 m.
            Matrix4x4 proj = Matrix4x4.Perspective(90f, 1f, 0.01f, d.radius * 2f + 0.5f);
            bool stockHidden = p.StockHidden;

            for (int v = 0; v < viewPoints.Count; v++)
            {
                Vector3 from = viewPoints[v];
                // Stored in the same frame WorldToProbe builds: the offset from the centre with
                // the model rotation removed.
                Vector3 flocal = Quaternion.Inverse(rot) * (from - centre);
                d.sources[v] = new Vector4(flocal.x, flocal.y, flocal.z, 0f);
                // The buffer sets the probe centre to this viewpoint before recording its six
                // faces.
                cb.SetGlobalVector(PID_ProbeCenter, from);

                for (int face = 0; face < 6; face++)
                {
                    Vector3 right = rot * Right[face];
                    Vector3 up = rot * Up[face];
                    Vector3 fwd = rot * Fwd[face];

                    Matrix4x4 view = Matrix4x4.identity;
                    // Rows are the camera's right, up and negated forward axes, each translated by
                    // the viewpoint, since view space looks down -Z.
                    view.SetRow(0, new Vector4(right.x, right.y, right.z, -Vector3.Dot(right, from)));
                    view.SetRow(1, new Vector4(up.x, up.y, up.z, -Vector3.Dot(up, from)));
                    view.SetRow(2, new Vector4(-fwd.x, -fwd.y, -fwd.z, Vector3.Dot(fwd, from)));
                    view.SetRow(3, new Vector4(0, 0, 0, 1));

                    // Slice index is v * 6 + face; e.g. viewpoint 2, face 3 writes slice 15.
                    cb.SetRenderTarget(new RenderTargetIdentifier(d.tex, 0,
                        CubemapFace.Unknown, v * 6 + face));
                    // Only colour is cleared, to zero; the texture has no depth buffer.
                    cb.ClearRenderTarget(false, true, Color.clear);
                    cb.SetViewProjectionMatrices(view, proj);

                    for (int i = 0; i < p.interiorShell.Count; i++)
                    {
                        DrawItem item = p.interiorShell[i];
                        Renderer r = item.r;
                        if (r == null || !r.gameObject.activeInHierarchy) continue;
                        // When stock has hidden the interior, disabled shell renderers are still
                        // drawn so the interior stays complete.
                        if (!stockHidden && !r.enabled) continue;
                        // Each renderer is drawn with the probe material, using its own submesh
                        // and pass 0.
                        cb.DrawRenderer(r, probeMat, item.sub, 0);
                    }
                }
            }

            // Marked as baked as soon as the commands are recorded in cb; they only draw when the
            // buffer is executed.
            d.baked = true;
            d.bakedFrame = Time.frameCount;
            RWLog.Info("probe baked for {0} ({1} shell draws, {2} view points, radius {3:F2} m, {4}px)",
                d.key, p.interiorShell.Count, d.sourceCount, d.radius, res);
            return true;
        }
    }
}
