using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common;
using Continua.Shared.Configuration;
using Continua.Shared.Descriptors;
using Continua.Shared.IoC;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    /// <summary>
    /// Runs only on agents. Reports whether the agent can write to the server's UNC share and
    /// whether the server's SSH endpoint answers; ForceSSH is always "False".
    /// </summary>
    [Serializable]
    [PlugIn("System", "Server File Transport PlugIn")]
    [PlugInCategoryDescription("Path", "Determines which method the Agent uses to transfer files to and from the Server.")]

    public class ServerFileTransportPlugIn : NonEditablePropertyCollectorPlugin
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerFileTransportPlugIn()
        { }



        /// <summary>
        /// A path that points to a share where data should be stored.<br/>
        /// This includes parameter history and anything else that needs to be stored after a build has finished.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Path", "UNCSharePath", IsRequired = true)]
        public string UNCSharePath { get; set; }

        /// <summary>
        /// Returns the names of all properties, who's values will be returned by this collector.
        /// </summary>
        public override IEnumerable<string> GetPropertyNames()
        {
            return new[]
           {
                "DataSharePath",
                "UNCAvailable",
                "SSHAvailable",
                "ForceSSH"
            };
        }

        /// <summary>
        /// Returns a collection of properties.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var properties = new List<PropertyInfo>();
            properties.Add(new PropertyInfo(@namespace, "DataSharePath", UNCSharePath));

            // Add default setting
            PropertyInfo forceSSH = new PropertyInfo(@namespace, "ForceSSH", "False");
            properties.Add(forceSSH);

            // Assume UNC available.  If we are wrong we will find out when running test for ssh availablility
            PropertyInfo useUNC = new PropertyInfo(@namespace, "UNCAvailable", "True", ElementType.Text, true);
            properties.Add(useUNC);


            PropertyInfo useSSH = new PropertyInfo(@namespace, "SSHAvailable", "False", ElementType.Text, true);
            properties.Add(useSSH);




            // Determine whether or not we can use UNC
            // Attempt to write to a write to a temp file
            var tmpFileName = String.Empty;
            // UNC counts as available only if a uniquely named file can be written and deleted;
            // any error, including a null or bad share path, marks it unavailable. If the delete
            // fails, the test file stays behind.
            try
            {
                tmpFileName = Path.Combine(UNCSharePath, Guid.NewGuid().ToString());
                File.WriteAllText(tmpFileName, string.Empty);
                File.Delete(tmpFileName);

            }
            catch (Exception e)
            {
                Log.Write.Debug("Server File Transport", "Failed to create test file '{0}' at UNC share path '{1}. Exception: {2}", tmpFileName, UNCSharePath, e.Message);
                useUNC.Value = "False";
            }

            // SSH stays "False" if there is no connection instance, if the host does not answer,
            // or if an exception is thrown.
            try
            {
                // Determine if SSH is available
                var sshIp = AppConfig.Current.Endpoints.ServerHostName;
                var sshPort = AppConfig.Current.Endpoints.ServerSSHPort;
                Log.Write.Debug("Server File Transport", "SSH Server connect: {0}:{1}.", sshIp, sshPort);
                var sftpConnection = IoC<ISFTPConnection>.Resolve();
                if (sftpConnection != null && sftpConnection.Exists(sshIp, sshPort))
                {
                    useSSH.Value = "True";
                }


            }
            catch (Exception e)
            {
                Log.Write.Debug("Server File Transport", "Failed to connect over SSH. Exception: {0}", e.Message);
            }

            return properties;
        }

        public override string Description => "Determines which method the Agent uses to transfer files to and from the Server: UNC or SSH. Defaults to UNC if the agent can access the server's share";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new ServerCommunicationDescriptor(@namespace, this);
        }

        public override string Namespace => "ServerFileTransport";

        public override bool RunOnAgent => true;

        public override bool RunOnServer => false;

        /// <summary>
        /// Returns a different fixed id for the agent side and the server side; these values must
        /// not change.
        /// </summary>
        public override Guid UniqueCollectorId(bool forAgent)
        {
            if (!forAgent)
                return new Guid("{566D44D4-4111-498E-962D-78FDE400E522}");
            return new Guid("{C868315B-BE9D-4A6F-A22F-D95EEFCC6731}");
        }
    }

    public class ServerCommunicationDescriptor : PropertyCollectorDescriptor<ServerFileTransportPlugIn>
    {
        public ServerCommunicationDescriptor(string @namespace, ServerFileTransportPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new ServerCommunicationDescriptor(n, p))
        {
        }
    }
}
