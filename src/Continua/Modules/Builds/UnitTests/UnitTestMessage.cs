using System;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.UnitTests
{
	/// <summary>
	/// Stores text and a stack trace for unit tests with an outcome of failure, error or inconclusive.
	/// Note - these are temporarily hydrated only when a build is loaded for display.
	/// </summary>
	public class UnitTestMessage
	{
		/// <summary>
		/// Parameterless constructor used when the message is materialised from storage; properties
		/// are filled in afterwards.
		/// </summary>
		public UnitTestMessage()
		{
		}

		/// <summary>
		/// The message holds a reference to its unit test; this constructor does not add itself to
		/// any collection on that test.
		/// </summary>
		public UnitTestMessage(UnitTest unitTest, String text, String stackTrace)
		{
			UnitTest = unitTest;
			Text = text;
			StackTrace = stackTrace;
		}

		/// <summary>
		/// The unique ID of this unit test message.
		/// </summary>
		public virtual Guid Id { get; set; }

		/// <summary>
		/// The text message.
		/// </summary>
		[StringLength(10485760)]
		public virtual String Text { get; set; }

		/// <summary>
		/// The stack trace.
		/// </summary>
		[StringLength(10485760)]
		public virtual String StackTrace { get; set; }

		/// <summary>
		/// The unit test that this message is related to.
		/// </summary>
		public virtual UnitTest UnitTest { get; set; }
	}
}
