// Stand-in for the Unity engine's Camera and Light: projection from field of view, aspect and
// clip planes unless set, viewport mapping, command buffers per camera event, and Render()
// raising the camera callbacks. The renderer is not rebuilt: a render records what it would
// draw. Written from the add-on's callers, not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
	public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
	[Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

	public sealed class Camera : Behaviour
	{
		public delegate void CameraCallback(Camera cam);
		public static CameraCallback onPreCull, onPreRender, onPostRender;

		static readonly List<Camera> cameras = new List<Camera>();
		readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
		Matrix4x4? customProjection;
		float? customAspect;

		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public Rect rect = new Rect(0f, 0f, 1f, 1f);
		public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
		public int cullingMask = -1;
		public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
		public Color backgroundColor;
		public RenderingPath renderingPath = RenderingPath.Forward;
		public DepthTextureMode depthTextureMode;
		public RenderTexture targetTexture;

		// What the last render would have drawn, and how many renders there were.
		public readonly List<Renderer> lastDrawn = new List<Renderer>();
		public int renders;

		public Camera() { cameras.Add(this); }

		public static Camera[] allCameras
		{
			get
			{
				cameras.RemoveAll(c => c == null);
				return cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
			}
		}

		public RenderingPath actualRenderingPath { get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath; } }

		public int pixelWidth { get { return Mathf.RoundToInt((targetTexture != null ? targetTexture.width : Screen.width) * rect.width); } }
		public int pixelHeight { get { return Mathf.RoundToInt((targetTexture != null ? targetTexture.height : Screen.height) * rect.height); } }

		public float aspect
		{
			get { return customAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
			set { customAspect = value; }
		}

		public Matrix4x4 projectionMatrix
		{
			get { return customProjection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
			set { customProjection = value; }
		}

		public Matrix4x4 nonJitteredProjectionMatrix { get { return projectionMatrix; } }

		// World to camera space, which looks down -Z.
		public Matrix4x4 worldToCameraMatrix
		{
			get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
		}

		// x and y in 0..1 across the view, z the distance in front of the camera.
		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector4 view = worldToCameraMatrix * new Vector4(p.x, p.y, p.z, 1f);
			Vector4 clip = projectionMatrix * view;
			float w = Mathf.Abs(clip.w) > 1e-7f ? clip.w : 1e-7f;
			return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
		}

		public void SetTargetBuffers(RenderBuffer color, RenderBuffer depth) { targetTexture = color.owner; }

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer cb)
		{
			List<CommandBuffer> list;
			if (!buffers.TryGetValue(evt, out list)) buffers[evt] = list = new List<CommandBuffer>();
			list.Add(cb);
		}

		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer cb)
		{
			List<CommandBuffer> list;
			if (buffers.TryGetValue(evt, out list)) list.Remove(cb);
		}

		public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
		{
			List<CommandBuffer> list;
			return buffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
		}

		public void RemoveAllCommandBuffers() { buffers.Clear(); }

		public int commandBufferCount
		{
			get { int n = 0; foreach (List<CommandBuffer> l in buffers.Values) n += l.Count; return n; }
		}

		// Raises the callbacks, runs the attached buffers in event order and records the
		// renderers in view that the culling mask lets through.
		public void Render()
		{
			if (onPreCull != null) onPreCull(this);
			if (onPreRender != null) onPreRender(this);
			Draw();
			foreach (CameraEvent evt in (CameraEvent[])Enum.GetValues(typeof(CameraEvent)))
				foreach (CommandBuffer cb in GetCommandBuffers(evt)) Graphics.ExecuteCommandBuffer(cb);
			if (onPostRender != null) onPostRender(this);
		}

		public void RenderWithShader(Shader shader, string replacementTag) { Draw(); }

		void Draw()
		{
			renders++;
			lastDrawn.Clear();
			if (clearFlags == CameraClearFlags.SolidColor && targetTexture != null) targetTexture.Fill(backgroundColor, -1);
			Plane[] planes = new Plane[6];
			GeometryUtility.CalculateFrustumPlanes(this, planes);
			foreach (Renderer r in FindObjectsOfType<Renderer>())
			{
				if (!r.enabled || r.forceRenderingOff || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
				if (GeometryUtility.TestPlanesAABB(planes, r.bounds)) lastDrawn.Add(r);
			}
		}
	}

	public sealed class Light : Behaviour
	{
		public Color color = Color.white;
		public float intensity = 1f;
		public int commandBufferCount { get { return 0; } }
	}
}
