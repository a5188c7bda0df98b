// Stand-in for the Unity engine's Debug: writes to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			Write(message, "", LogType.Log);
		}

		public static void LogWarning(object message)
		{
			Write(message, "", LogType.Warning);
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			Write(string.Format(format, args), "", LogType.Warning);
		}

		public static void LogException(Exception exception)
		{
			Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
		}

		/// <summary>
		/// Log and warnings get an empty stack trace here; Unity normally passes one.
		/// </summary>
		static void Write(object message, string stackTrace, LogType type)
		{
			Console.WriteLine(message);
			Application.CallLogCallback(message.ToString(), stackTrace, type);
		}
	}
}
