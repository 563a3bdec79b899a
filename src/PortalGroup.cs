/*
 * Plain holder whose public fields callers fill in directly.
 */
using System.Collections.Generic;

namespace RealWindows
{
	public class PortalGroup
	{
		/// <summary>
		/// Readonly fixes only the list reference; its contents stay mutable.
		/// </summary>
		public readonly List<PartPortal> members = new List<PartPortal>();
		public RigidMap map;
		public Vessel vessel;
	}
}
