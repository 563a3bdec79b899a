// Stand-in for the Unity engine's UnityEngine.Rendering command buffers and render enums:
// a command buffer records its commands in order, for Graphics.ExecuteCommandBuffer and the
// cameras to run. Written from the add-on's callers, not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
	public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares }
	public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, GBuffer2 = 12, ResolvedDepth = 16 }
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
	public enum LightProbeUsage { Off, BlendProbes }
	public enum ReflectionProbeUsage { Off, BlendProbes }
	public enum CullMode { Off, Front, Back }
	[Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
	public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
	public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }

	public struct RenderTargetIdentifier
	{
		public readonly Texture texture;
		public readonly BuiltinRenderTextureType builtin;
		public readonly int slice;

		/// <summary>
		/// The mip level and cube face are dropped here, while the engine's identifier keeps both,
		/// so only the texture and the depth slice reach a recorded command.
		/// </summary>
		public RenderTargetIdentifier(Texture tex, int mipLevel = 0, CubemapFace face = CubemapFace.Unknown, int depthSlice = -1)
		{
			texture = tex;
			builtin = BuiltinRenderTextureType.None;
			slice = depthSlice;
		}

		RenderTargetIdentifier(BuiltinRenderTextureType type) { texture = null; builtin = type; slice = -1; }

		public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
		public static implicit operator RenderTargetIdentifier(RenderBuffer buf) { return new RenderTargetIdentifier(buf.owner); }
		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }

		public override string ToString() { return texture != null ? texture.name : builtin.ToString(); }
	}

	public class CommandBuffer : IDisposable
	{
		public class Command
		{
			public string kind;
			public RenderTargetIdentifier[] targets;
			public bool clearColor;
			public Color color;
			public Renderer renderer;
			public Mesh mesh;
			public Material material;
			public int subMesh, pass;
			public string property;
			public object value;
		}

		public string name = "";
		public readonly List<Command> commands = new List<Command>();

		void Add(Command c) { commands.Add(c); }
		void Global(string property, object value) { Add(new Command { kind = "SetGlobal", property = property, value = value }); }
		static string Prop(int id) { return "#" + id; }

		public void Clear() { commands.Clear(); }
		public void Release() { commands.Clear(); }
		public void Dispose() { Release(); }

		public void SetRenderTarget(RenderTargetIdentifier rt) { Add(new Command { kind = "SetRenderTarget", targets = new[] { rt } }); }
		/// <summary>
		/// The depth target is ignored, so this records the same command as the one-target
		/// overload, whereas the engine binds the depth buffer as well.
		/// </summary>
		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { SetRenderTarget(color); }
		public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { Add(new Command { kind = "SetRenderTarget", targets = (RenderTargetIdentifier[])colors.Clone() }); }
		/// <summary>
		/// clearDepth is ignored and only the colour flag and colour are recorded, whereas the
		/// engine also clears depth when asked.
		/// </summary>
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { Add(new Command { kind = "ClearRenderTarget", clearColor = clearColor, color = backgroundColor }); }

		public void SetGlobalTexture(int id, RenderTargetIdentifier t) { Global(Prop(id), t); }
		public void SetGlobalTexture(string name, RenderTargetIdentifier t) { Global(name, t); }
		public void SetGlobalMatrix(int id, Matrix4x4 m) { Global(Prop(id), m); }
		public void SetGlobalVectorArray(int id, Vector4[] v) { Global(Prop(id), v.Clone()); }
		public void SetGlobalFloat(int id, float v) { Global(Prop(id), v); }
		public void SetGlobalFloat(string name, float v) { Global(name, v); }
		public void SetGlobalVector(int id, Vector4 v) { Global(Prop(id), v); }
		public void SetGlobalVector(string name, Vector4 v) { Global(name, v); }
		public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { Add(new Command { kind = "SetViewProjectionMatrices", value = proj * view }); }
		public void EnableScissorRect(Rect r) { Add(new Command { kind = "EnableScissorRect", value = r }); }
		public void DisableScissorRect() { Add(new Command { kind = "DisableScissorRect" }); }

		public void DrawRenderer(Renderer r, Material m, int subMeshIndex, int shaderPass) { Add(new Command { kind = "DrawRenderer", renderer = r, material = m, subMesh = subMeshIndex, pass = shaderPass }); }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material m, int subMeshIndex, int shaderPass) { Add(new Command { kind = "DrawMesh", mesh = mesh, material = m, subMesh = subMeshIndex, pass = shaderPass, value = matrix }); }
		/// <summary>
		/// The topology and vertex count are dropped, and no draw is issued.
		/// </summary>
		public void DrawProcedural(Matrix4x4 matrix, Material m, int shaderPass, MeshTopology topology, int vertexCount) { Add(new Command { kind = "DrawProcedural", material = m, pass = shaderPass, value = matrix }); }
	}
}
