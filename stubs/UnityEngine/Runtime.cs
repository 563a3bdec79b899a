// Stand-in for the Unity engine's runtime services: time, input, logging, platform, graphics
// device and quality settings. The host program (here the example) advances time and sets the
// keys. Written from the add-on's callers, not the engine's code.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
	}

	public enum LogType { Error, Assert, Warning, Log, Exception }
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
	public enum ShadowQuality { Disable, HardOnly, All }

	public static class Time
	{
		public static float unscaledTime { get; set; }
		public static int frameCount { get; set; }
	}

	// Keys are set by the host for one frame: held, and down on that frame.
	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

		public static bool GetKey(KeyCode k) { return held.Contains(k); }
		/// <summary>
		/// True on every frame the key is held, the same as GetKey. Unity gives true only on the
		/// frame the key goes down.
		/// </summary>
		public static bool GetKeyDown(KeyCode k) { return held.Contains(k); }

		public static void Press(params KeyCode[] keys) { held.UnionWith(keys); }
		public static void ReleaseAll() { held.Clear(); }
	}

	public static class Debug
	{
		public static void Log(object message) { Write(LogType.Log, message); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogError(object message) { Write(LogType.Error, message); }

		static void Write(LogType type, object message)
		{
			string text = message != null ? message.ToString() : "Null";
			Console.WriteLine((type == LogType.Log ? "" : type == LogType.Warning ? "[WRN] " : "[ERR] ") + text);
			Application.Logged(text, type);
		}
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;

		internal static void Logged(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }

		public static RuntimePlatform platform
		{
			get
			{
				// Never returns an editor platform, and any system other than macOS or Linux
				// counts as Windows. Unity returns the editor values when running in its editor.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return RuntimePlatform.LinuxPlayer;
				return RuntimePlatform.WindowsPlayer;
			}
		}
	}

	// A null graphics device that supports every format asked for, and texture copies.
	public static class SystemInfo
	{
		public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
		public static CopyTextureSupport copyTextureSupport { get { return CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture; } }
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
	}

	public static class QualitySettings
	{
		public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
		public static float shadowDistance { get; set; } = 150f;
	}

	public static class Screen
	{
		public static int width { get; set; } = 1280;
		public static int height { get; set; } = 720;
	}

	public static class Random
	{
		static readonly System.Random rng = new System.Random();
		/// <summary>
		/// NextDouble never returns 1, while Unity's Random.value includes 1 in its range.
		/// </summary>
		public static float value { get { return (float)rng.NextDouble(); } }
	}
}
