using System.Runtime.Serialization;

namespace Continua.Shared.DiagnosticsReport
{
    /// <summary>
    /// A diagnostics report file as the server lists it.
    /// </summary>
    [DataContract]
    public class ReportFileDetails
    {
    }
}
