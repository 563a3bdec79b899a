// Jobs 12, 14 and 15: crew portraits, the centrifuge deploy twist and the decal stand-ins, in the
// example flight scene; a scene with the other add-ons lists their assembly as the game does.
using System;
using System.Collections.Generic;
using System.Reflection;
using ConformalDecals;
using FlightScene;
using KSP.UI.Screens.Flight;
using UnityEngine;
using Xunit;

namespace RealWindows.Tests
{
	public class AddonTests : SceneTest
	{
		// Objects outside the scene's roots (part prefabs), destroyed with it.
		readonly List<GameObject> made = new List<GameObject>();
		Camera.CameraCallback during;

		public override void Dispose()
		{
			Camera.onPreRender -= during;
			base.Dispose();
			foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
		}

		static void LoadAddons()
		{
			AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(ModuleConformalDecal).Assembly));
		}

		static Transform Child(Transform parent, string name, Vector3 at)
		{
			Transform t = new GameObject(name).transform;
			t.SetParent(parent, false);
			t.localPosition = at;
			return t;
		}

		static Kerbal Crew(Part p)
		{
			return p.internalModel.seats[0].kerbalRef;
		}

		static int Portraits(Kerbal k)
		{
			return KerbalPortraitGallery.Instance.Portraits.FindAll(p => p.crewMember == k).Count;
		}

		[Fact]
		public void PortraitsFollowTheActiveVessel()
		{
			Vessel other = scene.AddVessel("Other", new Vector3(3f, 0f, 0f));
			Part otherPod = scene.AddPod(other, "Bill Kerman");
			scene.dt = 1f;
			scene.Start();
			Frames(3);
			Kerbal jeb = Crew(scene.pod), bill = Crew(otherPod);
			Assert.Equal(0, Portraits(bill));
			Assert.DoesNotContain(bill, KerbalPortraitGallery.Instance.ActiveCrew);

			// Docking: the other pod joins the active vessel.
			other.parts.Remove(otherPod);
			otherPod.vessel = scene.vessel;
			scene.vessel.parts.Add(otherPod);
			FlightGlobals.VesselsLoaded.Remove(other);
			GameEvents.onVesselWasModified.Fire(scene.vessel);
			Frames(3);
			Assert.Equal(1, Portraits(bill));
			Assert.Equal(otherPod, bill.InPart);
			Assert.Equal(1, Portraits(jeb));
		}

		[Fact]
		public void PortraitIsNeverGivenTwiceNorBackToDeadOrUnownedCrew()
		{
			scene.dt = 1f;
			scene.Start();
			Frames(1);
			Kerbal jeb = Crew(scene.pod);
			// His portrait is up but he points at no part: set right, with no second portrait.
			jeb.InPart = null;
			Frames(1);
			Assert.Equal(scene.pod, jeb.InPart);
			Assert.Equal(Kerbal.States.ALIVE, jeb.state);
			Assert.Equal(1, Portraits(jeb));

			// The gallery drops his portrait; only live crew of the roster get it back.
			KerbalPortraitGallery.Instance.DespawnPortrait(jeb);
			jeb.protoCrewMember.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
			Frames(1);
			Assert.Equal(0, Portraits(jeb));
			jeb.protoCrewMember.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
			jeb.protoCrewMember.type = ProtoCrewMember.KerbalType.Unowned;
			Frames(1);
			Assert.Equal(0, Portraits(jeb));
			jeb.protoCrewMember.type = ProtoCrewMember.KerbalType.Crew;
			Frames(1);
			Assert.Equal(1, Portraits(jeb));
		}

		// The ring's axle (the part's forward) in the interior's frame.
		static readonly Vector3 Axle = Quaternion.Inverse(Alignment.PartToInterior) * Vector3.forward;

		// The pod made a deployable centrifuge: a ring whose sections are turned by the given
		// angles about its axle, the part's prefab with them at rest, and an interior whose
		// rotation root holds an anchor mapped to a prop, beside one mapped from outside the root.
		ModuleDeployableCentrifuge Centrifuge(params float[] turned)
		{
			LoadAddons();
			RWSettings.centrifugeDeployTwist = true;
			Part prefab = new GameObject("mk1pod prefab").AddComponent<Part>();
			made.Add(prefab.gameObject);
			scene.pod.partInfo.partPrefab = prefab;
			ModuleDeployableCentrifuge m = scene.pod.AddModule<ModuleDeployableCentrifuge>();
			m.spinTransform = Child(scene.pod.transform, "ring", new Vector3(0f, 0.4f, 0f));
			Transform rest = Child(prefab.transform, "ring", Vector3.zero);
			for (int i = 0; i < turned.Length; i++)
			{
				Child(m.spinTransform, "section" + i, Vector3.zero);
				Child(rest, "section" + i, Vector3.zero);
			}
			Turn(m, turned);
			Func<InternalModel> build = InternalModel.Library[Scene.PodInterior];
			InternalModel.Library[Scene.PodInterior] = () =>
			{
				InternalModel im = build();
				m.IVARotationRoot = Child(im.transform, "rotation root", new Vector3(0f, 0.2f, 0f));
				m.propDict[Child(m.IVARotationRoot, "anchor", new Vector3(0.3f, 0f, 0f))] = Child(im.transform, "prop", Vector3.zero);
				m.propDict[Child(im.transform, "outside", new Vector3(0f, 0f, 0.3f))] = Child(im.transform, "still", Vector3.zero);
				return im;
			};
			return m;
		}

		static void Turn(ModuleDeployableCentrifuge m, params float[] turned)
		{
			for (int i = 0; i < turned.Length; i++)
				m.spinTransform.GetChild(i).localRotation = Quaternion.Euler(0f, 0f, turned[i]);
		}

		static float Twist(ModuleDeployableCentrifuge m)
		{
			return Quaternion.Angle(Quaternion.identity, m.IVARotationRoot.localRotation);
		}

		[Fact]
		public void CentrifugeInteriorTurnsWithItsSections()
		{
			ModuleDeployableCentrifuge m = Centrifuge(29.5f, 30.5f, 30f);
			scene.Start();
			Frames(2);
			Assert.True(Quaternion.Angle(m.IVARotationRoot.localRotation, Quaternion.AngleAxis(30f, Axle)) < 0.01f);
			foreach (KeyValuePair<Transform, Transform> e in m.propDict)
				Assert.Equal(e.Key.IsChildOf(m.IVARotationRoot), (e.Value.position - e.Key.position).magnitude < 1e-4f);
		}

		[Fact]
		public void TwistWritesOnlyItsChangeAndStartsAgainAfterARewrite()
		{
			ModuleDeployableCentrifuge m = Centrifuge(30f, 30f);
			scene.Start();
			Frames(1);
			Turn(m, 40f, 40f);
			Frames(1);
			Transform root = m.IVARotationRoot;
			Assert.InRange(Twist(m), 39.99f, 40.01f);
			Quaternion rot = root.localRotation;
			Vector3 pos = root.localPosition;

			// Something else puts the root's rotation back to rest.
			root.localRotation = Quaternion.identity;
			Frames(1);
			Assert.True(Quaternion.Angle(rot, root.localRotation) < 0.01f);
			Assert.True((pos - root.localPosition).magnitude < 1e-4f);
		}

		[Fact]
		public void SectionsThatDisagreeOrTurnAloneGiveNoTwist()
		{
			ModuleDeployableCentrifuge m = Centrifuge(29f, 32f, 30f);
			scene.Start();
			Frames(2);
			Assert.True(Twist(m) < 0.01f);
			Turn(m, 30f, 0f, 0f);
			Frames(1);
			Assert.True(Twist(m) < 0.01f);
		}

		[Fact]
		public void NoTwistUnlessSwitchedOn()
		{
			ModuleDeployableCentrifuge m = Centrifuge(30f, 30f);
			RWSettings.centrifugeDeployTwist = false;
			scene.Start();
			Frames(2);
			Assert.True(Twist(m) < 0.01f);
		}

		// A centrifuge module of another version, without the fields the twist reads.
		class BareCentrifuge : PartModule { }

		[Fact]
		public void CentrifugeWithoutItsFieldsIsLoggedOnceAndLeftAlone()
		{
			RWSettings.centrifugeDeployTwist = true;
			scene.pod.AddModule<BareCentrifuge>().moduleName = "ModuleDeployableCentrifuge";
			scene.Start();
			Frames(3);
			lock (Game.Log) Assert.Single(Game.Log.FindAll(l => l.Contains("centrifuge mk1pod: SSPX fields not found")));
		}

		[Fact]
		public void AlignmentDumpWritesTheCentrifuge()
		{
			RWSettings.alignmentDumpKey = KeyCode.F10;
			Centrifuge(30f, 30f);
			scene.Start();
			Frames(1);
			scene.Frame(KeyCode.F10);
			Assert.True(Game.Logged("centrifuge mk1pod: spin ring, rate 0, mapping 0, IVA rotation root 'rotation root'"));
			Assert.True(Game.Logged("ring turned 0.0 deg since rest; interior root off from it by 30.0 deg"));
		}

		// DecalStandIns looks for the decal add-on once per process, at the first cut-out; another
		// test's scene without it may have been first, so each decal test has it look again.
		static void LookForDecalsAgain()
		{
			typeof(DecalStandIns).GetField("resolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			typeof(DecalStandIns).GetField("moduleType", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		// An opaque hull renderer on the pod, which its cut-out reorders (the glass hull keeps its
		// order).
		MeshRenderer Body()
		{
			Transform t = Child(scene.pod.transform, "body", new Vector3(0.1f, 0.2f, 0.3f));
			t.localRotation = Quaternion.Euler(10f, 20f, 30f);
			t.localScale = new Vector3(2f, 2f, 2f);
			t.gameObject.AddComponent<MeshFilter>().sharedMesh = scene.pod.transform.Find("hull").GetComponent<MeshFilter>().sharedMesh;
			MeshRenderer r = t.gameObject.AddComponent<MeshRenderer>();
			r.sharedMaterial = new Material(new Shader { name = "KSP/Diffuse" });
			return r;
		}

		ModuleConformalDecal Decal(Renderer target, bool attached = true, bool projected = true)
		{
			ModuleConformalDecal d = scene.pod.AddModule<ModuleConformalDecal>();
			d._isAttached = attached;
			d._decalMaterial = new Material(new Shader { name = "ConformalDecals/Decal" });
			MaterialPropertyBlock block = new MaterialPropertyBlock();
			block.SetVector("_DecalColor", new Vector4(1f, 0.5f, 0.25f, 1f));
			d._targets.Add(new ProjectionTarget { _targetRenderer = target, _targetMesh = new Mesh { name = "decal" }, _projectionEnabled = projected, _decalMPB = block });
			return d;
		}

		static List<MeshRenderer> StandIns()
		{
			return new List<MeshRenderer>(UnityEngine.Object.FindObjectsOfType<MeshRenderer>()).FindAll(r => r.name.StartsWith("RealWindows Decal"));
		}

		// Runs during each render of the flight camera, after its cut-outs are placed.
		void During(Action a)
		{
			during = c => { if (c == scene.camera) a(); };
			Camera.onPreRender += during;
		}

		[Fact]
		public void DecalIsRedrawnOverACutOutDuringTheFlightRender()
		{
			LookForDecalsAgain();
			LoadAddons();
			MeshRenderer body = Body();
			ModuleConformalDecal d = Decal(body);
			List<int> drawnAt = new List<int>();
			During(() => { foreach (MeshRenderer s in StandIns()) if (s.enabled) drawnAt.Add(s.sortingOrder - body.sortingOrder); });
			scene.Start();
			Frames(2);
			Assert.Equal(new[] { 0, 0 }, drawnAt);
			MeshRenderer standIn = Assert.Single(StandIns());
			Assert.False(standIn.enabled);
			Assert.Same(d._targets[0]._targetMesh, standIn.GetComponent<MeshFilter>().sharedMesh);
			Assert.Same(d._decalMaterial, standIn.sharedMaterial);
			Assert.Equal(new Vector4(1f, 0.5f, 0.25f, 1f), standIn.propertyBlock.GetVector("_DecalColor"));
			Assert.True((standIn.transform.position - body.transform.position).magnitude < 1e-5f);
			Assert.True(Quaternion.Angle(standIn.transform.rotation, body.transform.rotation) < 0.01f);
			Assert.Equal(body.transform.lossyScale, standIn.transform.localScale);
		}

		[Fact]
		public void OnlyAttachedProjectedDecalsOnReorderedHullsAreDrawnFromOnePool()
		{
			LookForDecalsAgain();
			LoadAddons();
			MeshRenderer body = Body();
			Decal(body);
			Decal(body, attached: false);
			Decal(body, projected: false);
			Decal(scene.pod.transform.Find("hull").GetComponent<MeshRenderer>());
			List<int> drawn = new List<int>();
			During(() => drawn.Add(StandIns().FindAll(s => s.enabled).Count));
			scene.Start();
			Frames(2);
			UnityEngine.Object.Destroy(StandIns()[0].gameObject);
			Frames(1);
			Assert.Equal(new[] { 1, 1, 1 }, drawn);
			Assert.Single(StandIns());
		}

		[Fact]
		public void WithoutTheDecalAddOnNothingIsDrawnAndNothingFails()
		{
			LookForDecalsAgain();
			MeshRenderer body = Body();
			List<int> orders = new List<int>();
			During(() => orders.Add(body.sortingOrder));
			scene.Start();
			Frames(2);
			Assert.All(orders, o => Assert.True(o >= 1000));
			Assert.Empty(StandIns());
			Assert.False(Game.Logged("Conformal Decals") || Game.Logged("render passes threw"));
		}
	}
}
