// Stand-ins for the two other add-ons that Real Windows reads by reflection: a deployable
// centrifuge's part module and a decal add-on's decal module with its projection targets.
// Fields only, as Real Windows' readers use them; not those add-ons' code.
using System.Collections.Generic;
using UnityEngine;

// Its moduleName, the class name, is what CentrifugeTwist and the alignment dump look for.
public class ModuleDeployableCentrifuge : PartModule
{
	public Transform spinTransform;
	public Transform IVARotationRoot;
	public Dictionary<Transform, Transform> propDict = new Dictionary<Transform, Transform>();
	public Quaternion baseAngles = Quaternion.identity;
	public float CurrentSpinRate;
	public float InternalSpinMapping;
}

namespace ConformalDecals
{
	public class ProjectionTarget
	{
		public Renderer _targetRenderer;
		public Mesh _targetMesh;
		public bool _projectionEnabled;
		public MaterialPropertyBlock _decalMPB;
	}

	public class ModuleConformalDecal : PartModule
	{
		public List<ProjectionTarget> _targets = new List<ProjectionTarget>();
		public Material _decalMaterial;
		public bool _isAttached;
	}
}
