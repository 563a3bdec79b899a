/*
 * Finds this platform's shader bundle under the mod's root, picks out the RealWindows shaders by
 * name and publishes them as static fields. Ready needs only the id, composite, hull and probe
 * shaders; the cover and behind-depth shaders are optional. Load does its work once and afterwards
 * just reports Ready. If any required shader is unsupported by the graphics device, it clears
 * those four fields so Ready reads false.
 */
using System;
using System.IO;
using UnityEngine;

namespace RealWindows
{
    /// <summary>
    /// Loads the shaders from the mod's .shaders asset bundle.
    /// Bundles are per-platform, so the file name carries the platform.
    /// Build with tools/build_shaders.py.
    /// </summary>
    public static class ShaderBundle
    {
        public static bool Ready
        {
            get { return IdShader != null && CompositeShader != null && HullShader != null && ProbeShader != null; }
        }

        public static Shader IdShader;
        public static Shader CompositeShader;
        public static Shader HullShader;
        public static Shader ProbeShader;
        public static Shader CoverShader;      // window cover meshes
        public static Shader BehindDepthShader;
        public const string IdShaderName = "Hidden/RealWindows/Id";
        public const string CompositeShaderName = "Hidden/RealWindows/Composite";
        public const string HullShaderName = "Hidden/RealWindows/Hull";
        public const string ProbeShaderName = "Hidden/RealWindows/Probe";
        public const string CoverShaderName = "Hidden/RealWindows/Cover";
        public const string BehindDepthShaderName = "Hidden/RealWindows/BehindDepth";

        /// <summary>
        /// Set before any file access so a failed load is not retried; later calls just report
        /// Ready, which reflects whatever the first attempt left in the fields.
        /// </summary>
        static bool attempted;

        public static bool Load()
        {
            if (attempted) return Ready;
            attempted = true;

            string platform;
            // Any platform other than the two named players, including the Windows player and
            // every editor, uses the windows bundle.
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer: platform = "osx"; break;
                case RuntimePlatform.LinuxPlayer: platform = "linux"; break;
                default: platform = "windows"; break;
            }

            string path = Path.Combine(RWSettings.RootPath, "Shaders/realwindows-" + platform + ".shaders");
            try
            {
                if (!File.Exists(path))
                {
                    RWLog.Error("shader bundle missing: {0} - build it with tools/build_shaders.py", path);
                    return false;
                }
                AssetBundle b = AssetBundle.LoadFromFile(path);
                if (b == null)
                {
                    RWLog.Error("shader bundle failed to load: {0}", path);
                    return false;
                }
                // Shaders whose names match none of the six constants are ignored; if two share a
                // name, the later one in the array wins.
                Shader[] all = b.LoadAllAssets<Shader>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].name == IdShaderName) IdShader = all[i];
                    else if (all[i].name == CompositeShaderName) CompositeShader = all[i];
                    else if (all[i].name == HullShaderName) HullShader = all[i];
                    else if (all[i].name == ProbeShaderName) ProbeShader = all[i];
                    else if (all[i].name == CoverShaderName) CoverShader = all[i];
                    else if (all[i].name == BehindDepthShaderName) BehindDepthShader = all[i];
                }
                // Pure shader containers: the Shader objects keep their own
                // references, so unloading the bundle frees only the container.
                b.Unload(false);

                // CoverShader and BehindDepthShader are not part of this check, so a bundle
                // without them still loads.
                if (!Ready)
                {
                    RWLog.Error("shader bundle {0} is missing shaders (id={1}, composite={2}, hull={3}, probe={4}) - rebuild it",
                        path, IdShader != null, CompositeShader != null, HullShader != null, ProbeShader != null);
                    return false;
                }
                if (!IdShader.isSupported || !CompositeShader.isSupported || !HullShader.isSupported || !ProbeShader.isSupported)
                {
                    RWLog.Error("shaders not supported on {0} (id={1}, composite={2}, hull={3}, probe={4}) - bundle built without this graphics API?",
                        SystemInfo.graphicsDeviceType, IdShader.isSupported, CompositeShader.isSupported,
                        HullShader.isSupported, ProbeShader.isSupported);
                    // Only the four required fields are cleared; CoverShader and BehindDepthShader
                    // keep whatever was found in the bundle.
                    ProbeShader = null;
                    HullShader = null;
                    CompositeShader = null;
                    IdShader = null;
                    return false;
                }
                // Without a supported cover shader, windows get no cut-outs.
                if (CoverShader != null && !CoverShader.isSupported)
                    CoverShader = null;
                RWLog.Info("shaders loaded from {0} ({1}){2}", path, SystemInfo.graphicsDeviceType,
                    CoverShader == null ? ", no window cut-outs" : "");
                return true;
            }
            catch (Exception e)
            {
                RWLog.Error("shader bundle load threw: {0}", e);
                return false;
            }
        }
    }
}
