using UnityEngine;

namespace RealWindows
{
    // a rigid transform: rotation followed by translation
    public struct RigidMap
    {
        public Quaternion rot;
        public Vector3 pos;
        public Vector3 Apply(Vector3 p) { return rot * p + pos; }
        public Quaternion Apply(Quaternion q) { return rot * q; }
        public Matrix4x4 Matrix { get { return Matrix4x4.TRS(pos, rot, Vector3.one); } }
        // the inverse of Matrix
        public Matrix4x4 InverseMatrix
        {
            get
            {
                Quaternion ir = Quaternion.Inverse(rot);
                // For x' = rot*x + pos, x = ir*x' - ir*pos, so the translation is ir * -pos. With
                // rot the identity and pos (1,0,0), it is (-1,0,0).
                return Matrix4x4.TRS(ir * -pos, ir, Vector3.one);
            }
        }
    }

    public static class Alignment
    {
        // rotation from a part's frame to the frame of its interior model
        public static readonly Quaternion PartToInterior = Quaternion.Euler(90f, 180f, 0f);

        // the map that carries the part's frame onto the interior's frame
        public static RigidMap Compute(Transform part, Transform interior)
        {
            Quaternion plane = part.rotation * PartToInterior;
            RigidMap m;
            // This rotation carries the part's frame, turned by PartToInterior, exactly onto
            // interior.rotation.
            m.rot = interior.rotation * Quaternion.Inverse(plane);
            // This translation makes part.position land on interior.position.
            m.pos = interior.position - m.rot * part.position;
            return m;
        }

        // stock KSP's world-to-internal map; false when there is no
        // InternalSpace or no active vessel
        public static bool Stock(out RigidMap k)
        {
            k = new RigidMap();
            if (InternalSpace.Instance == null || FlightGlobals.ActiveVessel == null) return false;
            // Mapping the identity rotation and the origin gives rot and pos, because
            // Apply(identity) = rot and Apply(zero) = pos.
            k.rot = InternalSpace.WorldToInternal(Quaternion.identity);
            k.pos = InternalSpace.WorldToInternal(Vector3.zero);
            return true;
        }

        // how far two maps disagree at a part position: offset of the mapped
        // position in meters and rotation gap in degrees
        public static void Disagreement(RigidMap m, RigidMap own,
            Vector3 partPos, out float meters, out float degrees)
        {
            meters = (m.Apply(partPos) - own.Apply(partPos)).magnitude;
            degrees = Quaternion.Angle(m.rot, own.rot);
        }

        // how far stock InternalSpace places the part from its interior
        // model: position offset and rotation gap
        public static bool StockMappingError(Part p, out float meters, out float degrees)
        {
            meters = 0f; degrees = 0f;
            if (InternalSpace.Instance == null || FlightGlobals.ActiveVessel == null || p.internalModel == null) return false;
            Vector3 stPos = InternalSpace.WorldToInternal(p.transform.position);
            // The rotation is turned by PartToInterior so it is compared in the interior model's
            // frame, as in Compute.
            Quaternion stR = InternalSpace.WorldToInternal(p.transform.rotation) * PartToInterior;
            Transform im = p.internalModel.transform;
            meters = (stPos - im.position).magnitude;
            degrees = Quaternion.Angle(stR, im.rotation);
            return true;
        }
    }
}
