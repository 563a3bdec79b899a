/*
 * Decides whether a material looks like window glass and caches the answer per material. For
 * returns the shared Always result for transparent sub-meshes on IVA parts and None when the
 * material is null or materialMode is 0. Otherwise Detect runs DetectGloss and then DetectLight.
 * Each of these picks one texture property, shrinks the texture to 64×64 through Stats, and keeps
 * it only if enough pixels pass a threshold and the values spread widely enough. Stats results are
 * cached by texture, channel and threshold. The two name tests are separate substring checks that
 * callers apply to mesh names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealWindows
{

	public class GlassInfo
	{
		/// <summary>
		/// Default values: informative and glossUsable are false, and no texture is set.
		/// </summary>
		public static readonly GlassInfo None = new GlassInfo();

		/// <summary>
		/// Carries no textures, so glossUsable is true while tex stays null.
		/// </summary>
		public static readonly GlassInfo Always = new GlassInfo
		{
			channel = 6,
			source = "transparent sub-mesh",
			informative = true,
			glossUsable = true,
			glossyFraction = 1f
		};

		public static readonly GlassInfo Named = new GlassInfo
		{
			channel = 6,
			source = "mesh named as window",
			informative = true,
			glossUsable = true,
			glossyFraction = 1f,
			named = true
		};

		/// <summary>
		/// Set only when DetectGloss finds the gloss map usable.
		/// </summary>
		public Texture tex;

		/// <summary>
		/// Code read by Channel: 1–3 give r, g or b, 4 gives alpha, 5 gives luminance, and any
		/// other value gives 0.
		/// </summary>
		public int channel;

		/// <summary>
		/// Texture scale in x and y, offset in z and w; the identity default applies when no
		/// texture was chosen.
		/// </summary>
		public Vector4 st = new Vector4(1f, 1f, 0f, 0f);

		/// <summary>
		/// Share of the 64×64 samples at or above glassThreshold, recorded even when the map is
		/// then rejected.
		/// </summary>
		public float glossyFraction;

		/// <summary>
		/// Property name plus ".a" or ".lum", as it appears in the log text.
		/// </summary>
		public string source = "none";

		public bool glossUsable;

		public Texture light;

		public Vector4 lightST = new Vector4(1f, 1f, 0f, 0f);

		/// <summary>
		/// Share of emission samples at or above lightThreshold, set only when a light map is
		/// accepted.
		/// </summary>
		public float litFraction;

		public Texture albedo;

		/// <summary>
		/// True when either the gloss map or a light map passed its tests.
		/// </summary>
		public bool informative;

		public bool named;

		/// <summary>
		/// Builds a new instance on every call because albedo differs per caller, unlike the shared
		/// Named instance.
		/// </summary>
		public static GlassInfo NamedWith(Texture albedo)
		{
			return new GlassInfo
			{
				channel = 6,
				source = "mesh named as window",
				informative = true,
				glossUsable = true,
				glossyFraction = 1f,
				named = true,
				albedo = albedo
			};
		}
	}

	public static class MaterialGlass
	{
		/// <summary>
		/// Detect runs at most once per material; later calls return the stored object.
		/// </summary>
		private static readonly Dictionary<Material, GlassInfo> byMaterial = new Dictionary<Material, GlassInfo>();

		/// <summary>
		/// Key is "instanceId:channel:threshold", so one texture sampled two ways gets two entries.
		/// </summary>
		private static readonly Dictionary<string, float[]> statsByTexture = new Dictionary<string, float[]>();

		private static readonly string[] GlassNames = new string[]
		{
			"window",
			"glass",
			"canopy",
			"windshield",
			"windscreen"
		};

		private static readonly string[] NotGlassNames = new string[]
		{
			"frame",
			"shutter",
			"cover",
			"door",
			"light",
			"glow",
			"rim",
			"mount",
			"blind",
			"trim"
		};

		private static readonly string[] LampNames = new string[]
		{
			"lamp",
			"lens",
			"spotlight",
			"floodlight",
			"headlight",
			"beacon",
			"strobe"
		};

		private static readonly string[] LightProps = new string[]
		{
			"_Emissive",
			"_EmissiveMap",
			"_EmissionMap",
			"_Emission"
		};

		/// <summary>
		/// The IVA check comes first, so even a null material on such a part gets Always and is
		/// never cached.
		/// </summary>
		public static GlassInfo For(Material m, bool transparentOnIvaPart)
		{
			if (transparentOnIvaPart)
			{
				return GlassInfo.Always;
			}
			if (m == null || RWSettings.materialMode == 0)
			{
				return GlassInfo.None;
			}
			if (byMaterial.TryGetValue(m, out var info))
			{
				return info;
			}
			info = Detect(m);
			byMaterial[m] = info;
			return info;
		}

		/// <summary>
		/// Needs a glass word and no excluded word, ignoring case: "Canopy01" passes, while
		/// "WindowFrame" fails because of "frame".
		/// </summary>
		public static bool NamedAsGlass(string name)
		{
			bool glassWord = false;
			for (int i = 0; i < GlassNames.Length && !glassWord; i++)
			{
				glassWord = name.IndexOf(GlassNames[i], StringComparison.OrdinalIgnoreCase) >= 0;
			}
			if (!glassWord)
			{
				return false;
			}
			for (int j = 0; j < NotGlassNames.Length; j++)
			{
				if (name.IndexOf(NotGlassNames[j], StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Name contains a lamp word, ignoring case: a lamp's lens is see-through in its texture
		/// but never a window.
		/// </summary>
		public static bool NamedAsLamp(string name)
		{
			// Substring match, so "HeadlightGlass" counts as a lamp even though it also contains
			// "glass".
			for (int i = 0; i < LampNames.Length; i++)
			{
				if (name.IndexOf(LampNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		private static GlassInfo Detect(Material m)
		{
			GlassInfo glassInfo = new GlassInfo();
			DetectGloss(m, glassInfo);
			DetectLight(m, glassInfo);
			// Albedo is kept even when neither gloss nor light passed, so callers can still read
			// it.
			glassInfo.albedo = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
			glassInfo.informative = glassInfo.glossUsable || glassInfo.light != null;
			return glassInfo;
		}

		private static void DetectLight(Material m, GlassInfo g)
		{
			for (int i = 0; i < LightProps.Length; i++)
			{
				string prop = LightProps[i];
				if (!m.HasProperty(prop))
				{
					continue;
				}
				Texture texture = m.GetTexture(prop);
				if (texture != null)
				{
					// Emission is judged by luminance, channel 5.
					float[] stats = Stats(texture, 5, RWSettings.lightThreshold);
					// Needs at least lightMinFraction lit, at most glassMaxFraction, and a value
					// spread of 0.3 or more; the first property in LightProps order that passes
					// wins because of the break.
					if (!(stats[0] < RWSettings.lightMinFraction) && !(stats[0] > RWSettings.glassMaxFraction) && !(stats[2] - stats[1] < 0.3f))
					{
						Vector2 textureScale = m.GetTextureScale(prop);
						Vector2 textureOffset = m.GetTextureOffset(prop);
						g.light = texture;
						g.lightST = new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y);
						g.litFraction = stats[0];
						break;
					}
				}
			}
		}

		private static void DetectGloss(Material m, GlassInfo g)
		{
			string prop = null;
			// Property priority is metallic gloss, spec gloss, spec map, then main-texture alpha
			// for specular-style shaders; channel 4 reads alpha and 5 reads luminance.
			int channel = 0;
			if (m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null)
			{
				prop = "_MetallicGlossMap";
				channel = 4;
			}
			else if (m.HasProperty("_SpecGlossMap") && m.GetTexture("_SpecGlossMap") != null)
			{
				prop = "_SpecGlossMap";
				channel = 4;
			}
			else if (m.HasProperty("_SpecMap") && m.GetTexture("_SpecMap") != null)
			{
				prop = "_SpecMap";
				channel = 5;
			}
			else if ((m.shader != null ? m.shader.name : "").IndexOf("Specular", StringComparison.OrdinalIgnoreCase) >= 0 || m.HasProperty("_Shininess") || m.HasProperty("_SpecColor"))
			{
				if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
				{
					prop = "_MainTex";
					channel = 4;
				}
			}
			if (prop == null)
			{
				return;
			}
			Texture texture = m.GetTexture(prop);
			Vector2 textureScale = m.GetTextureScale(prop);
			Vector2 textureOffset = m.GetTextureOffset(prop);
			float[] stats = Stats(texture, channel, RWSettings.glassThreshold);
			g.glossyFraction = stats[0];
			g.source = prop + (channel == 4 ? ".a" : ".lum");
			// Example: with min 0.1 and max 0.8, a fraction of 0.25 and a min/max of 0.05/0.9 give
			// a spread of 0.85, so the map is used.
			g.glossUsable = stats[0] >= RWSettings.glassMinFraction && stats[0] <= RWSettings.glassMaxFraction && stats[2] - stats[1] >= 0.3f;
			if (g.glossUsable)
			{
				g.tex = texture;
				g.st = new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y);
				g.channel = channel;
			}
		}

		private static float[] Stats(Texture tex, int channel, float threshold)
		{
			// Instance IDs keep textures that share a name apart.
			string key = tex.GetInstanceID() + ":" + channel + ":" + threshold;
			if (statsByTexture.TryGetValue(key, out var stats))
			{
				return stats;
			}
			stats = new float[3];
			// ReadPixels reads from the active render texture, so the caller's target is saved
			// here and restored in finally.
			RenderTexture active = RenderTexture.active;
			RenderTexture rt = null;
			Texture2D readback = null;
			try
			{
				// Blit scales any source size to 4096 samples in linear space, so the stats cost
				// the same for every texture.
				rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
				Graphics.Blit(tex, rt);
				RenderTexture.active = rt;
				readback = new Texture2D(64, 64, TextureFormat.RGBA32, mipmap: false, linear: true);
				readback.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0, recalculateMipMaps: false);
				Color32[] pixels = readback.GetPixels32();
				int lit = 0;
				float min = 1f;
				float max = 0f;
				for (int i = 0; i < pixels.Length; i++)
				{
					float v = Channel(pixels[i], channel);
					if (v >= threshold)
					{
						lit++;
					}
					if (v < min)
					{
						min = v;
					}
					if (v > max)
					{
						max = v;
					}
				}
				// Example: 1024 samples at or above the threshold give 1024/4096 = 0.25.
				stats[0] = (float)lit / pixels.Length;
				stats[1] = min;
				stats[2] = max;
			}
			catch (Exception ex)
			{
				// On failure stats stay {0,0,0} and are still cached, so a spread of 0 fails both
				// the gloss and light tests and the readback is not retried.
				RWLog.Warn("gloss readback failed for {0}: {1}", tex.name, ex.Message);
			}
			finally
			{
				RenderTexture.active = active;
				if (rt != null)
				{
					RenderTexture.ReleaseTemporary(rt);
				}
				if (readback != null)
				{
					// Destroys the temporary readback texture, which is not reused.
					UnityEngine.Object.Destroy(readback);
				}
			}
			statsByTexture[key] = stats;
			return stats;
		}

		public static float Channel(Color32 c, int channel)
		{
			switch (channel)
			{
			default:
				return 0f;
			case 1:
				return c.r / 255f;
			case 2:
				return c.g / 255f;
			case 3:
				return c.b / 255f;
			case 4:
				return c.a / 255f;
			case 5:
				// Rec. 601 luma weights, giving a value from 0 to 1.
				return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
			}
		}
	}

}
