/*
 * Holds custom navigation bar button definitions in one process-wide list. Each definition has its
 * type, text, tooltip, image path, cell, index and separator position, all fixed once it is built.
 * Definitions are registered through AddButtonDefinition, and readers enumerate ButtonDefinitions
 * in the order the buttons were added.
 */
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Dialog {
	public class CustomNavigationbarButtonDef {
		public CustomNavigationbarButtonDef(HDNavBtnType buttonType, bool hasEnabledState, string buttonText, string tooltip, string imageName, HDNavBarCell cell, int buttonIndex, HDNavSepPos separatorPos, string buttonName) {
			// The image name must contain a forward slash or a backslash, and the check runs
			// before any property is set; for example "nav/next.png" passes while "next.png"
			// throws.
			if(!(imageName.Contains("/") || imageName.Contains("\\")))
				throw new ArgumentException("A navigation bar custom button image name must include a path.", "imageName");
			// Each instance gets a fresh GUID, so two definitions built from identical arguments
			// still have different IDs.
			ID = Guid.NewGuid().ToString();
			ButtonType = buttonType;
			HasEnabledState = hasEnabledState;
			ButtonText = buttonText;
			Tooltip = tooltip;
			ImageName = imageName;
			Cell = cell;
			ButtonIndex = buttonIndex;
			SeparatorPos = separatorPos;
			Name = buttonName;
		}

		public string ID { get; private set; }
		public HDNavBtnType ButtonType { get; private set; }
		public bool HasEnabledState { get; private set; }
		public string ButtonText { get; private set; }
		public string Tooltip { get; private set; }
		public string ImageName { get; private set; }
		public HDNavBarCell Cell { get; private set; }
		public int ButtonIndex { get; private set; }
		public HDNavSepPos SeparatorPos { get; private set; }
		public string Name { get; private set; }
	}

	public static class CustomNavigationbar {
		public static void AddButtonDefinition(CustomNavigationbarButtonDef customNavigationbarButtonDef) {
			s_customNavigationbarButtonDefs.Add(customNavigationbarButtonDef);
		}

		public static IEnumerable<CustomNavigationbarButtonDef> ButtonDefinitions { get { return s_customNavigationbarButtonDefs; } }
		private static List<CustomNavigationbarButtonDef> s_customNavigationbarButtonDefs = new List<CustomNavigationbarButtonDef>();
	}
}
