/*
 * Bit flags for a send; EchoPostJson has the posted JSON logged.
 */
using System;

namespace LANNOLIX.NewRelic
{
	[Flags]
	public enum PostOptions
	{
		None = 0,
		EchoPostJson = 1
	}
}
