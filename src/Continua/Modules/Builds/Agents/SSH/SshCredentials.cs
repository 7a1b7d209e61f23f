/*
 * Holds one SSH credential: its generated id and password plus a host name and home directory.
 * Every property can still be changed after construction.
 */
namespace Continua.Modules.Builds.Agents.SSH
{
    public class SshCredentials
    {
        public SshCredentials(string id, string password, string hostName, string homeDir)
        {
            Id = id;
            Password = password;
            HostName = hostName;
            HomeDir = homeDir;
        }

        public string Id { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
        public string HomeDir { get; set; }
    }
}
