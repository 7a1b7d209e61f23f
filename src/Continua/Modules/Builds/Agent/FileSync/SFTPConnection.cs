/*
 * Probes whether an SSH server answers at a given host and port, by opening an SFTP transport with
 * placeholder credentials and attempting one short connect.
 */
using System;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.Agent.FileSync
{
    public class SFTPConnection:ISFTPConnection
    {
        public bool Exists(string server, int port)
        {
            try
            {
                using (SFTPTransport sftp = new SFTPTransport(server, port, "__ci_dummy__", "test", null, false, 6))
                {
                    //attempt a connection, 200ms should be plenty
                    FuncResult result = sftp.Connect(1, 200);
                    // Only a successful connect counts; a failed result or any exception is logged
                    // at debug level and reported as false.
                    if (result.Success)
                        return true;
                    Log.Write.Debug("SSH", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Write.Debug("SSH", ex.Message);
            }
            return false;
        }
    }
}
