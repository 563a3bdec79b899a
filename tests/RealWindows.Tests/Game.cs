// The test process's one prepared game folder: the shipped GameData/RealWindows with a
// settings.cfg of good and bad values. RWSettings.Load runs once per process, here; the values
// it loaded are kept for the settings test and the declared defaults are put back for the rest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FlightScene;
using RealWindows;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealWindows.Tests
{
	public static class Game
	{
		public static readonly string Root;
		public static readonly Dictionary<string, object> Loaded;
		public static readonly string[] LoadLog;
		public static readonly List<string> Log = new List<string>();
		static readonly Dictionary<string, object> defaults;

		public const string SettingsCfg = @"RealWindows
{
	maxDistance = 200
	maxInteriors = lots
	createPerFrame = 0
	renderScale = 5
	ivaView = yes
	interiorRefresh = 5e-1
	interiorRenderingPath = Deferred
	materialMode = Union
	excludeParts = my.part | other_part,
	toggleKey = Ctrl+Shift+F8
	debugCycleKey = f9
	alignmentDumpKey = NoSuchKey
	glassTint = 0.5, 0.25, 1
	centrifugeDeployTwist = true
}
";

		static Game()
		{
			Application.logMessageReceived += (text, stack, type) => { lock (Log) Log.Add(text); };
			Root = Path.Combine(Path.GetTempPath(), "rw-tests-" + Guid.NewGuid().ToString("N"));
			CopyGameData(Root);
			File.WriteAllText(Path.Combine(Root, "GameData/RealWindows/settings.cfg"), SettingsCfg);
			defaults = Snapshot();
			KSPUtil.ApplicationRootPath = Root;
			RWSettings.Load();
			Loaded = Snapshot();
			LoadLog = Log.ToArray();
			ResetSettings();
		}

		// A copy of the shipped GameData/RealWindows under a new game root.
		public static void CopyGameData(string root)
		{
			string from = Path.Combine(Scene.FindRoot(null), "GameData/RealWindows");
			foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				string to = Path.Combine(root, "GameData/RealWindows", Path.GetRelativePath(from, f));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to, true);
			}
		}

		static IEnumerable<FieldInfo> Fields()
		{
			foreach (FieldInfo f in typeof(RWSettings).GetFields(BindingFlags.Public | BindingFlags.Static))
				if (!f.IsLiteral && !f.IsInitOnly) yield return f;
		}

		static Dictionary<string, object> Snapshot()
		{
			Dictionary<string, object> s = new Dictionary<string, object>();
			foreach (FieldInfo f in Fields())
			{
				object v = f.GetValue(null);
				s[f.Name] = v is HashSet<string> h ? new HashSet<string>(h, StringComparer.OrdinalIgnoreCase) : v;
			}
			return s;
		}

		// Every setting back at its declared default.
		public static void ResetSettings()
		{
			foreach (FieldInfo f in Fields())
			{
				object v = defaults[f.Name];
				f.SetValue(null, v is HashSet<string> h ? new HashSet<string>(h, StringComparer.OrdinalIgnoreCase) : v);
			}
		}

		public static bool Logged(string part)
		{
			lock (Log) return Log.Exists(l => l.Contains(part));
		}
	}

	// A test with the example's flight scene: defaults restored, the log cleared, the scene
	// disposed after.
	public abstract class SceneTest : IDisposable
	{
		protected readonly Scene scene;

		protected SceneTest()
		{
			Game.ResetSettings();
			lock (Game.Log) Game.Log.Clear();
			scene = new Scene(Game.Root);
		}

		protected void Frames(int n)
		{
			for (int i = 0; i < n; i++) scene.Frame();
		}

		public virtual void Dispose()
		{
			scene.Dispose();
			Game.ResetSettings();
		}
	}
}
