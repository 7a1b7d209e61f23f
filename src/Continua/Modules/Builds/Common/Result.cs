using System.Security.AccessControl;
using ProtoBuf;


namespace Continua.Modules.Builds.Common
{
	/// <summary>
	/// Specifies the result of an execution.  Different types of
	/// execution may have different semantics for what constitutes a
	/// pass or failed execution.
	/// </summary>
    [ProtoContract]
    public enum Result
    {
		/// <summary>
		/// The execution was successful.
		/// </summary>
        [ProtoEnum(Value=1)]
        Success = 0,
		/// <summary>
		/// The execution was not successful.
		/// </summary>
        [ProtoEnum(Value=2)]
        Failure = 1,
		/// <summary>
		/// The execution had an error (e.g. an exception).
		/// </summary>
        [ProtoEnum(Value=3)]
        Error = 2,
        /// <summary>
        /// The execution was stopped by a call to a stop-requested method
        /// </summary>
        [ProtoEnum(Value=4)]
        StopRequested = 3,
        /// <summary>
        /// The protobuf values are the CLR value plus one, so Success is written as 1, not 0.
        /// Changing either number breaks data already serialized.
        /// </summary>
        [ProtoEnum(Value=5)]
        StopRequestedByAction = 4
    }
}
