/*
 * Declares four logging levels, each taking a category, a format string and the arguments for that
 * format.
 */
namespace Continua.API.PlugIns
{
    public interface ISimpleLogger
    {
        void Debug( string category, string format, params object[] args );
        void Information( string category, string format, params object[] args );
        void Warning( string category, string format, params object[] args );
        void Error( string category, string format, params object[] args );
    }
}
