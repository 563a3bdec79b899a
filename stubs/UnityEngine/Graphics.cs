// Stand-in for the Unity engine's assets and renderers (meshes, materials, shaders, textures,
// render textures, asset bundles, Graphics): textures hold CPU pixels that Blit, ReadPixels and
// CopyTexture really move; draws are counted, not rasterised. Written from the add-on's
// callers, not the engine's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Shadowmap, RGB565, ARGB4444, ARGB1555, Default, ARGB2101010, DefaultHDR, ARGB64, ARGBFloat, RGFloat, RGHalf, RFloat, RHalf, R8 }
	public enum RenderTextureReadWrite { Default, Linear, sRGB }
	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
	public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
	public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		// The null graphics device supports every shader the bundle holds.
		public bool isSupported = true;

		public static int PropertyToID(string name)
		{
			int id;
			if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
			return id;
		}
	}

	public class Material : Object
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		public Shader shader;
		public int renderQueue = 2000;

		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

		// A property exists once the material holds a value for it.
		public bool HasProperty(string name) { return values.ContainsKey(Shader.PropertyToID(name)); }

		T Get<T>(int id, T fallback) { object v; return values.TryGetValue(id, out v) && v is T t ? t : fallback; }

		public void SetFloat(string name, float v) { SetFloat(Shader.PropertyToID(name), v); }
		public void SetFloat(int id, float v) { values[id] = v; }
		public void SetVector(string name, Vector4 v) { SetVector(Shader.PropertyToID(name), v); }
		public void SetVector(int id, Vector4 v) { values[id] = v; }
		public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
		public Vector4 GetVector(int id) { return Get(id, Vector4.zero); }
		public void SetColor(string name, Color c) { values[Shader.PropertyToID(name)] = c; }
		public void SetFloatArray(string name, float[] v) { values[Shader.PropertyToID(name)] = (float[])v.Clone(); }
		public void SetTexture(string name, Texture t) { values[Shader.PropertyToID(name)] = t; }
		public Texture GetTexture(string name) { return Get<Texture>(Shader.PropertyToID(name), null); }
		/// <summary>
		/// The engine reads the scale from the xy of the texture's _ST vector. Here a Vector2 must
		/// be held under name + "_ST", and no setter in this stub stores one, so the result is (1,
		/// 1). GetTextureOffset below gives (0, 0) the same way, and not from the zw of _ST.
		/// </summary>
		public Vector2 GetTextureScale(string name) { return Get(Shader.PropertyToID(name + "_ST"), Vector2.one); }
		public Vector2 GetTextureOffset(string name) { return Get(Shader.PropertyToID(name + "_Offset"), Vector2.zero); }
	}

	public sealed class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		public void SetFloat(string name, float v) { values[Shader.PropertyToID(name)] = v; }
		public void SetVector(string name, Vector4 v) { values[Shader.PropertyToID(name)] = v; }
		public Vector4 GetVector(string name) { object v; return values.TryGetValue(Shader.PropertyToID(name), out v) ? (Vector4)v : Vector4.zero; }
		internal MaterialPropertyBlock Copy() { MaterialPropertyBlock b = new MaterialPropertyBlock(); foreach (var kv in values) b.values[kv.Key] = kv.Value; return b; }
	}

	public sealed class Mesh : Object
	{
		Vector3[] verts = new Vector3[0];
		readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

		public Vector2[] uv = new Vector2[0];
		public Bounds bounds;
		public bool isReadable = true;

		public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
		public int vertexCount { get { return verts.Length; } }
		/// <summary>
		/// The getter hands out submesh 0's own array, and the setter keeps the caller's array. The
		/// engine returns a copy holding the triangles of every submesh.
		/// </summary>
		public int[] triangles { get { return subMeshes[0]; } set { subMeshCount = 1; subMeshes[0] = value; } }

		public int subMeshCount
		{
			get { return subMeshes.Count; }
			set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
		}

		public void SetTriangles(int[] tris, int submesh) { subMeshes[submesh] = tris; }

		public void RecalculateBounds()
		{
			if (verts.Length == 0) { bounds = new Bounds(); return; }
			bounds = new Bounds(verts[0], Vector3.zero);
			for (int i = 1; i < verts.Length; i++) bounds.Encapsulate(verts[i]);
		}

		public void MarkDynamic() { }
	}

	public class Renderer : Component
	{
		MaterialPropertyBlock block;
		public bool enabled = true;
		public bool forceRenderingOff;
		public Material[] sharedMaterials = new Material[0];
		public int sortingOrder;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public bool receiveShadows = true;
		public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
		public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
		public MotionVectorGenerationMode motionVectorGenerationMode;
		public bool allowOcclusionWhenDynamic = true;

		public Material sharedMaterial
		{
			get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
			set { sharedMaterials = new[] { value }; }
		}

		public void SetPropertyBlock(MaterialPropertyBlock b) { block = b != null ? b.Copy() : null; }
		public MaterialPropertyBlock propertyBlock { get { return block; } }

		internal virtual Mesh DrawnMesh { get { return null; } }

		// The world box of the mesh bounds' eight corners.
		public Bounds bounds
		{
			get
			{
				Mesh mesh = DrawnMesh;
				if (mesh == null) return new Bounds(transform.position, Vector3.zero);
				Matrix4x4 l2w = transform.localToWorldMatrix;
				Vector3 c = mesh.bounds.center, e = mesh.bounds.extents;
				Bounds b = new Bounds(l2w.MultiplyPoint3x4(c), Vector3.zero);
				for (int i = 0; i < 8; i++)
					b.Encapsulate(l2w.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
				return b;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
		internal override Mesh DrawnMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;
		internal override Mesh DrawnMesh { get { return sharedMesh; } }

		// The stand-in's skin does not deform: the bake is the mesh as it is.
		public void BakeMesh(Mesh mesh)
		{
			mesh.vertices = sharedMesh.vertices;
			mesh.subMeshCount = sharedMesh.subMeshCount;
			// Every submesh gets the result of triangles, which is submesh 0 in this stub, and uv
			// is not copied. The engine bakes each submesh's own triangles.
			for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.triangles, i);
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
		public FilterMode filterMode = FilterMode.Bilinear;
		public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

		// CPU pixels, bottom row first.
		internal Color32[] pixels;
	}

	public sealed class Texture2D : Texture
	{
		static Texture2D black;
		public readonly TextureFormat format;
		bool readable = true;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipmap, bool linear)
		{
			this.width = width;
			this.height = height;
			format = textureFormat;
			pixels = new Color32[width * height];
		}

		public static Texture2D blackTexture { get { return black ?? (black = new Texture2D(4, 4) { name = "UnityBlack" }); } }

		public Color32[] GetPixels32()
		{
			if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
			return (Color32[])pixels.Clone();
		}

		public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, pixels.Length); }

		// Copies the active render texture's rectangle into this texture at (x, y).
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture rt = RenderTexture.active;
			if (rt == null || rt.pixels == null) throw new InvalidOperationException("ReadPixels needs a created active render texture");
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
					pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
		}

		// One byte a texel for R8, four for RGBA32.
		public void LoadRawTextureData(byte[] data)
		{
			// Every format but R8 is read as four bytes in r, g, b, a order. The engine reads
			// ARGB32 alpha first, RGB24 as three bytes and Alpha8 as one.
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = format == TextureFormat.R8 ? new Color32(data[i], 0, 0, 255)
					: new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
		}

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }

		public byte[] EncodeToPNG()
		{
			BigGustave.PngBuilder png = BigGustave.PngBuilder.Create(width, height, true);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					Color32 c = pixels[(height - 1 - y) * width + x];
					png.SetPixel(new BigGustave.Pixel(c.r, c.g, c.b, c.a, false), x, y);
				}
			return png.Save();
		}
	}

	public struct RenderBuffer
	{
		internal RenderTexture owner;
	}

	public class RenderTexture : Texture
	{
		static RenderTexture activeRT;
		bool created;

		public RenderTextureFormat format;
		public int depth;
		public TextureDimension dimension = TextureDimension.Tex2D;
		public int volumeDepth = 1;
		public bool useMipMap;
		public bool autoGenerateMips = true;
		public int antiAliasing = 1;

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
			this.format = format;
		}

		public static RenderTexture active { get { return activeRT; } set { activeRT = value; } }

		public bool Create()
		{
			if (!created) pixels = new Color32[width * height * Math.Max(1, volumeDepth)];
			created = true;
			return true;
		}

		public bool IsCreated() { return created; }

		public void Release() { created = false; pixels = null; }

		public RenderBuffer colorBuffer { get { return new RenderBuffer { owner = this }; } }
		public RenderBuffer depthBuffer { get { return new RenderBuffer { owner = this }; } }

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			// Each call makes and creates a fresh texture, and ReleaseTemporary frees its pixels.
			// The engine instead pools temporaries and can hand back a released one.
			RenderTexture rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
			rt.Create();
			return rt;
		}

		public static void ReleaseTemporary(RenderTexture rt) { rt.Release(); }

		internal void Fill(Color32 c, int slice)
		{
			if (pixels == null) Create();
			int n = width * height;
			if (slice < 0) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c; }
			else for (int i = 0; i < n; i++) pixels[slice * n + i] = c;
		}
	}

	public static class Graphics
	{
		// The last command buffer executed.
		public static CommandBuffer lastExecuted;

		// Point-sampled copy of the source's pixels, scaled to the target's size.
		public static void Blit(Texture source, RenderTexture dest)
		{
			if (dest.pixels == null) dest.Create();
			if (source.pixels == null) { dest.Fill(new Color32(0, 0, 0, 0), 0); return; }
			for (int y = 0; y < dest.height; y++)
				for (int x = 0; x < dest.width; x++)
				{
					// Nearest texel per target pixel, with no filtering. For example, a 4-wide
					// source blitted to a 2-wide target reads source column (0.5 * 4 / 2) = 1 for
					// x = 0 and column 3 for x = 1. The engine samples with the source's filter
					// mode.
					int sx = Math.Min(source.width - 1, (int)((x + 0.5f) * source.width / dest.width));
					int sy = Math.Min(source.height - 1, (int)((y + 0.5f) * source.height / dest.height));
					dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
				}
		}

		public static void CopyTexture(Texture src, Texture dst)
		{
			if (src.pixels == null || dst.pixels == null) throw new InvalidOperationException("CopyTexture needs created textures");
			// Copies as many texels as the shorter buffer holds, whatever the sizes. The engine
			// rejects textures whose sizes differ.
			Array.Copy(src.pixels, dst.pixels, Math.Min(src.pixels.Length, dst.pixels.Length));
		}

		// Runs the recorded commands: targets are set and cleared for real; draws stay recorded,
		// not rasterised.
		public static void ExecuteCommandBuffer(CommandBuffer cb)
		{
			List<RenderTargetIdentifier> targets = new List<RenderTargetIdentifier>();
			foreach (CommandBuffer.Command c in cb.commands)
			{
				switch (c.kind)
				{
					case "SetRenderTarget": targets = new List<RenderTargetIdentifier>(c.targets); break;
					case "ClearRenderTarget":
						if (!c.clearColor) break;
						foreach (RenderTargetIdentifier t in targets)
							if (t.texture is RenderTexture rt) rt.Fill(c.color, t.slice);
						break;
				}
			}
			lastExecuted = cb;
		}
	}

	public class AssetBundle : Object
	{
		readonly List<Object> assets = new List<Object>();

		// The placeholder bundle is text: '#' lines are comments, every other line names a shader.
		public static AssetBundle LoadFromFile(string path)
		{
			if (!File.Exists(path)) return null;
			AssetBundle b = new AssetBundle { name = Path.GetFileName(path) };
			foreach (string line in File.ReadAllLines(path))
			{
				string l = line.Trim();
				if (l.Length > 0 && !l.StartsWith("#")) b.assets.Add(new Shader { name = l });
			}
			return b;
		}

		public T[] LoadAllAssets<T>() where T : Object
		{
			List<T> found = new List<T>();
			foreach (Object o in assets)
				if (o is T t) found.Add(t);
			return found.ToArray();
		}

		public void Unload(bool unloadAllLoadedObjects) { assets.Clear(); }
	}
}
