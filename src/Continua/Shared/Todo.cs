using System;
using System.Diagnostics;
using Continua.Shared.Logging;

namespace Continua.Shared
{
	/// <summary>
	/// A class that can be used for marking TODO code
	/// </summary>
	public class Todo
	{
		/// <summary>
		/// Logs a TODO message at debug level
		/// </summary>
		///<param name="message">The message to log</param>
		public static void OneDay(string message)
		{
			Log.Write.Debug("[TODO] {0}",message);
		}
		
		/// <summary>
		/// Logs a warning 
		/// </summary>
		/// <param name="message">The message to warn about</param>
		public static void Warn(String message)
		{
			// Frame 1 skips this method's own frame, so the logged type and method are those of
			// the immediate caller. If the JIT inlines the caller, the frame reported can be a
			// different method.
			var callerFrame = new StackFrame(1);
			Log.Write.Debug("TODO",callerFrame.GetMethod().DeclaringType.Name + "." + callerFrame.GetMethod().Name + ": " + message);
		}
		/// <summary>
		/// Throws a NotImplementedException
		/// </summary>
		/// <param name="message">The message to include</param>
		public static void Die(String message)
		{
			// Always throws, so any code after a call to Die in the caller never runs.
			throw new System.NotImplementedException(message);
		}
	}
}
