// The rules that need no scene: key chords, settings, the mask solver, alignment maps and the
// glass judgement of materials and names.
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace RealWindows.Tests
{
	/// <summary>
	/// These tests run with no scene. The settings test reads Game.Loaded, which runs Game's static
	/// constructor the first time any test touches Game.
	/// </summary>
	public class RulesTests
	{
		[Fact]
		public void KeyComboParsesPrintsAndFiresOnItsChordOnly()
		{
			// Modifier names match in any case. A plain key before the last key goes into exact,
			// and ToString prints the chord with normalised capitalisation.
			RWSettings.KeyCombo c = RWSettings.KeyCombo.Parse("ctrl+Shift+a+F8");
			Assert.True(c.ctrl && c.shift && !c.alt);
			Assert.Equal(KeyCode.F8, c.key);
			Assert.Equal(new[] { KeyCode.A }, c.exact);
			Assert.Equal("Ctrl+Shift+A+F8", c.ToString());
			Assert.Null(RWSettings.KeyCombo.Parse("Alt+NoSuchKey"));
			try
			{
				// A modifier on either side counts. An extra Alt makes Down false, and so does a
				// missing exact key (A).
				Input.Press(KeyCode.LeftControl, KeyCode.RightShift, KeyCode.A, KeyCode.F8);
				Assert.True(c.Down());
				Input.Press(KeyCode.LeftAlt);
				Assert.False(c.Down());
				Input.ReleaseAll();
				Input.Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F8);
				Assert.False(c.Down());
			}
			finally { Input.ReleaseAll(); }
		}

		[Fact]
		public void SettingsOverrideDefaultsAndKeepThemOnBadValues()
		{
			// Per the asserts: "lots" keeps the default of 32, a createPerFrame of 0 gives 1, a
			// renderScale of 5 gives 2, "5e-1" parses to 0.5, and "Union" gives mode 2. The
			// exclude list drops its trailing comma and turns "my.part" into "my_part".
			// "NoSuchKey" gives None plus a log line, and a three-value tint gets alpha 1.
			Dictionary<string, object> s = Game.Loaded;
			Assert.Equal(200f, s["maxDistance"]);
			Assert.Equal(32, s["maxInteriors"]);
			Assert.Equal(1, s["createPerFrame"]);
			Assert.Equal(2f, s["renderScale"]);
			Assert.Equal(true, s["ivaView"]);
			Assert.Equal(0.5f, s["interiorRefresh"]);
			Assert.Equal("Deferred", s["interiorRenderingPath"]);
			Assert.Equal(2, s["materialMode"]);
			Assert.Equal(new[] { "my_part", "other_part" }, ((HashSet<string>)s["excludeParts"]));
			Assert.Equal("Ctrl+Shift+F8", s["toggleKey"].ToString());
			Assert.Equal(KeyCode.F9, s["debugCycleKey"]);
			Assert.Equal(KeyCode.None, s["alignmentDumpKey"]);
			Assert.Equal(new Color(0.5f, 0.25f, 1f, 1f), s["glassTint"]);
			Assert.Equal(true, s["centrifugeDeployTwist"]);
			Assert.Contains(Game.LoadLog, l => l.Contains("unknown key 'NoSuchKey' for alignmentDumpKey"));
			Assert.Contains(Game.LoadLog, l => l.Contains("settings loaded (maxDistance=200, maxInteriors=32, path=Deferred"));
		}

		// 24x24 evidence: a blue glossy block over openings (W), a grey glossy block with none
		// (R), a 2x2 glossy speck (N) and a blue patch of openings alone (O).
		const int Size = 24;

		/// <summary>
		/// Evidence arrays are row-major, with i = y × 24 + x. Cover is 255 everywhere and light is
		/// 0 everywhere, so only gloss, openings and colour differ between the four regions.
		/// </summary>
		static byte[] Solve(MaskParams p, List<string> report)
		{
			int n = Size * Size;
			byte[] gloss = new byte[n], light = new byte[n], open = new byte[n], cover = new byte[n], rgb = new byte[n * 3];
			for (int y = 0; y < Size; y++)
				for (int x = 0; x < Size; x++)
				{
					int i = y * Size + x;
					cover[i] = 255;
					bool w = In(x, y, 2, 2), r = In(x, y, 14, 2), o = In(x, y, 14, 14), speck = x >= 2 && x < 4 && y >= 16 && y < 18;
					gloss[i] = (byte)(w || r || speck ? 255 : 0);
					open[i] = (byte)(w || o ? 255 : 0);
					byte[] c = w || o ? new byte[] { 40, 60, 140 } : r || speck ? new byte[] { 120, 120, 120 } : new byte[3];
					System.Array.Copy(c, 0, rgb, i * 3, 3);
				}
			return MaskRegions.Build(Size, Size, gloss, light, open, cover, rgb, p, report);
		}

		/// <summary>
		/// Each region is a 6×6 square from (x0, y0), 36 pixels, which matches the "area 36" in the
		/// report.
		/// </summary>
		static bool In(int x, int y, int x0, int y0) { return x >= x0 && x < x0 + 6 && y >= y0 && y < y0 + 6; }
		static byte At(byte[] m, int x, int y) { return m[y * Size + x]; }

		[Fact]
		public void MaskRegionsTakesWindowsRejectsTheRestAndDropsNoise()
		{
			List<string> report = new List<string>();
			byte[] m = Solve(new MaskParams(), report);
			// (4,4) lies in W and (16,4) lies in R. The 4-pixel speck at (2,16) is dropped, and O
			// at (16,16) has openings but no gloss, so it stays 0.
			Assert.Equal(MaskRegions.Window, At(m, 4, 4));
			Assert.Equal(MaskRegions.Rejected, At(m, 16, 4));
			Assert.Equal(0, At(m, 2, 16));
			Assert.Equal(0, At(m, 16, 16));
			// Only W and R are reported, in that order.
			Assert.Equal(2, report.Count);
			Assert.StartsWith("window area 36", report[0]);
			Assert.StartsWith("rejected area 36", report[1]);
		}

		[Theory]
		[InlineData("seedFromOpenings", 16, 16, 255)]
		[InlineData("acceptAll", 16, 4, 255)]
		[InlineData("addOpenings", 16, 16, 255)]
		public void MaskRegionsModesWidenWhatIsTaken(string mode, int x, int y, int expected)
		{
			MaskParams p = new MaskParams();
			// Sets the public bool field named by mode through reflection, so each mode string
			// must match a MaskParams field name exactly.
			typeof(MaskParams).GetField(mode).SetValue(p, true);
			// seedFromOpenings and addOpenings take the opening-only patch O at (16,16); acceptAll
			// takes the rejected block R at (16,4).
			Assert.Equal(expected, At(Solve(p, null), x, y));
		}

		[Fact]
		public void AlignmentMapsThePartOntoItsInteriorAndMeasuresDisagreement()
		{
			Transform part = new GameObject("part").transform, interior = new GameObject("interior").transform;
			part.SetPositionAndRotation(new Vector3(3f, -2f, 7f), Quaternion.Euler(10f, 40f, -25f));
			interior.SetPositionAndRotation(new Vector3(1000f, 5f, 1f), Quaternion.Euler(-60f, 15f, 80f));
			RigidMap m = Alignment.Compute(part, interior);
			Assert.True((m.Apply(part.position) - interior.position).magnitude < 1e-3f);
			// The mapped part rotation matches the interior's rotation only after it is composed
			// with PartToInterior.
			Assert.True(Quaternion.Angle(m.Apply(part.rotation) * Alignment.PartToInterior, interior.rotation) < 0.01f);
			Vector3 p = new Vector3(-4f, 9f, 2f);
			// InverseMatrix undoes Apply: p goes through the map and back to itself within 1 mm.
			Assert.True((m.InverseMatrix.MultiplyPoint3x4(m.Apply(p)) - p).magnitude < 1e-3f);

			float meters, degrees;
			RigidMap turned = new RigidMap { rot = Quaternion.AngleAxis(10f, Vector3.up) * m.rot, pos = m.pos };
			// The two maps differ only by a 10° turn about world up. At the origin that turn moves
			// nothing, so the result is 10 degrees and about 0 metres.
			Alignment.Disagreement(turned, m, Vector3.zero, out meters, out degrees);
			Assert.Equal(10f, degrees, 2);
			Assert.True(meters < 1e-3f);
			Alignment.Disagreement(turned, m, part.position, out meters, out degrees);
			Vector3 v = m.rot * part.position;
			// At the part's position, the metres equal how far the turn moves v = m.rot ×
			// part.position, that is |R10·v − v|.
			Assert.Equal((Quaternion.AngleAxis(10f, Vector3.up) * v - v).magnitude, meters, 3);
			Object.Destroy(part.gameObject);
			Object.Destroy(interior.gameObject);
		}

		[Fact]
		public void NamesMarkGlassAndLamps()
		{
			Assert.True(MaterialGlass.NamedAsGlass("Cockpit_WINDOW_pane"));
			// "WINDOW" in another case counts as glass, but "window frame" does not.
			Assert.False(MaterialGlass.NamedAsGlass("window frame"));
			Assert.False(MaterialGlass.NamedAsGlass("hull"));
			Assert.True(MaterialGlass.NamedAsLamp("SpotLight_lens"));
			Assert.True(MaterialGlass.NamedAsLamp("headLAMP"));
			Assert.False(MaterialGlass.NamedAsLamp("window"));
		}

		static Material Glossed(byte litAlpha, int litEvery)
		{
			Texture2D t = new Texture2D(32, 32) { name = "gloss" };
			Color32[] px = new Color32[32 * 32];
			// One texel in every litEvery gets alpha litAlpha. With every 4th texel lit, 256 of
			// the 1024 texels are lit, so the glossy fraction is 0.25.
			for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, i % litEvery == 0 ? litAlpha : (byte)0);
			t.SetPixels32(px);
			Material m = new Material(new Shader { name = "KSP/Bumped Specular" });
			m.SetTexture("_MetallicGlossMap", t);
			return m;
		}

		[Fact]
		public void GlossMapIsReadThroughItsPixels()
		{
			GlassInfo g = MaterialGlass.For(Glossed(255, 4), false);
			Assert.True(g.glossUsable && g.informative);
			Assert.Equal("_MetallicGlossMap.a", g.source);
			Assert.Equal(4, g.channel);
			Assert.Equal(0.25f, g.glossyFraction, 2);
			// Texels too faint to count as glossy are no evidence of panes.
			Assert.False(MaterialGlass.For(Glossed(60, 4), false).glossUsable);
			// A null material passed with true gives the shared Always instance.
			Assert.Same(GlassInfo.Always, MaterialGlass.For(null, true));
		}
	}
}
