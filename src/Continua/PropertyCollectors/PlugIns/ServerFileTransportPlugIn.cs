/*
 * Works out how an agent can move files to and from the server. It reports the configured UNC
 * share path and sets `ForceSSH` to "False". It then probes the share by writing and deleting a
 * temporary file, and probes SSH by asking an `ISFTPConnection` resolved from IoC whether the
 * configured server endpoint exists. Each probe starts from a default (UNC "True", SSH "False")
 * and can only change its own flag. Failures are logged at debug level and never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Continua.Common.Expressions;
using Continua.Properties.PlugIns;
using Continua.Querying.Descriptors;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.API.PlugIns;
using Continua.Shared.IoC;
using Continua.Shared.Logging;
using System.Runtime.Serialization;

namespace Continua.PropertyCollectors.PlugIns
{
    [PlugIn("Continua", "Server File Transport PlugIn")]
    [Serializable]
    public class ServerFileTransportPlugIn : PropertyCollectorPlugIn
    {
        public ServerFileTransportPlugIn()
        {
        }

        /// <summary>
        /// This path is required and is used both as the reported `DataSharePath` and as the folder
        /// for the write test.
        /// </summary>
        [PlugInProperty("Path", "UNCSharePath", IsRequired = true)]
        [DataMember(Order = 1)]
        public string UNCSharePath { get; set; }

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
        /// All four properties are added before any probing, so the result always holds all four,
        /// whatever the probes find.
        /// </summary>
        public override IList<Continua.Properties.PlugIns.PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<Continua.Properties.PlugIns.PropertyInfo>();
            result.Add(new Continua.Properties.PlugIns.PropertyInfo(@namespace, "DataSharePath", UNCSharePath));
            // No code path here changes `ForceSSH` from "False".
            var propInfoForceSSH = new Continua.Properties.PlugIns.PropertyInfo(@namespace, "ForceSSH", "False");
            result.Add(propInfoForceSSH);

            // default to UNC
            var propInfoUNC = new Continua.Properties.PlugIns.PropertyInfo(@namespace, "UNCAvailable", "True");
            result.Add(propInfoUNC);

            var propInfoSSH = new Continua.Properties.PlugIns.PropertyInfo(@namespace, "SSHAvailable", "False");
            result.Add(propInfoSSH);

            // test access to UNC share
            var tempFile = "";
            // A file name built from a new GUID avoids clashes with existing files. A null or
            // invalid share path throws here and is handled like an access failure.
            try
            {
                tempFile = Path.Combine(UNCSharePath, Guid.NewGuid().ToString());
                File.WriteAllText(tempFile, "");
                File.Delete(tempFile);
            }
            catch (Exception e)
            {
                Log.Write.Debug("Failed to create test file '{0}' at UNC share path '{1}. Exception: {2}", tempFile, UNCSharePath, e.Message);
                // Any failure, whether while creating the path, writing or deleting, marks UNC as
                // unavailable.
                propInfoUNC.Value = "False";
            }

            // test SSH connection
            try
            {
                // The SSH host and port come from the current application configuration, not from
                // a plug-in property.
                var serverHost = AppConfig.Current.Endpoints.ServerHostName;
                var serverPort = AppConfig.Current.Endpoints.ServerSSHPort;
                Log.Write.Debug("SSH Server connect: {0}:{1}.", serverHost, serverPort);

                var ssh = IoC<ISFTPConnection>.Resolve();
                // `SSHAvailable` turns "True" only when `Exists` reports the endpoint. A false
                // answer and an exception both leave it "False".
                if (ssh.Exists(serverHost, serverPort))
                {
                    propInfoSSH.Value = "True";
                }
            }
            catch (Exception e)
            {
                Log.Write.Debug("Failed to connect over SSH. Exception: {0}", e.Message);
            }

            return result;
        }


        public override string Description
        {
            get { return "Determines which method the Agent uses to transfer files to and from the server. UNC or SSH. Defaults to UNC if the agent can access the server's share"; }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            // The descriptor type name differs from the plug-in name, but it wraps this plug-in in
            // the same way as the other collector descriptors.
            return new ServerCommunicationDescriptor(@namespace, this);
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
