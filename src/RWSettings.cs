/*
 * Holds the mod's tunables as public static fields and, on the first call to Load, overwrites them
 * from the RealWindows node of settings.cfg under RootPath. Load reads each key through the typed
 * helpers F, I, B, S and Key, which leave the field untouched when the key is absent or does not
 * parse, so one bad entry costs only that value. A few values get special handling: materialMode
 * maps words to integers, glassTint and excludeParts are split lists, and toggleKey is parsed into
 * a KeyCombo whose Down is polled for the chord's press. After parsing, renderScale and the two
 * counters are clamped, and an exception anywhere stops the rest of the load while keeping what
 * was already assigned.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

// Loads GameData/RealWindows/settings.cfg into globals. Every value has the
// default baked into the declaration below - settings.cfg only overrides
// them - so a missing or broken file still produces a working mod.
namespace RealWindows
{
    public static partial class RWSettings
    {
        // ---- general ----
        public static bool enabled = true;

        // ---- performance ----
        public static float maxDistance = 150f;             // camera-to-part cutoff
        public static float occluderDistance = 400f;
        public static int maxInteriors = 32;                // hard cap on priority vessels
        public static bool includeInactiveVessels = true;
        public static bool createMissingInteriors = true;
        public static int createPerFrame = 1;
        /// <summary>
        /// Case-insensitive set of names stored in the form NormalizePartName produces; IsExcluded
        /// normalises a part's name the same way before the lookup, so "my.part" in the cfg matches
        /// a prefab named "my_part".
        /// </summary>
        public static System.Collections.Generic.HashSet<string> excludeParts =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Rig re-anchoring tolerances.
        public static float groupPositionTolerance = 0.002f;    // meters
        public static float groupAngleTolerance = 0.05f;         // degrees
        /// <summary>
        /// Load clamps this to the range 0.25 to 2 after parsing, so a cfg value of 3 ends up as 2
        /// and 0.1 as 0.25.
        /// </summary>
        public static float renderScale = 1f;               // master scale on every effect buffer
        /// <summary>
        /// Load stores whatever string the cfg gives, trimmed, without checking it against the two
        /// names.
        /// </summary>
        public static string interiorRenderingPath = "Forward"; // Forward | Deferred
        public static string compositeEvent = "AfterForwardOpaque";
        public static bool useSceneDepth = true;
        public static bool aimIvaSunPerGroup = true;
        public static float minWindowPixels = 12f;          // windows smaller than this on screen are culled
        public static bool interiorShadows = true;
        public static float interiorRefresh = 1f;          // effect passes per second
        public static float interiorRedrawMove = 0.0005f;  // redraw triggers
        public static float interiorRedrawTurn = 0.01f;
        public static float interiorRedrawPixels = 0.3f;
        public static float interiorCacheMargin = 0.03f;   // the rig is this fraction larger than the window per side
        public static bool kerbalShadows = false;           // kerbal bodies inside cast on the interior
        public static bool renderNeighbours = true;         // draw other vessels' interiors through nearby see-throughs
        public static bool showInteriorWhenInside = true;   // draw the vessel's own interior when the camera is inside it
        public static bool ivaView = true;                  // replace the interior with the subject IVA camera's view
        public static bool insideRedraw = true;

        public static string insideCompositeEvent = "AfterForwardAlpha";
        public static int maxUvTiles = 16;
        public static bool seeIntoNeighbours = true;
        public static bool seeThroughWindows = true;
        public static int seeThroughHoleParts = 12;
        public static bool decalStandIns = true;
        public static bool skyThroughCutOuts = true; // sky/terrain through the vessel's own window cut-outs
        public static bool hideDepthMasks = true;
        public static bool hideInteriorGlass = true;
        public static bool bindCameraTarget = true;
        public static bool bakeKerbals = true;
        public static bool scissorPasses = true;            // interior passes clipped to the window rect
        public static bool fitInteriorShadows = true;
        public static bool cullOccludersPerWindow = true;   // occluder list rebuilt per window
        public static float interiorScale = 1f;
        public static float propDetailPixels = 160f;
        public static bool drawInstruments = false;
        public static float crewDetailPixels = 48f;
        public static float transmission = 0.85f;           // white_glass transparency
        /// <summary>
        /// The cfg supplies only three comma-separated components; alpha is always 1.
        /// </summary>
        public static Color glassTint = new Color(0.92f, 0.96f, 1f, 1f);
        public static float feather = 1f;                   // antialiasing of the mask edge, in mask texels

        // Reflections and dirt.
        public static float glassReflection = 1f;           // reflection gain; 0 = off
        public static float glassSpecular = 1f;             // environment/sun highlight; 0 = off
        public static float glassSmoothness = 0.85f;        // tight versus dragged highlight
        public static float glassDirt = 0.3f;               // greasy-film dirt fraction; 0 = clean
        public static float glassDirtScale = 3f;            // dirt patch size

        // How a window's material is decided from its texture.
        public static int materialMode = 1;         // off | keep | union | trust
        public static float lightThreshold = 0.6f;          // brightness test threshold
        public static float lightMinFraction = 0.0005f;     // regions smaller than this fail
        public static float glassThreshold = 0.4f;          // glass-colour test threshold
        public static float glassMinFraction = 0.002f;      // glass matches must be at least this...
        public static float glassMaxFraction = 0.7f;        // ...and at most this share of the mask
        public static float regionMinOpen = 0.5f;
        public static float regionMinOpenLit = 0.02f;
        public static int tintThreshold = 8;                // 0-255 band below the maximum
        public static int colourTolerance = 18;             // 0-255, distance to the baked colour
        public static float growLimit = 0.75f;
        public static float islandFill = 0.8f;
        public static int maskResolution = 1024;            // texels per mask
        public static bool dumpMasks = false;       // write mask PNGs at load time

        // A window reader's scene probe.
        public static float probeOpenFraction = 0.12f;
        public static float probeWallMargin = 0.1f;
        public static int probeResolution = 128;            // capture size, centred on the window
        public static float hullEpsilon = 0.25f;
        public static float sceneDepthEpsilon = 0.15f;      // m of slack on the part-versus-scene test

        // ---- debug ----
        public static int debugMode = 0;                    // 0 normal, 1 masks, 2 diagnostics
        /// <summary>
        /// Built when the class initialises; a toggleKey entry that fails to parse leaves this
        /// default in place.
        /// </summary>
        public static KeyCombo toggleKey = KeyCombo.Parse("Alt+F8");
        public static bool startEnabled = true;
        /// <summary>
        /// Load replaces these two only when the cfg names a key that KeyName accepts; otherwise it
        /// warns and keeps the current value.
        /// </summary>
        public static KeyCode debugCycleKey = KeyCode.None;
        public static KeyCode alignmentDumpKey = KeyCode.None;
        public static bool verboseLogging = false;

        public static float flipY = 0f;

        /// <summary>
        /// Recomputed on every read from the game's root folder; settings.cfg and the shader bundle
        /// are both located relative to it.
        /// </summary>
        public static string RootPath
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RealWindows"); }
        }

        /// <summary>
        /// One main key, three modifier flags and any extra keys that must also be held. The last
        /// non-modifier token in the source string becomes key, and earlier ones move into exact.
        /// </summary>
        public class KeyCombo
        {
            public KeyCode key = KeyCode.None;
            public bool alt, ctrl, shift;

            // Additional key codes that must be held at the same time - the third
            // or fourth key of a chord.
            public readonly System.Collections.Generic.List<KeyCode> exact =
                new System.Collections.Generic.List<KeyCode>();

            // Modifier tokens and one key code per '+', e.g. "Alt+F8",
            // "Ctrl+Shift+P", "F8".
            public static KeyCombo Parse(string s)
            {
                KeyCombo c = new KeyCombo();
                // Tokens are split on '+' and modifiers matched case-insensitively; empty tokens,
                // as in "Alt++F8", are skipped. For "Ctrl+A+B", A first becomes key, then B
                // arrives and A moves into exact, giving key B with A held.
                foreach (string tok in s.Split('+'))
                {
                    string t = tok.Trim();
                    if (t.Length == 0)
                        continue;
                    string l = t.ToLowerInvariant();
                    if (l == "alt") { c.alt = true; continue; }
                    if (l == "ctrl" || l == "control") { c.ctrl = true; continue; }
                    if (l == "shift") { c.shift = true; continue; }
                    KeyCode k;
                    // One unknown key name makes the whole combo null, which Load reports and then
                    // ignores.
                    try { k = KeyName(t); }
                    catch (Exception) { return null; }
                    if (c.key != KeyCode.None)
                        c.exact.Add(c.key);     // a second key becomes a chord key
                    c.key = k;
                }
                // A string with only modifiers, such as "Alt", or an empty string returns a combo
                // whose key is None, and Down never fires for it.
                return c;
            }

            // Down edge of the whole chord. Modifiers match loosely - either L or R
            // counts; every extra key must be held exactly.
            public bool Down()
            {
                // Fires only on the frame the main key goes down, so holding the chord does not
                // repeat; the other keys are only checked as currently held.
                if (key == KeyCode.None || !Input.GetKeyDown(key))
                    return false;
                // Each modifier must match in both directions: a combo without Alt fails while Alt
                // is held, so "F8" does not fire when Alt+F8 is pressed.
                if (alt != (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) return false;
                if (ctrl != (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) return false;
                if (shift != (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return false;
                // Extra chord keys only need to be down on this frame; the order in which they
                // were pressed is not checked.
                for (int i = 0; i < exact.Count; i++)
                    if (!Input.GetKey(exact[i]))
                        return false;
                return true;
            }

            /// <summary>
            /// Rebuilds the text in a fixed order (modifiers, then chord keys, then the main key),
            /// so "shift+ctrl+p" prints as "Ctrl+Shift+P" rather than in its source spelling.
            /// </summary>
            public override string ToString()
            {
                string s = (alt ? "Alt+" : "") + (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "");
                for (int i = 0; i < exact.Count; i++)
                    s += exact[i] + "+";
                return s + key;
            }
        }

        /// <summary>
        /// Set before the file is read, so the parsing runs at most once even when it fails; later
        /// calls return at once.
        /// </summary>
        static bool loaded = false;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Built from RootPath, so it follows the game's install folder rather than the process
            // working directory.
            string path = Path.Combine(RootPath, "settings.cfg");
            try
            {
                if (!File.Exists(path))
                {
                    RWLog.Warn("settings.cfg not found at {0} - using defaults", path);
                    return;
                }
                // The file's root node only wraps the settings; the values themselves live one
                // level down in the node named RealWindows.
                ConfigNode root = ConfigNode.Load(path);
                ConfigNode n = root != null ? root.GetNode("RealWindows") : null;
                if (n == null)
                {
                    RWLog.Warn("settings.cfg has no RealWindows node - using defaults");
                    return;
                }

                // An absent key is skipped silently, without the warning the key settings further
                // down give, and the field keeps its declared default.
                B(n, "enabled",                ref enabled);
                F(n, "maxDistance",            ref maxDistance);
                F(n, "occluderDistance",       ref occluderDistance);
                I(n, "maxInteriors",           ref maxInteriors);
                B(n, "includeInactiveVessels", ref includeInactiveVessels);
                B(n, "createMissingInteriors", ref createMissingInteriors);
                I(n, "createPerFrame",         ref createPerFrame);
                F(n, "groupPositionTolerance", ref groupPositionTolerance);
                F(n, "groupAngleTolerance",    ref groupAngleTolerance);
                F(n, "renderScale",            ref renderScale);
                S(n, "interiorRenderingPath",  ref interiorRenderingPath);
                S(n, "compositeEvent",         ref compositeEvent);
                B(n, "useSceneDepth",          ref useSceneDepth);
                B(n, "aimIvaSunPerGroup",      ref aimIvaSunPerGroup);
                F(n, "minWindowPixels",        ref minWindowPixels);
                B(n, "interiorShadows",        ref interiorShadows);
                F(n, "interiorRefresh",        ref interiorRefresh);
                F(n, "interiorRedrawMove",     ref interiorRedrawMove);
                F(n, "interiorRedrawTurn",     ref interiorRedrawTurn);
                F(n, "interiorRedrawPixels",   ref interiorRedrawPixels);
                F(n, "interiorCacheMargin",    ref interiorCacheMargin);
                B(n, "kerbalShadows",          ref kerbalShadows);
                B(n, "renderNeighbours",       ref renderNeighbours);
                B(n, "showInteriorWhenInside", ref showInteriorWhenInside);
                B(n, "ivaView",                ref ivaView);
                B(n, "centrifugeDeployTwist",  ref centrifugeDeployTwist);
                B(n, "insideRedraw",           ref insideRedraw);
                S(n, "insideCompositeEvent",   ref insideCompositeEvent);
                B(n, "hideDepthMasks",         ref hideDepthMasks);
                B(n, "hideInteriorGlass",      ref hideInteriorGlass);
                B(n, "scissorPasses",          ref scissorPasses);
                B(n, "bindCameraTarget",       ref bindCameraTarget);
                B(n, "bakeKerbals",            ref bakeKerbals);
                B(n, "fitInteriorShadows",     ref fitInteriorShadows);
                B(n, "cullOccludersPerWindow", ref cullOccludersPerWindow);
                F(n, "interiorScale",          ref interiorScale);
                F(n, "propDetailPixels",       ref propDetailPixels);
                F(n, "crewDetailPixels",       ref crewDetailPixels);
                B(n, "drawInstruments",        ref drawInstruments);
                B(n, "seeIntoNeighbours",      ref seeIntoNeighbours);
                B(n, "seeThroughWindows",      ref seeThroughWindows);
                I(n, "seeThroughHoleParts",    ref seeThroughHoleParts);
                B(n, "skyThroughCutOuts",      ref skyThroughCutOuts);
                B(n, "decalStandIns",          ref decalStandIns);
                I(n, "maxUvTiles",             ref maxUvTiles);
                F(n, "transmission",           ref transmission);
                F(n, "feather",                ref feather);
                F(n, "glassReflection",        ref glassReflection);
                F(n, "glassSpecular",          ref glassSpecular);
                F(n, "glassSmoothness",        ref glassSmoothness);
                F(n, "glassDirt",              ref glassDirt);
                F(n, "glassDirtScale",         ref glassDirtScale);

                string mode = n.GetValue("materialMode");
                if (!string.IsNullOrEmpty(mode))
                {
                    mode = mode.Trim().ToLowerInvariant();
                    materialMode = mode == "off" ? 0 : mode == "union" ? 2 : mode == "trust" ? 3 : 1;
                }
                F(n, "lightThreshold",          ref lightThreshold);
                F(n, "lightMinFraction",        ref lightMinFraction);
                F(n, "glassThreshold",          ref glassThreshold);
                F(n, "glassMinFraction",        ref glassMinFraction);
                F(n, "glassMaxFraction",        ref glassMaxFraction);
                F(n, "regionMinOpen",           ref regionMinOpen);
                F(n, "regionMinOpenLit",        ref regionMinOpenLit);
                I(n, "tintThreshold",           ref tintThreshold);
                I(n, "colourTolerance",         ref colourTolerance);
                F(n, "growLimit",               ref growLimit);
                F(n, "islandFill",              ref islandFill);
                I(n, "maskResolution",          ref maskResolution);
                B(n, "dumpMasks",               ref dumpMasks);
                F(n, "probeOpenFraction",       ref probeOpenFraction);
                F(n, "probeWallMargin",         ref probeWallMargin);
                I(n, "probeResolution",         ref probeResolution);
                F(n, "hullEpsilon",             ref hullEpsilon);
                F(n, "sceneDepthEpsilon",       ref sceneDepthEpsilon);

                I(n, "debugMode",              ref debugMode);
                B(n, "verboseLogging",         ref verboseLogging);
                F(n, "flipY",                  ref flipY);

                // A glassTint component that is not a number, or fewer than three parts, leaves
                // the default; extra parts are ignored and alpha is always 1.
                string col = n.GetValue("glassTint");
                if (!string.IsNullOrEmpty(col))
                {
                    // For example, "0.9, 1, 1" splits into three parts that P trims and parses
                    // with the invariant culture; a value written as "0,9" would be split at its
                    // decimal comma.
                    string[] p = col.Split(',');
                    if (p.Length >= 3)
                        try { glassTint = new Color(P(p[0]), P(p[1]), P(p[2]), 1f); }
                        catch (Exception) { }
                }

                string ex = n.GetValue("excludeParts");
                if (!string.IsNullOrEmpty(ex))
                {
                    // Names may be separated by '|' or ','; they are added to the set, so entries
                    // already present stay.
                    foreach (string item in ex.Split('|', ','))
                    {
                        string v = item.Trim();
                        if (v.Length > 0)
                            excludeParts.Add(NormalizePartName(v));
                    }
                }

                debugCycleKey = Key(n, "debugCycleKey", debugCycleKey);

                // Unlike the other helpers, this check lets an empty value through; Parse then
                // returns a combo with no key, which never fires.
                string combo = n.GetValue("toggleKey");
                if (combo != null)
                {
                    KeyCombo parsed = KeyCombo.Parse(combo);
                    if (parsed != null) toggleKey = parsed;
                    else RWLog.Warn("unknown toggleKey '{0}'", combo);
                }
                B(n, "startEnabled", ref startEnabled);

                alignmentDumpKey = Key(n, "alignmentDumpKey", alignmentDumpKey);

                // clamp what would otherwise wildly fail
                renderScale = Mathf.Clamp(renderScale, 0.25f, 2f);
                // A zero or negative count in the cfg becomes 1 for both counters; every other
                // setting is taken as written.
                createPerFrame = Math.Max(1, createPerFrame);
                maxInteriors = Math.Max(1, maxInteriors);

                RWLog.Info("settings loaded (maxDistance={0}, maxInteriors={1}, path={2}, event={3}, excluded={4})",
                    maxDistance, maxInteriors, interiorRenderingPath, compositeEvent, excludeParts.Count);
            }
            catch (Exception e)
            {
                // Reached on any exception during parsing. Fields assigned before the failure keep
                // their new values, the rest keep their defaults, and loaded stays true, so there
                // is no retry.
                RWLog.Error("settings.cfg failed to load - using defaults: {0}", e.Message);
            }
        }

        /// <summary>
        /// A null name becomes the empty string; "my.part " becomes "my_part".
        /// </summary>
        public static string NormalizePartName(string name)
        {
            // cfg authors may write either form; prefab names carry underscores
            return name == null ? "" : name.Replace('.', '_').Trim();
        }

        /// <summary>
        /// The Count test avoids normalising the name when nothing is excluded; p must not be null,
        /// since its name is read whenever the set has entries.
        /// </summary>
        public static bool IsExcluded(Part p)
        {
            return excludeParts.Count > 0 &&
                excludeParts.Contains(NormalizePartName(p.name));
        }

        // ---- helpers ----

        static float P(string s)
        {
            return float.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" reads the same under every system locale;
        /// NumberStyles.Float also accepts exponents such as "5e-4".
        /// </summary>
        static void F(ConfigNode n, string k, ref float v)
        {
            string x = n.GetValue(k);
            float f;
            if (!string.IsNullOrEmpty(x) && float.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                v = f;
        }

        /// <summary>
        /// A value such as "1.5" fails NumberStyles.Integer and leaves the old value in place.
        /// </summary>
        static void I(ConfigNode n, string k, ref int v)
        {
            string x = n.GetValue(k);
            int i;
            if (!string.IsNullOrEmpty(x) && int.TryParse(x.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                v = i;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case; "yes" or "1" leave the
        /// old value.
        /// </summary>
        static void B(ConfigNode n, string k, ref bool v)
        {
            string x = n.GetValue(k);
            bool b;
            if (!string.IsNullOrEmpty(x) && bool.TryParse(x.Trim(), out b))
                v = b;
        }

        static void S(ConfigNode n, string k, ref string v)
        {
            string x = n.GetValue(k);
            if (!string.IsNullOrEmpty(x))
                v = x.Trim();
        }

        /// <summary>
        /// Returns def both for an absent key and, after a warning, for a name KeyName rejects.
        /// </summary>
        static KeyCode Key(ConfigNode n, string k, KeyCode def)
        {
            string x = n.GetValue(k);
            if (string.IsNullOrEmpty(x)) return def;
            try { return KeyName(x.Trim()); }
            catch (Exception) { RWLog.Warn("unknown key '{0}' for {1}", x, k); return def; }
        }

        // A bare digit names the number key, not a raw key code; other names throw when unknown.
        static KeyCode KeyName(string t)
        {
            if (t.Length == 1 && char.IsDigit(t[0])) t = "Alpha" + t;
            // The enum parse ignores case, so "f8" gives KeyCode.F8, and "7" was already turned
            // into Alpha7 rather than a keypad key.
            return (KeyCode)Enum.Parse(typeof(KeyCode), t, true);
        }
    }
}
