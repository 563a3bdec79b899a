using UnityEngine;

namespace RealWindows
{
	public struct RigidMap
	{
		public Quaternion rot;
		public Vector3 pos;

		public Vector3 Apply(Vector3 p) { return rot * p + pos; }
		public Quaternion Apply(Quaternion q) { return rot * q; }
		public Matrix4x4 Matrix { get { return Matrix4x4.TRS(pos, rot, Vector3.one); } }
		/// <summary>
		/// The translation is inv * -pos and not -pos, because undoing "rotate then add pos" means
		/// subtracting pos first and then rotating back.
		/// </summary>
		public Matrix4x4 InverseMatrix { get { var inv = Quaternion.Inverse(rot); return Matrix4x4.TRS(inv * -pos, inv, Vector3.one); } }
	}

	public static class Alignment
	{
		// turns a part's frame into its interior's frame
		public static readonly Quaternion PartToInterior = Quaternion.Euler(90f, 180f, 0f);

		// world -> interior from an aligned part pair
		public static RigidMap Compute(Transform part, Transform interior)
		{
			var fix = part.rotation * PartToInterior;
			var m = new RigidMap();
			// Chosen so that m.rot * fix equals interior.rotation, which carries the part's
			// corrected frame onto the interior's frame.
			m.rot = interior.rotation * Quaternion.Inverse(fix);
			// Set after rot so the part's own position lands exactly on the interior's position.
			m.pos = interior.position - m.rot * part.position;
			return m;
		}

		// world -> interior that stock places use
		public static bool Stock(out RigidMap k)
		{
			k = default(RigidMap);
			if (InternalSpace.Instance == null || FlightGlobals.ActiveVessel == null) return false;
			// Reads the stock map by sending the world origin and an identity rotation through it,
			// which holds only while that map is rigid.
			k.rot = InternalSpace.WorldToInternal(Quaternion.identity);
			k.pos = InternalSpace.WorldToInternal(Vector3.zero);
			return true;
		}

		// how far a window drawn with `m` lies from one drawn with `own`, at partPos
		public static void Disagreement(RigidMap m, RigidMap own, Vector3 partPos, out float meters, out float degrees)
		{
			// The offset depends on partPos, because a rotation difference moves points more the
			// farther they lie from the origin.
			meters = (m.Apply(partPos) - own.Apply(partPos)).magnitude;
			degrees = Quaternion.Angle(m.rot, own.rot);
		}

		// how far stock's placement of the part lies from its interior model, read live
		public static bool StockMappingError(Part p, out float meters, out float degrees)
		{
			meters = 0f; degrees = 0f;
			if (InternalSpace.Instance == null || FlightGlobals.ActiveVessel == null || p.internalModel == null) return false;
			var posP = InternalSpace.WorldToInternal(p.transform.position);
			// PartToInterior goes on after mapping, matching the fix that Compute uses, so both
			// rotations are compared in the interior's frame.
			var rotP = InternalSpace.WorldToInternal(p.transform.rotation) * PartToInterior;
			var t = p.internalModel.transform;
			meters = (posP - t.position).magnitude;
			degrees = Quaternion.Angle(rotP, t.rotation);
			return true;
		}
	}
}
