using System;
using System.Collections.Generic;

namespace RealWindows
{
	// a throw in a subscriber is logged and tolerated
	public static class RealWindowsApi
	{
		public const int Version = 1;

		public static event Action<IList<Part>> BeforeInteriorRender;
		public static event Action<IList<Part>> AfterInteriorRender;

		private static bool redrawRequested;

		public static void RequestRedraw() { redrawRequested = true; }

		internal static bool TakeRedrawRequest()
		{
			// Several requests before one take count as a single redraw.
			if (!redrawRequested) return false;
			redrawRequested = false;
			return true;
		}

		internal static bool HasSubscribers { get { return BeforeInteriorRender != null || AfterInteriorRender != null; } }

		internal static void Fire(bool before, List<Part> parts)
		{
			// Copying the handler into a local keeps an unsubscribe between the null check and the
			// call from leaving it null.
			var h = before ? BeforeInteriorRender : AfterInteriorRender;
			if (h == null) return;
			// A throwing handler also skips any handlers after it in the same event.
			try { h(parts); }
			catch (Exception e) { RWLog.Error("API subscriber threw in {0}InteriorRender: {1}", before ? "Before" : "After", e); }
		}
	}
}
