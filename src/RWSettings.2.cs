using UnityEngine;
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

// Reads GameData/RealWindows/settings.cfg. Defaults live here; delete or comment
// a line out to keep that default.
namespace RealWindows
{
    /// <summary>
    /// Static store for the add-on's tunables. Every field keeps its default unless settings.cfg
    /// supplies a value that parses, so a missing or malformed entry never blanks a setting.
    /// </summary>
    public static class RWSettings
    {
        static bool loaded;

        public static string RootPath
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RealWindows"); }
        }

        public static void Load()
        {
            // Runs once per session: later calls return at once, even if the first attempt failed
            // or threw, so editing the file needs a restart to take effect.
            if (loaded) return;
            loaded = true;

            string cfg = Path.Combine(RootPath, "settings.cfg");
            try
            {
                if (!File.Exists(cfg))
                {
                    RWLog.Warn("settings.cfg not found at {0} - using defaults", cfg);
                    return;
                }
                // Values must sit inside a RealWindows node; top-level keys in the file are
                // ignored.
                ConfigNode file = ConfigNode.Load(cfg);
                ConfigNode root = file == null ? null : file.GetNode("RealWindows");
                if (root == null)
                {
                    RWLog.Warn("settings.cfg has no RealWindows node - using defaults");
                    return;
                }

                Bool(root, "enabled", ref enabled);
                Float(root, "maxDistance", ref maxDistance);
                Float(root, "occluderDistance", ref occluderDistance);
                Int(root, "maxInteriors", ref maxInteriors);
                Bool(root, "includeInactiveVessels", ref includeInactiveVessels);
                Bool(root, "createMissingInteriors", ref createMissingInteriors);
                Int(root, "createPerFrame", ref createPerFrame);

                Float(root, "groupPositionTolerance", ref groupPositionTolerance);
                Float(root, "groupAngleTolerance", ref groupAngleTolerance);
                Float(root, "renderScale", ref renderScale);
                Str(root, "interiorRenderingPath", ref interiorRenderingPath);
                Str(root, "compositeEvent", ref compositeEvent);
                Bool(root, "useSceneDepth", ref useSceneDepth);
                Bool(root, "aimIvaSunPerGroup", ref aimIvaSunPerGroup);
                Float(root, "minWindowPixels", ref minWindowPixels);
                Bool(root, "interiorShadows", ref interiorShadows);
                Float(root, "interiorRefresh", ref interiorRefresh);
                Float(root, "interiorRedrawMove", ref interiorRedrawMove);
                Float(root, "interiorRedrawTurn", ref interiorRedrawTurn);
                Bool(root, "kerbalShadows", ref kerbalShadows);
                Bool(root, "renderNeighbours", ref renderNeighbours);
                Bool(root, "showInteriorWhenInside", ref showInteriorWhenInside);
                Bool(root, "ivaView", ref ivaView);
                Bool(root, "centrifugeDeployTwist", ref centrifugeDeployTwist);
                Bool(root, "insideRedraw", ref insideRedraw);
                Str(root, "insideCompositeEvent", ref insideCompositeEvent);
                Bool(root, "hideDepthMasks", ref hideDepthMasks);
                Bool(root, "seeIntoNeighbours", ref seeIntoNeighbours);
                Int(root, "maxUvTiles", ref maxUvTiles);
                Float(root, "transmission", ref transmission);
                Float(root, "feather", ref feather);
                Float(root, "glassReflection", ref glassReflection);
                Float(root, "glassSpecular", ref glassSpecular);
                Float(root, "glassSmoothness", ref glassSmoothness);
                Float(root, "glassDirt", ref glassDirt);
                Float(root, "glassDirtScale", ref glassDirtScale);
                String tmm = root.GetValue("materialMode");
                if (!String.IsNullOrEmpty(tmm))
                {
                    tmm = tmm.Trim().ToLowerInvariant();
                    // Any word other than off, union or trust, such as a misspelling, falls back
                    // to mode 1, which is also the default.
                    materialMode = tmm == "off" ? 0 : tmm == "union" ? 2 : tmm == "trust" ? 3 : 1;
                }
                Float(root, "lightThreshold", ref lightThreshold);
                Float(root, "lightMinFraction", ref lightMinFraction);
                Float(root, "glassThreshold", ref glassThreshold);
                Float(root, "glassMinFraction", ref glassMinFraction);
                Float(root, "glassMaxFraction", ref glassMaxFraction);
                Float(root, "regionMinOpen", ref regionMinOpen);
                Float(root, "regionMinOpenLit", ref regionMinOpenLit);
                Int(root, "tintThreshold", ref tintThreshold);
                Int(root, "colourTolerance", ref colourTolerance);
                Float(root, "growLimit", ref growLimit);
                Float(root, "islandFill", ref islandFill);
                Int(root, "maskResolution", ref maskResolution);
                Bool(root, "dumpMasks", ref dumpMasks);
                Float(root, "probeOpenFraction", ref probeOpenFraction);
                Float(root, "probeWallMargin", ref probeWallMargin);
                Int(root, "probeResolution", ref probeResolution);
                Float(root, "hullEpsilon", ref hullEpsilon);
                Float(root, "sceneDepthEpsilon", ref sceneDepthEpsilon);
                Int(root, "debugMode", ref debugMode);
                Bool(root, "verboseLogging", ref verboseLogging);
                Float(root, "flipY", ref flipY);

                String col = root.GetValue("glassTint");
                if (!String.IsNullOrEmpty(col))
                {
                    // Needs at least three comma-separated numbers; a fourth is ignored and alpha
                    // is always 1. One bad number throws, and the outer catch then abandons every
                    // setting read after this point.
                    String[] parts = col.Split(',');
                    if (parts.Length >= 3)
                    {
                        glassTint = new Color(
                            Parse(parts[0]), Parse(parts[1]), Parse(parts[2]), 1f);
                    }
                }

                String ex = root.GetValue("excludeParts");
                if (!String.IsNullOrEmpty(ex))
                {
                    // Both | and , separate names, and empty pieces are skipped, so "a||b," yields
                    // two names. Names go through NormalizePartName so they match the form
                    // IsExcluded compares against.
                    String[] parts = ex.Split(new String[] { "|", "," }, StringSplitOptions.None);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        String name = parts[i].Trim();
                        if (name.Length > 0) excludeParts.Add(NormalizePartName(name));
                    }
                }

                debugCycleKey = Key(root, "debugCycleKey", debugCycleKey);
                String tkeyv = root.GetValue("toggleKey");
                // A present but unparsable combo keeps the previous Alt+F8 default and only logs a
                // warning.
                if (tkeyv != null)
                {
                    KeyCombo p = KeyCombo.Parse(tkeyv);
                    if (p != null)
                    {
                        toggleKey = p;
                    }
                    else
                    {
                        RWLog.Warn("unknown toggleKey '{0}'", tkeyv);
                    }
                }
                Bool(root, "startEnabled", ref startEnabled);
                alignmentDumpKey = Key(root, "alignmentDumpKey", alignmentDumpKey);

                // Clamps run after every read so a bad file cannot push these out of range. For
                // example, renderScale 5 becomes 2, and createPerFrame 0 becomes 1.
                if (renderScale < 0.25f) renderScale = 0.25f;
                if (renderScale > 2f) renderScale = 2f;
                if (createPerFrame < 1) createPerFrame = 1;
                if (maxInteriors < 1) maxInteriors = 1;

                RWLog.Info("settings loaded (maxDistance={0}, maxInteriors={1}, path={2}, event={3}, excluded={4})",
                    maxDistance, maxInteriors, interiorRenderingPath, compositeEvent, excludeParts.Count);
            }
            catch (Exception e)
            {
                // keep the defaults - a bad settings file must not cost the player their windows
                RWLog.Error("settings.cfg failed to load - using defaults: {0}", e.Message);
            }
        }

        public static String NormalizePartName(String name)
        {
            // Dots become underscores, so "foo.bar" and "foo_bar" count as the same part. A null
            // name gives an empty string, so no exclusion entry can match it.
            return name == null ? "" : name.Replace('.', '_').Trim();
        }

        public static bool IsExcluded(Part p)
        {
            // The Count check skips the normalisation work when nothing is excluded. The set
            // ignores case, so "MK1Pod" matches "mk1pod".
            return excludeParts.Count > 0
                && excludeParts.Contains(NormalizePartName(p.name));
        }

        /// <summary>
        /// Unlike the TryParse helpers below, this throws on bad input. The invariant culture means
        /// "0.92" parses the same on every system locale.
        /// </summary>
        static float Parse(String s) { return Single.Parse(s.Trim(), CultureInfo.InvariantCulture); }

        /// <summary>
        /// Float, Int, Bool and Str each leave v unchanged when the key is missing, empty or
        /// unparsable, so the field default survives.
        /// </summary>
        static void Float(ConfigNode n, String k, ref float v)
        {
            String s = n.GetValue(k);
            float f;
            if (!String.IsNullOrEmpty(s) && Single.TryParse(s.Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out f)) v = f;
        }

        static void Int(ConfigNode n, String k, ref int v)
        {
            String s = n.GetValue(k);
            int i;
            if (!String.IsNullOrEmpty(s) && Int32.TryParse(s.Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) v = i;
        }

        static void Bool(ConfigNode n, String k, ref bool v)
        {
            String s = n.GetValue(k);
            bool b;
            // Boolean.TryParse accepts only true or false, in any letter case; "1" or "yes" keep
            // the default.
            if (!String.IsNullOrEmpty(s) && Boolean.TryParse(s.Trim(), out b)) v = b;
        }

        static void Str(ConfigNode n, String k, ref string v)
        {
            string s = n.GetValue(k);
            if (!String.IsNullOrEmpty(s)) v = s.Trim();
        }

        static KeyCode Key(ConfigNode n, String k, KeyCode def)
        {
            String s = n.GetValue(k);
            if (String.IsNullOrEmpty(s)) return def;
            // Key names ignore case, so "f9" works. An unknown name logs a warning and keeps def.
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true); }
            catch (Exception) { RWLog.Warn("unknown key '{0}' for {1}", s, k); return def; }
        }

        public static bool enabled = true;
        public static float maxDistance = 150f;

        public static float occluderDistance = 400f;

        public static int maxInteriors = 32;
        public static bool includeInactiveVessels = true;
        public static bool createMissingInteriors = true;
        public static int createPerFrame = 1;
        /// <summary>
        /// Filled by Load only; entries are already normalised and compared without regard to case.
        /// </summary>
        public static HashSet<string> excludeParts = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        public static float groupPositionTolerance = 0.002f;
        public static float groupAngleTolerance = 0.05f;

        public static float renderScale = 1f;
        public static string interiorRenderingPath = "Forward";
        public static string compositeEvent = "AfterForwardOpaque";
        public static bool useSceneDepth = true;

        public static bool aimIvaSunPerGroup = true;
        public static float minWindowPixels = 12f;
        public static bool interiorShadows = true;
        public static float interiorRefresh = 1f;
        public static float interiorRedrawMove = 0.0005f;
        public static float interiorRedrawTurn = 0.01f;

        public static bool kerbalShadows = false;
        public static bool renderNeighbours = true;
        public static bool showInteriorWhenInside = true;
        public static bool ivaView = true;
        public static bool centrifugeDeployTwist = false;
        public static bool insideRedraw = true;
        public static string insideCompositeEvent = "AfterForwardAlpha";
        public static int maxUvTiles = 16;
        public static bool seeIntoNeighbours = true;
        public static bool hideDepthMasks = true;

        public static float transmission = 0.85f;
        public static Color glassTint = new Color(0.92f, 0.96f, 1f, 1f);
        public static float feather = 1f;
        public static float glassReflection = 1f;
        public static float glassSpecular = 1f;
        public static float glassSmoothness = 0.85f;
        public static float glassDirt = 0.3f;
        public static float glassDirtScale = 3f;

        public static int materialMode = 1;
        public static float lightThreshold = 0.5f;
        public static float lightMinFraction = 0.0005f;
        public static float glassThreshold = 0.4f;
        public static float glassMinFraction = 0.002f;
        public static float glassMaxFraction = 0.7f;

        public static float regionMinOpen = 0.5f;
        public static float regionMinOpenLit = 0.02f;

        public static int tintThreshold = 8;
        public static int colourTolerance = 18;

        public static float growLimit = 0.75f;
        public static float islandFill = 0.8f;

        public static int maskResolution = 1024;

        public static bool dumpMasks = false;

        public static float probeOpenFraction = 0.12f;

        public static float probeWallMargin = 0.1f;

        public static int probeResolution = 128;

        public static float hullEpsilon = 0.25f;
        public static float sceneDepthEpsilon = 0.15f;

        public static int debugMode = 0;

        public static KeyCombo toggleKey = KeyCombo.Parse("Alt+F8");

        public static bool startEnabled = true;

        /// <summary>
        /// A hotkey such as "Ctrl+Shift+F8". The last non-modifier key is the trigger; any earlier
        /// non-modifier keys go into exact and must be held down.
        /// </summary>
        public class KeyCombo
        {
            public KeyCode key;
            public bool alt, ctrl, shift;
            public readonly List<KeyCode> exact = new List<KeyCode>();

            public static KeyCombo Parse(string s)
            {
                KeyCombo c = new KeyCombo();
                // Splitting on '+' means a literal plus key cannot be named. Any unknown key name
                // makes the whole combo return null.
                foreach (string part in s.Split('+'))
                {
                    string p = part.Trim();
                    // Empty pieces, such as those from "Alt++F8", are skipped rather than treated
                    // as errors.
                    if (p.Length == 0) continue;
                    string l = p.ToLowerInvariant();
                    if (l == "alt") c.alt = true;
                    else if (l == "ctrl" || l == "control") c.ctrl = true;
                    else if (l == "shift") c.shift = true;
                    else
                    {
                        KeyCode k;
                        try { k = (KeyCode)Enum.Parse(typeof(KeyCode), p, true); }
                        catch (Exception) { return null; }
                        // For "A+B+C", C becomes the trigger and exact holds A and B.
                        if (c.key != KeyCode.None) c.exact.Add(c.key);
                        c.key = k;
                    }
                }
                return c;
            }

            public bool Down()
            {
                // Fires only on the frame the trigger key goes down, not while it is held.
                if (key == KeyCode.None || !Input.GetKeyDown(key)) return false;
                // Modifiers must match exactly: for example, Alt+F8 does not fire when Ctrl is
                // also held. Either the left or the right key counts.
                if (alt != (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) return false;
                if (ctrl != (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) return false;
                if (shift != (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return false;
                for (int i = 0; i < exact.Count; i++)
                    if (!Input.GetKey(exact[i])) return false;
                return true;
            }

            public override string ToString()
            {
                string s = (alt ? "Alt+" : "") + (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "");
                for (int i = 0; i < exact.Count; i++) s = s + exact[i] + "+";
                return s + key;
            }
        }
        public static KeyCode debugCycleKey = KeyCode.None;

        public static KeyCode alignmentDumpKey = KeyCode.None;

        public static bool verboseLogging = false;

        public static float flipY = 0f;
    }
}
