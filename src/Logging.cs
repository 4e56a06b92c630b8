/*
 * A static logging front end that tags each message with a severity, plus the caller's member
 * name, file path and line. The compiler fills these in through caller-info attributes, and each
 * message goes to ApplicationBridge.Log. The Exception overloads also report the error to
 * AppCenter Crashes as a handled error, wrapping plain exceptions in NonFatalException first.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Crashes;

namespace Desktop
{
	// Microsoft's AppCenter considers some Exceptions to be too generic to be useful.
	// They have an blacklist of Exception types that it filters out.
	// Os, we just wrap out Exceptions in our own type, and they don't filter it out.
	class Logging
	{
		public enum Level
		{
			/// <summary>
			/// Data is explicitly 0, so Info, Warn and Error take 1, 2 and 3.
			/// </summary>
			Data = 0,
			Info,
			Warn,
			Error,
		}

		public static void Info(string message, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			ApplicationBridge.Log(Level.Info, filePath, lineNumber, functionName, message);
		}

		public static void Warn(string message, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			ApplicationBridge.Log(Level.Warn, filePath, lineNumber, functionName, message);
		}

		public static void Error(string message, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			ApplicationBridge.Log(Level.Error, filePath, lineNumber, functionName, message);
		}

		public static void Data(string message, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			ApplicationBridge.Log(Level.Data, filePath, lineNumber, functionName, message);
		}

		public static void NoCommit(string message, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			// Passes the raw level 4, one past Error and outside the named members.
			ApplicationBridge.Log((Level)4, filePath, lineNumber, functionName, message);
		}

		public static void Exception(Exception e, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			// After wrapping, the logged text is the wrapper's ToString, which includes the
			// original exception as its inner exception.
			e = new NonFatalException(e);
			Crashes.TrackError(e);
			ApplicationBridge.Log(Level.Error, filePath, lineNumber, functionName, $"Exception: {e}");
		}

		/// <summary>
		/// A caller passing a NonFatalException binds to this more specific overload, so the
		/// exception is tracked as it is rather than wrapped a second time.
		/// </summary>
		public static void Exception(NonFatalException e, [CallerMemberName]string functionName = "",
			[CallerFilePath]string filePath = "", [CallerLineNumber]int lineNumber = 0)
		{
			Crashes.TrackError(e);
			ApplicationBridge.Log(Level.Error, filePath, lineNumber, functionName, $"Exception: {e}");
		}

		public class NonFatalException : Exception
		{
			public NonFatalException(Exception inner)
				: base(null, inner) { }
		}
	}
}
