/*
 * Writes messages to the Unity console with a bracketed tag prefix. Each method swallows its own
 * exceptions, so a logging failure never reaches the caller. Verbose forwards to Info only when
 * RWSettings.verboseLogging is set.
 */
using System;
using UnityEngine;

namespace RealWindows {
    ///<summary>
    /// Everything goes through here so the log stays greppable as RealWindows.
    /// Verbose output is gated on RWSettings.verboseLogging.
    ///</summary>
    public static class RWLog {

        public const string TAG = "RealWindows";

        public static void Info(string msg, params object[] args) {
            try { Debug.Log("[" + TAG + "] " + Format(msg, args)); }
            catch (Exception) { }
        }

        public static void Verbose(string msg, params object[] args) {
            if (RWSettings.verboseLogging)
                Info(msg, args);
        }

        public static void Warn(string msg, params object[] args) {
            try { Debug.LogWarning("[" + TAG + "] " + Format(msg, args)); }
            catch (Exception) { }
        }

        public static void Error(string msg, params object[] args) {
            try { Debug.LogError("[" + TAG + "] " + Format(msg, args)); }
            catch (Exception) { }
        }

        /// <summary>
        /// With no arguments the message is returned as is, so literal braces survive. A bad format
        /// string also falls back to the raw message.
        /// </summary>
        static string Format(string msg, object[] args) {
            try { return args != null && args.Length > 0 ? string.Format(msg, args) : msg; }
            catch (Exception) { return msg; }
        }
    }
}
