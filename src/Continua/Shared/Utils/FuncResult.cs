/*
 * Reports an operation's outcome: Success holds only while ErrorMessage is null, and setting
 * Exception copies its message into ErrorMessage.
 */
using System;

namespace Continua.Shared.Utils
{
	public class FuncResult
	{
		public static FuncResult SucessfulResult { get; } = new FuncResult();

		private Exception _exception;

		public FuncResult()
		{
		}

		public bool Success
		{
			get
			{
				return ErrorMessage == null;
			}
		}

		public int? ErrorStatusCode { get; set; }

		public string ErrorMessage { get; set; }

		public Exception Exception
		{
			get
			{
				return _exception;
			}

			set
			{
				_exception = value;
				ErrorMessage = _exception?.Message;
			}
		}

		public void Reset()
		{
			// This goes through the Exception setter, so ErrorMessage is also cleared and Success
			// becomes true; ErrorStatusCode is left unchanged.
			Exception = null;
		}
	}

	public sealed class FuncResult<T> : FuncResult
	{
		public T Value { get; set; }
	}
}
