// Starts the add-on in the example flight scene and runs frames; the log goes to the console.
// Options: --frames N, --press FRAME:KEYS (e.g. --press 30:Alt+F8, repeatable), --root DIR.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FlightScene
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int frames = 60;
			string root = null;
			Dictionary<int, KeyCode[]> presses = new Dictionary<int, KeyCode[]>();
			// Options are read in name-value pairs, so a last option with no value after it is
			// skipped without error.
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--frames": frames = int.Parse(args[i + 1]); break;
					case "--root": root = args[i + 1]; break;
					case "--press":
						string[] at = args[i + 1].Split(':');
						// The frame number is the key, so two presses for one frame keep only the
						// later chord; "30:Alt+F8" gives frame 30 LeftAlt and F8.
						presses[int.Parse(at[0])] = Keys(at[1]);
						break;
					default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
				}
			}

			using (Scene scene = new Scene(root))
			{
				scene.Start();
				// Frames count from 1, so a press at frame 0 or above the frame count never
				// happens.
				for (int f = 1; f <= frames; f++)
				{
					KeyCode[] keys;
					scene.Frame(presses.TryGetValue(f, out keys) ? keys : new KeyCode[0]);
				}
				List<string> buffers = new List<string>();
				// Each camera event is asked for its buffers, so the summary names every buffer
				// left on the flight camera after the last frame.
				foreach (UnityEngine.Rendering.CameraEvent evt in Enum.GetValues(typeof(UnityEngine.Rendering.CameraEvent)))
					foreach (UnityEngine.Rendering.CommandBuffer cb in scene.camera.GetCommandBuffers(evt)) buffers.Add(evt + ": " + cb.name);
				Console.WriteLine("ran {0} frames; pod interior {1}; flight camera buffers: {2}", frames,
					scene.pod.internalModel != null ? scene.pod.internalModel.internalName + " with " + scene.pod.internalModel.seats[0].kerbalRef?.crewMemberName : "none",
					buffers.Count > 0 ? string.Join(", ", buffers) : "none");
			}
			return 0;
		}

		// "Alt+F8" holds the left Alt and F8.
		static KeyCode[] Keys(string chord)
		{
			List<KeyCode> keys = new List<KeyCode>();
			foreach (string k in chord.Split('+'))
			{
				string l = k.Trim().ToLowerInvariant();
				// Only alt, ctrl and shift are aliases, each for the left key; any other name must
				// match a KeyCode name ignoring case, or Enum.Parse throws.
				keys.Add(l == "alt" ? KeyCode.LeftAlt : l == "ctrl" ? KeyCode.LeftControl : l == "shift" ? KeyCode.LeftShift
					: (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true));
			}
			return keys.ToArray();
		}
	}
}
