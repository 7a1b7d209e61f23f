using System;
using Continua.Modules.Builds.API.Actions;
using Continua.Stepping;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
	/// <summary>
	/// TRX result error info
	/// </summary>
	public struct TrxResultErrorInfo
	{
		/// <summary>
		/// TRX result error info message
		/// </summary>
		public string Message;
		/// <summary>
		/// TRX result error info stack trace
		/// </summary>
		public string StackTrace;
	}
	/// <summary>
	/// TRX result outcome
	/// </summary>
	public enum TrxResultOutcome
	{
		/// <summary>
		/// Executed
		/// </summary>
		Executed,
		/// <summary>
		/// Passed
		/// </summary>
		Passed,
		/// <summary>
		/// Error
		/// </summary>
		Error,
		/// <summary>
		/// Failed
		/// </summary>
		Failed,
		/// <summary>
		/// Timeout
		/// </summary>
		Timeout,
		/// <summary>
		/// Aborted
		/// </summary>
		Aborted,
		/// <summary>
		/// Inconclusive
		/// </summary>
		Inconclusive,
		/// <summary>
		/// Passed but run aborted
		/// </summary>
		PassedButRunAborted,
		/// <summary>
		/// Not runnable
		/// </summary>
		NotRunnable,
		/// <summary>
		/// Not executed
		/// </summary>
		NotExecuted,
		/// <summary>
		/// Disconnected
		/// </summary>
		Disconnected,
		/// <summary>
		/// Warning
		/// </summary>
		Warning,
		/// <summary>
		/// Completed
		/// </summary>
		Completed,
		/// <summary>
		/// In progress
		/// </summary>
		InProgress,
		/// <summary>
		/// Pending
		/// </summary>
		Pending,
		/// <summary>
		/// None
		/// </summary>
		None,
	}
	/// <summary>
	/// TRX Results output type
	/// </summary>
	public struct TrxResultOutput
	{
		/// <summary>
		/// TRX Result Error info struct
		/// </summary>
		public TrxResultErrorInfo ErrorInfo;
	}
	/// <summary>
	/// TRX Test Method type
	/// </summary>
	public struct TrxTestMethod
	{
		/// <summary>
		/// TRX Test method classname
		/// </summary>
		public string ClassName;
		/// <summary>
		/// TRX Test method code base
		/// </summary>
		public string CodeBase;
		/// <summary>
		/// TRX Test method testname
		/// </summary>
		public string Name;
	}
	/// <summary>
	/// TRX Unit test definition
	/// </summary>
	public struct TrxUnitTestDefinition
	{
		/// <summary>
		/// TRX Unit test definition name
		/// </summary>
		public string Name;
		/// <summary>
		/// TRX Unit test definition ID
		/// </summary>
		public Guid TestId;
		/// <summary>
		/// TRX Unit test definition test method
		/// </summary>
		public TrxTestMethod TestMethod;
	}
	/// <summary>
	/// TRX Unit Test result type
	/// </summary>
	public struct TrxUnitTestResult
	{
		/// <summary>
		/// Unit test result execution ID
		/// </summary>
		public Guid ExecutionId;
		/// <summary>
		/// Unit result test ID
		/// </summary>
		public Guid TestId;
		/// <summary>
		/// Unit test result test name
		/// </summary>
		public string TestName;
		/// <summary>
		/// Unit test result computer name
		/// </summary>
		public string ComputerName;
		/// <summary>
		/// Unit test result duration
		/// </summary>
		public TimeSpan Duration;
		/// <summary>
		/// Unit test start time
		/// </summary>
		public DateTime StartTime;
		/// <summary>
		/// Unit test end time
		/// </summary>
		public DateTime EndTime;
		/// <summary>
		/// Unit test test type
		/// </summary>
		public Guid TestType;
		/// <summary>
		/// Unit test test list ID
		/// </summary>
		public Guid TestListId;
		/// <summary>
		/// Unit test result outcome
		/// </summary>
		public TrxResultOutcome Outcome;
		/// <summary>
		/// Unit test results output
		/// </summary>
		public TrxResultOutput Output;
	}

}
