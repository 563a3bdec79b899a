using System.Collections.Generic;

namespace RealWindows
{
    /// <summary>
    /// Portals that share one alignment map on one vessel, handled together.
    /// </summary>
    public class PortalGroup
    {
        public RigidMap map;
        public Vessel   vessel;
        public readonly List<PartPortal> members = new List<PartPortal>();
    }
}
