// Stand-in for the Unity engine's Time: real seconds since start.
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch _clock = Stopwatch.StartNew();

		public static float realtimeSinceStartup
		{
			get
			{
				return (float)_clock.Elapsed.TotalSeconds;
			}
		}
	}
}
