using System;
using System.IO;
using UnityEngine;

namespace RealWindows
{
    /// <summary>
    /// Loads the four custom shaders from the per-platform asset bundle. Callers should check Ready
    /// or the result of Load before using them.
    /// </summary>
    public static class ShaderBundle
    {
        public const string IdShaderName = "Hidden/RealWindows/Id";
        public const string CompositeShaderName = "Hidden/RealWindows/Composite";
        public const string HullShaderName = "Hidden/RealWindows/Hull";
        public const string ProbeShaderName = "Hidden/RealWindows/Probe";

        public static Shader IdShader, CompositeShader, HullShader, ProbeShader;
        static bool attempted;

        public static bool Ready
        {
            get
            {
                return IdShader != null && CompositeShader != null
                    && HullShader != null && ProbeShader != null;
            }
        }

        public static bool Load()
        {
            // Only one attempt per session; after a failure, every later call returns false
            // without retrying.
            if (attempted) return Ready;
            attempted = true;

            string suffix;
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer: suffix = "osx"; break;
                case RuntimePlatform.LinuxPlayer: suffix = "linux"; break;
                // Any platform other than the macOS and Linux players, including the editor, loads
                // the Windows bundle.
                default: suffix = "windows"; break;
            }

            string path = Path.Combine(RWSettings.RootPath,
                "Shaders/realwindows-" + suffix + ".shaders");

            try
            {
                if (!File.Exists(path))
                {
                    RWLog.Error(
                        "shader bundle missing: {0} - build it with tools/build_shaders.py", path);
                    return false;
                }

                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    RWLog.Error("shader bundle failed to load: {0}", path);
                    return false;
                }

                Shader[] all = bundle.LoadAllAssets<Shader>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].name == IdShaderName) IdShader = all[i];
                    else if (all[i].name == CompositeShaderName) CompositeShader = all[i];
                    else if (all[i].name == HullShaderName) HullShader = all[i];
                    else if (all[i].name == ProbeShaderName) ProbeShader = all[i];
                }

                // Unload(false) frees the bundle but keeps the shaders already loaded from it, so
                // the references above stay valid.
                bundle.Unload(false);

                if (!Ready)
                {
                    RWLog.Error(
                        "shader bundle {0} is missing shaders (id={1}, composite={2}, hull={3}, probe={4}) - rebuild it",
                        path, IdShader != null, CompositeShader != null,
                        HullShader != null, ProbeShader != null);
                    return false;
                }

                if (!IdShader.isSupported || !CompositeShader.isSupported
                    || !HullShader.isSupported || !ProbeShader.isSupported)
                {
                    RWLog.Error(
                        "shaders not supported on {0} (id={1}, composite={2}, hull={3}, probe={4}) - bundle built without this graphics API?",
                        SystemInfo.graphicsDeviceType, IdShader.isSupported,
                        CompositeShader.isSupported, HullShader.isSupported,
                        ProbeShader.isSupported);
                    // All four are cleared so Ready becomes false and nothing renders with only
                    // part of the shader set.
                    ProbeShader = null;
                    HullShader = null;
                    CompositeShader = null;
                    IdShader = null;
                    return false;
                }

                RWLog.Info("shaders loaded from {0} ({1})", path, SystemInfo.graphicsDeviceType);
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
