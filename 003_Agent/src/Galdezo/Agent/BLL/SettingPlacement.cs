/*
 * Flag bits for where a setting is placed; they combine, so System|Zone is 5.
 */
using System;

namespace Galdezo.Agent.BLL {
	[Flags]
	public enum SettingPlacement {
		None=0,
		System=0b_0001,
		Workspace=0b_0010,
		Zone=0b_0100
	}
}
