/*
 * Part module adding a persisted Windows toggle, transparent by default, in flight and the editor,
 * mirrored to symmetry counterparts in flight.
 */
using UnityEngine;

namespace RealWindows
{

	public class ModuleRealWindows : PartModule
	{
		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Windows", groupName = "CF_Part", groupDisplayName = "#autoLOC_6100048", groupStartCollapsed = true)]
		[UI_Toggle(enabledText = "Transparent", disabledText = "Opaque", affectSymCounterparts = UI_Scene.Flight)]
		public bool transparent = true;

		/// <summary>
		/// Returns no text for the part's info.
		/// </summary>
		public override string GetInfo()
		{
			return "";
		}
	}

}
