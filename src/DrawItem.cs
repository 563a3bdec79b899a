/*
 * Holds one renderer sub-mesh to draw, plus its glass data, mask and solid flag, which the
 * constructor clears.
 */
using UnityEngine;

namespace RealWindows
{
	public struct DrawItem
	{
		public Renderer r;
		public int sub;
		public GlassInfo glass;
		public MaskData mask;
		public bool solid;
		public DrawItem(Renderer r, int sub) { this.r = r; this.sub = sub; this.glass = null; this.mask = null; this.solid = false; }
	}
}
