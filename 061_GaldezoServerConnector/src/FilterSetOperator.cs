using System;

namespace Galdezo.Server.Connector
{
	[Flags]
	public enum FilterSetOperator
	{
		/// <summary>
		/// And is 0, so HasFlag(And) is always true; test for Or instead.
		/// </summary>
		And = 0,
		Or = 1
	}
}
