using UnityEngine;

namespace RealWindows
{
	// what one window's mask was baked from
	public class MaskData
	{
		public string key;
		public Texture2D tex;
		public bool done;
		public bool hasWindow;
		public bool fromOpenings;
		public bool named;
		public bool tiled;
		public bool namedRejected;
	}
}
