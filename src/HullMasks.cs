using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealWindows {
    ///<summary>
    /// A per-pixel mask of which part of each material is glass, baked
    /// once per material from the evidence the shader renders and cached.
    ///</summary>
    public static class HullMasks {

        static readonly Dictionary<string, MaskData> cache = new Dictionary<string, MaskData>();
        static readonly Dictionary<Mesh, RectInt> uvTiles = new Dictionary<Mesh, RectInt>();

        static readonly int PID_ProbeTex = Shader.PropertyToID("_RW_ProbeTex");
        static readonly int PID_WorldToProbe = Shader.PropertyToID("_RW_WorldToProbe");
        static readonly int PID_Sources = Shader.PropertyToID("_RW_Sources");
        static readonly int PID_SourceCount = Shader.PropertyToID("_RW_SourceCount");
        static readonly int PID_GlassTex = Shader.PropertyToID("_RW_GlassTex");
        static readonly int PID_GlassST = Shader.PropertyToID("_RW_GlassST");
        static readonly int PID_GlassChannel = Shader.PropertyToID("_RW_GlassChannel");
        static readonly int PID_LightTex = Shader.PropertyToID("_RW_LightTex");
        static readonly int PID_LightST = Shader.PropertyToID("_RW_LightST");
        static readonly int PID_UvOffset = Shader.PropertyToID("_RW_UvOffset");
        static readonly int PID_HasLight = Shader.PropertyToID("_RW_HasLight");

        ///<summary>The material's mask, or null if this one cannot have one.</summary>
        public static MaskData For(PartPortal p, Renderer r, GlassInfo g) {
            if (g == null || !UvMaskable(r))
                return null;

            // A named alpha material gets its own mask, keyed on the
            // renderer's name and the colour map.
            if (g.channel == 6) {
                // Named alpha masks need a colour map and a material mode other than 0; otherwise
                // no mask is made.
                if (!g.named || g.albedo == null || RWSettings.materialMode == 0)
                    return null;
                // The renderer name is part of the key, so two renderers sharing a colour map
                // still get separate masks.
                var namedKey = p.probeKey + "|" + r.name + "|" + Id(g.albedo) + "|named";
                MaskData namedMask;
                if (!cache.TryGetValue(namedKey, out namedMask)) {
                    namedMask = new MaskData { key = namedKey, named = true };
                    cache[namedKey] = namedMask;
                }
                return namedMask;
            }

            // A material that carries explicit glass is worth baking as it
            // is; one without it is read from the openings instead.
            bool fromOpenings = !g.informative;
            if (fromOpenings) {
                // Nothing but a colour map: without one there is nothing
                // to read.
                if (g.albedo == null || RWSettings.materialMode == 0)
                    return null;
            }
            // Materials sharing probe, glass texture, lightmap and colour map share one mask, so
            // one bake serves all of them.
            var key = p.probeKey + "|" + Id(g.tex) + "|" + Id(g.light) + "|" + Id(g.albedo)
                      + (fromOpenings ? "|open" : "");
            MaskData mask;
            if (!cache.TryGetValue(key, out mask)) {
                mask = new MaskData { key = key, fromOpenings = fromOpenings };
                cache[key] = mask;
            }
            return mask;
        }

        public static string WhyNoMask(Renderer r, GlassInfo g) {
            if (g == null) return "no material info";
            if (r == null) return "no renderer";
            if (!UvMaskable(r))
                return "UVs spread over more than " + RWSettings.maxUvTiles
                    + " tiles (per-pixel probe, or solid if the part has other windows)";
            if (g.albedo == null)
                return "no colour map (per-pixel probe, or solid if the part has other windows)";
            if (RWSettings.materialMode == 0) return "materialMode Off";
            return "unknown";
        }

        /// <summary>
        /// A missing texture contributes 0 to a cache key.
        /// </summary>
        static int Id(Texture t) { return t != null ? t.GetInstanceID() : 0; }

        ///<summary>
        /// The integer tiles covered by a mesh's UVs, cached per mesh.
        ///</summary>
        static bool UvTiles(Renderer r, out RectInt tiles) {
            // Set before any early return, since an out parameter must be assigned on every path.
            tiles = new RectInt(0, 0, 0, 0);
            var smr = r as SkinnedMeshRenderer;
            var mf = smr == null ? r.GetComponent<MeshFilter>() : null;
            var mesh = smr != null ? smr.sharedMesh : (mf != null ? mf.sharedMesh : null);
            if (mesh == null) return false;
            if (uvTiles.TryGetValue(mesh, out tiles)) return true;

            tiles = new RectInt(0, 0, 0, 0);
            if (mesh.isReadable) {
                var uv = mesh.uv;
                if (uv.Length > 0) {
                    float minX = float.MaxValue, minY = float.MaxValue;
                    float maxX = float.MinValue, maxY = float.MinValue;
                    for (int i = 0; i < uv.Length; i++) {
                        minX = Mathf.Min(minX, uv[i].x); maxX = Mathf.Max(maxX, uv[i].x);
                        minY = Mathf.Min(minY, uv[i].y); maxY = Mathf.Max(maxY, uv[i].y);
                    }
                    // A 0.001 guard each way, so vertices sitting exactly on
                    // a tile edge do not spill into the next tile.
                    int x0 = Mathf.FloorToInt(minX + 0.001f), y0 = Mathf.FloorToInt(minY + 0.001f);
                    // The tile range is inclusive, so width and height count extra tiles: UVs
                    // spanning 0..2 give x0 0, x1 1, width 1, two tiles.
                    int x1 = Mathf.Max(x0, Mathf.CeilToInt(maxX - 0.001f) - 1);
                    int y1 = Mathf.Max(y0, Mathf.CeilToInt(maxY - 0.001f) - 1);
                    tiles = new RectInt(x0, y0, x1 - x0, y1 - y0);
                }
            }
            // Unreadable or UV less: empty. Looked up once either way.
            uvTiles[mesh] = tiles;
            return true;
        }

        static bool UvMaskable(Renderer r) {
            RectInt tiles;
            // Width and height are one less than the tile count, hence the +1; a 2x3 spread is 6
            // tiles. A mesh with no UVs reads as a single tile.
            return UvTiles(r, out tiles) && (tiles.width + 1) * (tiles.height + 1) <= RWSettings.maxUvTiles;
        }

        ///<summary>
        /// One unbaked material per call, so the CPU readback and the region
        /// solve never happen on more than one per frame. Returns true if a
        /// material was baked, so the driver keeps going next frame.
        ///</summary>
        public static bool BakeNext(PartPortal p, ProbeData probe, Material hullMat) {
            for (int i = 0; i < p.exterior.Count; i++) {
                var m = p.exterior[i].mask;
                if (m == null || m.done)
                    continue;
                // Failed or not, try once.
                m.done = true;
                try { Bake(p, probe, hullMat, m, p.exterior[i].glass); }
                catch (Exception e) { RWLog.Error("mask bake failed for {0}: {1}", m.key, e); }
                // True even after a failure, so the driver still comes back for the next material.
                return true;
            }
            return false;
        }

        static void Bake(PartPortal p, ProbeData probe, Material hullMat, MaskData mask, GlassInfo first) {
            int w, h;
            Size(first, out w, out h);
            int count = w * h;

            // The active target is restored only after ReadBack and the flip check, both of which
            // change it.
            var saved = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);

            var cb = new CommandBuffer { name = "RealWindows mask bake" };
            using (cb) {
                cb.SetRenderTarget(rt);
                // Cleared to zero, so undrawn pixels carry no evidence.
                cb.ClearRenderTarget(false, true, Color.clear);
                cb.SetGlobalTexture(PID_ProbeTex, probe.tex);
                cb.SetGlobalMatrix(PID_WorldToProbe, Probes.WorldToProbe(p, probe));
                cb.SetGlobalVectorArray(PID_Sources, probe.sources);
                cb.SetGlobalFloat(PID_SourceCount, probe.sourceCount);
                cb.SetGlobalFloat("_RW_WallMargin", RWSettings.probeWallMargin);

                for (int i = 0; i < p.exterior.Count; i++) {
                    var di = p.exterior[i];
                    if (di.mask != mask || di.r == null || !di.r.gameObject.activeInHierarchy)
                        continue;
                    var g = di.glass;
                    // Channel 6 is named alpha, which has no glass channel to sample, so 0 goes to
                    // the shader instead.
                    cb.SetGlobalFloat(PID_GlassChannel, g.channel == 6 ? 0 : g.channel);
                    cb.SetGlobalTexture(PID_GlassTex, g.tex != null ? g.tex : Texture2D.blackTexture);
                    cb.SetGlobalVector(PID_GlassST, g.st);
                    cb.SetGlobalFloat(PID_HasLight, g.light != null ? 1f : 0f);
                    cb.SetGlobalTexture(PID_LightTex, g.light != null ? g.light : Texture2D.blackTexture);
                    cb.SetGlobalVector(PID_LightST, g.lightST);

                    // One copy per unit tile the UVs cover, shifted so a
                    // wrapped window lands on every tile it appears on.
                    RectInt tiles;
                    UvTiles(di.r, out tiles);
                    for (int ty = tiles.y; ty <= tiles.y + tiles.height; ty++)
                        for (int tx = tiles.x; tx <= tiles.x + tiles.width; tx++) {
                            // Any tile other than the origin makes the final texture wrap with
                            // Repeat rather than Clamp.
                            if (tx != 0 || ty != 0)
                                mask.tiled = true;
                            cb.SetGlobalVector(PID_UvOffset, new Vector4(-tx, -ty, 0, 0));
                            // Drawn with shader pass 1 of the hull material.
                            cb.DrawRenderer(di.r, hullMat, di.sub, 1);
                        }
                }
                Graphics.ExecuteCommandBuffer(cb);
            }

            var px = ReadBack(rt, w, h);
            RenderTexture.ReleaseTemporary(rt);

            // Unpack on the CPU.
            var gloss = new byte[count];
            var lightA = new byte[count];
            var open = new byte[count];
            var cover = new byte[count];
            for (int i = 0; i < count; i++) {
                // r: glass, g: opening, b: coverage, a: light.
                gloss[i] = px[i].r;
                open[i] = px[i].g;
                cover[i] = px[i].b;
                lightA[i] = px[i].a;
            }

            // The first material's albedo, read through a blit so a
            // non-readable texture works too.
            var albedo = new byte[count * 3];
            int tol = RWSettings.colourTolerance;
            if (first.albedo != null) {
                var colour = BlitRead(first.albedo, w, h);
                for (int i = 0; i < count; i++) {
                    albedo[i * 3] = colour[i].r;
                    albedo[i * 3 + 1] = colour[i].g;
                    albedo[i * 3 + 2] = colour[i].b;
                }
            } else {
                // A tolerance of -1 tells the solver there is no colour to compare against; the
                // albedo bytes stay zero.
                tol = -1; // No colour map to compare against.
            }

            // Whether the material's texture is mirrored vertically against
            // the rendered evidence; if so, every channel is flipped back.
            bool flipped = IsFlipped(first, gloss, lightA, cover, w, h);
            // Every channel is flipped together so the evidence stays aligned pixel for pixel; the
            // albedo is not.
            if (flipped) {
                FlipRows(gloss, w, h);
                FlipRows(lightA, w, h);
                FlipRows(open, w, h);
                FlipRows(cover, w, h);
            }

            RenderTexture.active = saved;

            // Whether any window on the part has a lightmap.
            bool partLit = false;
            for (int i = 0; i < p.exterior.Count && !partLit; i++)
                partLit = p.exterior[i].glass != null
                          && p.exterior[i].glass.light != null;

            var prms = new MaskParams {
                partLit = partLit,
                seedGloss = (byte)Mathf.Clamp(RWSettings.glassThreshold * 255f, 1f, 255f),
                seedLight = (byte)Mathf.Clamp(RWSettings.lightThreshold * 255f, 1f, 255f),
                // Rounded up and at least 1, so a small opening fraction
                // does not truncate to 0.
                openEvidence = (byte)Mathf.Clamp(Mathf.Ceil(RWSettings.probeOpenFraction * 255f), 1f, 255f),
                minOpenFraction = RWSettings.regionMinOpen,
                minOpenLit = RWSettings.regionMinOpenLit,
                tintThreshold = RWSettings.tintThreshold,
                hasLightmap = first.light != null,
                seedFromOpenings = mask.fromOpenings,
                seedAllCovered = mask.named,
                minArea = Mathf.Max(8, count / 40000),
                colourTolerance = tol,
                growLimit = RWSettings.growLimit,
                islandFill = RWSettings.islandFill,
                acceptAll = RWSettings.materialMode == 3,
                addOpenings = RWSettings.materialMode == 2,
            };
            var report = new List<string>();
            var regionOut = MaskRegions.Build(w, h, gloss, lightA, open, cover, albedo, prms, report);

            int windowPixels = 0;
            for (int i = 0; i < count; i++)
                if (regionOut[i] >= 128) windowPixels++;
            mask.hasWindow = windowPixels > 0;

            if (RWSettings.dumpMasks)
                Dump(mask.key, w, h, regionOut, open, gloss, lightA, cover);

            int rejected = 0;
            string rejectedInfo = "";
            // Entries starting with "rejected" are only counted; every other report is listed in
            // the log.
            for (int r = 0; r < report.Count; r++)
                if (report[r].StartsWith("rejected")) rejected++;
                else rejectedInfo += " [" + report[r] + "]";
            // Truncated to 600 characters so one bake cannot flood the log.
            if (rejectedInfo.Length > 600) rejectedInfo = rejectedInfo.Substring(0, 600) + " ...";

            RWLog.Info("mask {0}: {1}x{2}{3}, {4:P1} window, {5} regions rejected:{6}",
                mask.key, w, h, flipped ? " (flipped)" : "",
                (float)windowPixels / count, rejected, rejectedInfo);

            // A material with no explicit glass and no accepted window gets no texture, so
            // mask.tex stays null.
            if (mask.fromOpenings && windowPixels == 0)
                return;
            if (mask.named && windowPixels == 0) {
                // Named alpha wanted a mask and nothing was accepted.
                mask.namedRejected = report.Count > 0;
                return;
            }

            // No regions reported and no lightmap: no texture is kept.
            if (report.Count == 0 && first.light == null)
                return;

            var tex = new Texture2D(w, h, TextureFormat.R8, false, true);
            tex.name = "RW mask " + mask.key;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = mask.tiled ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            tex.LoadRawTextureData(regionOut);
            // The second argument makes the texture non-readable, freeing its CPU copy.
            tex.Apply(false, true);
            mask.tex = tex;
        }

        static void Size(GlassInfo g, out int w, out int h) {
            // The mask takes the size of the colour map, else the glass texture, else the
            // lightmap, else 512.
            var t = g.albedo != null ? g.albedo : (g.tex != null ? g.tex : g.light);
            w = t != null ? t.width : 512;
            h = t != null ? t.height : 512;
            int cap = Mathf.Clamp(RWSettings.maskResolution, 64, 4096);
            // Width and height are halved together until both fit the cap, keeping the aspect:
            // 8192x2048 with cap 2048 becomes 2048x512.
            while (w > cap || h > cap) { w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2); }
        }

        static Color32[] ReadBack(RenderTexture rt, int w, int h) {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            try {
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                return tex.GetPixels32();
            } finally {
                // The temporary texture is destroyed even if the readback throws.
                UnityEngine.Object.Destroy(tex);
            }
        }

        ///<summary>
        /// Reads a texture at the given size through a temporary render
        /// target, so non-readable textures can be read too.
        ///</summary>
        static Color32[] BlitRead(Texture src, int w, int h) {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            try {
                Graphics.Blit(src, rt);
                return ReadBack(rt, w, h);
            } finally {
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        static bool IsFlipped(GlassInfo g, byte[] gloss, byte[] light, byte[] cover, int w, int h) {
            bool isLight = g.light != null;
            var tex = isLight ? g.light : g.tex;
            if (tex == null) return false;
            // Only plain UVs are checked.
            if ((isLight ? g.lightST : g.st) != new Vector4(1f, 1f, 0f, 0f)) return false;

            var colors = BlitRead(tex, w, h);
            // Channel 5 is used to read lightmap evidence.
            int ch = isLight ? 5 : g.channel;
            var evidence = isLight ? light : gloss;
            // Difference of the covered evidence from the texture read in
            // place and read from the mirrored row.
            long same = 0;
            long mirrored = 0;
            // Every second pixel each way.
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2) {
                    int i = y * w + x;
                    if (cover[i] == 0) continue;
                    same += System.Math.Abs(evidence[i] - (int)(MaterialGlass.Channel(colors[i], ch) * 255f));
                    mirrored += System.Math.Abs(evidence[i] - (int)(MaterialGlass.Channel(colors[(h - 1 - y) * w + x], ch) * 255f));
                }
            // Flipped only when the mirrored read fits at least twice as well, so an ambiguous
            // match leaves the mask as it is.
            return mirrored * 2 < same;
        }

        static void FlipRows(byte[] v, int w, int h) {
            var row = new byte[w];
            // An odd height leaves the middle row in place.
            for (int y = 0; y < h / 2; y++) {
                int a = y * w, b = (h - 1 - y) * w;
                Array.Copy(v, a, row, 0, w);
                Array.Copy(v, b, v, a, w);
                Array.Copy(row, 0, v, b, w);
            }
        }

        static void Dump(string key, int w, int h, byte[] result, byte[] open, byte[] gloss,
                         byte[] light, byte[] cover) {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            try {
                var px = new Color32[w * h];
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(result[i], open[i], Math.Max(gloss[i], light[i]),
                        cover[i] != 0 ? (byte)255 : (byte)0x60);
                tex.SetPixels32(px);
                var dir = System.IO.Path.Combine(RWSettings.RootPath, "PluginData/masks");
                System.IO.Directory.CreateDirectory(dir);
                var name = key;
                // Keys contain '|', which cannot appear in a file name on some systems, so it is
                // replaced.
                foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            } catch (Exception e) {
                RWLog.Warn("mask dump failed for {0}: {1}", key, e.Message);
            } finally {
                UnityEngine.Object.Destroy(tex);
            }
        }
    }
}
