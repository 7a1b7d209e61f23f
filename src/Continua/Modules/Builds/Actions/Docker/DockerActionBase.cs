/*
 * Base for Docker build actions that run the Docker command line against either the agent's local
 * Docker or a remote host over TLS. GetWorkingDirectory picks the folder: a cached Dockerfile
 * folder first, then the Working Directory setting, then the Dockerfile's folder, then the
 * workspace. Before the run, the certificate files are copied into a ".dockercerts" subfolder of
 * that folder, and after the run that subfolder is deleted. AppendCommonArgs points the
 * --tlscacert, --tlscert and --tlskey arguments at fixed file names in the same subfolder. For
 * that reason, every step must work out the same working directory, which the _workingDirectory
 * cache ensures until Initialise clears it.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Deployment.Docker;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    public abstract class DockerActionBase : BuildExecuteAction
    {
        /// <summary>
        /// Matches a single name that may be empty, with optional whitespace around it, built only
        /// from word characters, '-', '.', ':', '@' and '/'; "repo/app:1.0" matches, while "my app"
        /// fails because of the inner space.
        /// </summary>
        protected const string DockerNameValidationPattern = @"^\s*[\w\d\-\.:@/]*\s*$";
        /// <summary>
        /// Matches one or more non-empty names separated by '\n'; the trailing \s* also absorbs a
        /// '\r', so "a\r\nb" matches, while an empty string or a blank line between names fails.
        /// </summary>
        protected const string DockerMultiNameValidationPattern = @"^(?:\s*[\w\d\-\.:@\/]+\s*)(?:\n\s*[\w\d\-\.:@/]+\s*)*$";
        protected const string DockerNameValidationMessage = " can only contain alphanumeric characters (no spaces) and the following special characters: _-.:/@";
        /// <summary>
        /// Holds the Dockerfile folder once it has been resolved, so that later calls in the same
        /// run return the same path; it is set only by the Dockerfile branch of
        /// GetWorkingDirectory.
        /// </summary>
        private string _workingDirectory;


        /// <summary>
        /// Expanded and anchored to the workspace in GetWorkingDirectory; when left empty, the
        /// Dockerfile's folder or else the workspace is used.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Working Directory", Order = 1, IsRequired = false, Expandable = true, Type = PlugInPropertyType.Text,
              Description = "The directory from where Docker commands should be run. Defaults to the workspace folder if left empty.",
            PlaceHolderText = @"$Workspace$")]
        public virtual string WorkingDirectory { get; set; }

        /// <summary>
        /// Gates every TLS, certificate and --host argument in AppendCommonArgs, as well as the
        /// certificate path checks in Validate.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Host", "Specify remote Docker host", Order = 2, Type = PlugInPropertyType.Boolean,
        Description = "Tick to open a new Host tab to specify an alternative Docker host to the one local to the agent.")]
        public bool UseRemoteDockerHost { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Host", "Docker Host URL", Order = 3,Group = "Host", Expandable = true, Type = PlugInPropertyType.Text,
            Description = "Docker host to run Docker commands from. [--host]", PlaceHolderText = @"docker.ourswarm.company.com or 10.0.1.172")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public string DockerHostURL { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Host", "Use TLS", Order = 4, Group = "Host", Type = PlugInPropertyType.Boolean,
            Description = "Tick to connect to the Docker host using TLS. [--tls]")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public bool UseTLS { get; set; }

        /// <summary>
        /// Has an effect only when UseTLS is also set, in which case it makes the action emit
        /// --tlsverify instead of --tls.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Host", "Verify TLS", Order = 5, Group = "Host", Type = PlugInPropertyType.Boolean,
            Description = "Verify the certificate with a root authority. [--tlsverify]")]
        [VisibilityRule("UseTLS", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public bool VerifyTLS { get; set; }

        /// <summary>
        /// Copied to ".dockercerts\ca.pem" before execution, and that copy is what --tlscacert
        /// points at.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Host", "CA Certificate", Order = 6, Group = "Host", Expandable = true, UseFileSpecs = true, FileSpecs = "pem", Type = PlugInPropertyType.Text,
            Description = "Path to Docker host CA certificate file. [--tlscacert]",
            PlaceHolderText = "ca.pem")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public string DockerHostCACertificate { get; set; }

        /// <summary>
        /// Copied to ".dockercerts\cert.pem" before execution, and that copy is what --tlscert
        /// points at.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Host", "Certificate", Order = 7, Group = "Host", Expandable = true, UseFileSpecs = true, FileSpecs = "pem", Type = PlugInPropertyType.Text,
            Description = "Path to Docker host certificate file. [--tlscert]",
            PlaceHolderText = "cert.pem")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public string DockerHostCertificate { get; set; }

        /// <summary>
        /// Copied to ".dockercerts\key.pem" before execution, and that copy is what --tlskey points
        /// at.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Host", "Docker Host Key", Order = 8, Group = "Host", UseFileSpecs = true, FileSpecs = "pem", Expandable = true, Type = PlugInPropertyType.Text,
            Description = "Path to Docker host key file. [--tlskey]",
            PlaceHolderText = "key.pem")]
        [VisibilityRule("UseRemoteDockerHost", PlugInRuleOperator.EqualTo, "true")]
        public string DockerHostKey { get; set; }

        /// <summary>
        /// Copied into LogOutput in OnBeforeExecute, and LogOutput decides whether --log-level is
        /// added.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Log standard output. [--log-level]", Type = PlugInPropertyType.Boolean, Order = 9, Default = "True", Group = "Options")]
        public bool LogStandardOutput { get; set; }

        [DataMember(Order = 10)]
        [PlugInProperty("Options", "Log Level", Order = 10, Group = "Options", Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Info")]
        [VisibilityRule("LogStandardOutput", PlugInRuleOperator.EqualTo, "true")]
        public virtual DockerLogLevel LogLevel { get; set; }

        protected DockerActionBase()
        {
            // LogOutput stays true until OnBeforeExecute replaces it with LogStandardOutput.
            LogOutput = true;
        }

        public override void Initialise()
        {
            // Clears the cached Dockerfile folder so that each run resolves it again from the
            // current settings.
            this._workingDirectory = null;
        }

        public override bool RequiresLicense()
        {
            return true;
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // The cache can only hold a Dockerfile folder, because the explicit setting is never
            // cached and is expanded again on every call.
            if (!string.IsNullOrWhiteSpace(_workingDirectory))
            {
                return _workingDirectory;
            }
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                var workingFolder = context.ExpandSafeString(WorkingDirectory, "Working Folder");
                // A relative result is resolved against the workspace, so "build" becomes
                // "<workspace>\build".
                workingFolder = context.AnchorPathToWorkspace(workingFolder);
                return workingFolder;
            }

            // The base GetDockerFile returns an empty string, so unless a subclass overrides it
            // this path always falls back to the workspace.
            var dockerfile = GetDockerFile(context);
            if (string.IsNullOrWhiteSpace(dockerfile))
            {
                return context.GetWorkspacePath();
            }
            else
            {
                // Uses the folder containing the anchored Dockerfile, so "src\Dockerfile" gives
                // "<workspace>\src".
                var dockerFileDir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(context.AnchorPathToWorkspace(dockerfile));
                this._workingDirectory = dockerFileDir; // Must store this as WorkingDirectory is used later on to generate the command line arg **before** OnBeforeExecute is called.
                return dockerFileDir;
            }
        }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            LogOutput = LogStandardOutput;
            // Create a new folder in the working directory to store the certificates
            // and copy them there if certificate files are provided

            var workingfolder = GetWorkingDirectory(context);

            // Certificates must be in place before the base class runs the process that reads
            // them.
            WriteCertsToWorkingDir(context, workingfolder);

            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// Always creates the ".dockercerts" folder, even when no certificate is set or no remote
        /// host is used; each set file is expanded, logged as a warning if it is missing, or
        /// otherwise copied under its fixed name.
        /// </summary>
        private void WriteCertsToWorkingDir(IBuildSteppingContext context, string workingfolder)
        {
            string certificatefolder = PathUtilities.Combine(workingfolder, ".dockercerts");
            Directory.CreateDirectory(certificatefolder);

            var caCert = context.ExpandSafeString(DockerHostCACertificate, "Docker Host CA Certificate");
            if (!string.IsNullOrWhiteSpace(caCert))
            {
                if (!File.Exists(caCert))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"The CA certificate file '{caCert}' does not exist.", true), false);
                }
                else
                {
                    string caCertWriteLoc = PathUtilities.Combine(certificatefolder, "ca.pem");
                    // Overwrite is enabled so that a copy left over from an earlier run is
                    // replaced.
                    File.Copy(caCert, caCertWriteLoc, true);
                }
            }

            var cert = context.ExpandSafeString(DockerHostCertificate, "Docker Host Certificate");
            if (!string.IsNullOrWhiteSpace(cert))
            {
                if (!File.Exists(cert))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"The certificate file '{cert}' does not exist.", true), false);
                }
                else
                {
                    string certWriteLoc = PathUtilities.Combine(certificatefolder, "cert.pem");
                    File.Copy(cert, certWriteLoc, true);
                }
            }

            var certKey = context.ExpandSafeString(DockerHostKey, "Docker Host Key");
            if (!string.IsNullOrWhiteSpace(certKey))
            {
                if (!File.Exists(certKey))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"The certificate key file '{certKey}' does not exist.", true), false);
                    // The key is the last file handled, so returning here skips only the key copy.
                    return;
                }
                string keyWriteLoc = PathUtilities.Combine(certificatefolder, "key.pem");
                File.Copy(certKey, keyWriteLoc, true);
            }
        }

        protected override bool OnAfterExecute(IBuildSteppingContext context)
        {
            // Remove certs folder
            var workingfolder = GetWorkingDirectory(context);
            // Resolves the same folder as OnBeforeExecute through the cache or settings, so it
            // removes the folder that was created there.
            CleanUpCertsFromWorkingDir(context, workingfolder);

            return base.OnAfterExecute(context);
        }

        private void CleanUpCertsFromWorkingDir(IBuildSteppingContext context, string workingfolder)
        {
            // Errors while deleting are reported as a warning and not thrown, so a failed cleanup
            // does not fail the step.
            try
            {
                string certificatefolder = PathUtilities.Combine(workingfolder, ".dockercerts");
                if (Directory.Exists(certificatefolder))
                {
                    DirectoryHelper.DeleteTree(certificatefolder);
                }
            }
            catch (Exception exc)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning, $"An error occurred while cleaning up certificate files from '{workingfolder}': " + exc.Message, true), false);
            }
        }

        /// <summary>
        /// Adds --log-level whenever LogOutput is set, and adds the TLS, certificate and host
        /// arguments only for a remote host.
        /// </summary>
        protected void AppendCommonArgs(ProcessArguments args, IBuildSteppingContext context)
        {
            if(LogOutput)
            {
                // --log-level
                args.AddWithValue("--log-level", EnumUtils.TypeSafeGetName(LogLevel).ToLower().ToLower());
            }
            // With a local host, only --log-level is added.
            if (!UseRemoteDockerHost) return;

            // Rebuilds the paths written by WriteCertsToWorkingDir; all three certificate
            // arguments are added even when a file was not set or not copied.
            var workingfolder = GetWorkingDirectory(context);
            var certificatefolder = PathUtilities.Combine(workingfolder, ".dockercerts");
            var caCertWriteLoc = PathUtilities.Combine(certificatefolder, "ca.pem");
            var certWriteLoc = PathUtilities.Combine(certificatefolder, "cert.pem");
            var keyWriteLoc = PathUtilities.Combine(certificatefolder, "key.pem");

            // --tls
            if (UseTLS)
            {
                // VerifyTLS picks between the two flags, so only one of them is ever passed.
                args.Add(VerifyTLS ? "--tlsverify" : "--tls");
            }

            // --tlscacert
            args.AddWithValue("--tlscacert", caCertWriteLoc, QuoteType.Single);

            // --tlscert
            args.AddWithValue("--tlscert", certWriteLoc, QuoteType.Single);

            // --tlskey
            args.AddWithValue("--tlskey", keyWriteLoc, QuoteType.Single);

            // --host
            var dockerHost = context.ExpandSafeString(DockerHostURL, "Docker Host URL");
            // --host is added only if the expanded URL is non-blank; otherwise Docker's default
            // host applies.
            if (!string.IsNullOrWhiteSpace(dockerHost))
            {
                args.AddWithValue("--host", dockerHost, QuoteType.Single);
            }


        }

        /// <summary>
        /// Subclasses override this to return a Dockerfile path, which GetWorkingDirectory then
        /// uses to choose the working folder.
        /// </summary>
        protected virtual string GetDockerFile(IBuildSteppingContext context)
        {
            return String.Empty;
        }

        /// <summary>
        /// Matches property names equal to "Docker" or starting with "Docker."; for example
        /// "Docker.Path" matches and "DockerX" does not.
        /// </summary>
        public override string PropertyCollectorPattern => @"^Docker(?:\.|$)";

        /// <summary>
        /// Defines one collector that looks for Docker.exe on %PATH% and then in the Docker Desktop
        /// bin folder under Program Files, storing the result as the "Path" property.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(
                    Guid.Parse("{AA89360D-131D-412D-9ACE-1CE8580CFB56}"),
                    "Docker.Default", "Default property collector for Docker.",
                    new PathFinderPlugIn
                    {
                        Executable = $"Docker.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            "%PATH%",
                            @"%PROGRAMFILES%\Docker\Docker\Resources\bin\"
                        }
                    }
                )
            };
        }

        /// <summary>
        /// Checks the working directory whenever it is set, and checks certificate paths only for a
        /// remote host; the host URL itself is not checked here.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!string.IsNullOrWhiteSpace(this.WorkingDirectory))
            {
                ExpressionUtils.ValidateExpressionPathField(WorkingDirectory, "Working Directory", false, true);
            }
            if (this.UseRemoteDockerHost)
            {
                if (!string.IsNullOrWhiteSpace(DockerHostCACertificate))
                {
                    ExpressionUtils.ValidateExpressionPathField(DockerHostCACertificate, "CA Certificate");
                }
                if (!string.IsNullOrWhiteSpace(DockerHostCertificate))
                {
                    ExpressionUtils.ValidateExpressionPathField(DockerHostCertificate, "Certificate");
                }
                if (!string.IsNullOrWhiteSpace(DockerHostKey))
                {
                    ExpressionUtils.ValidateExpressionPathField(DockerHostKey, "Docker Host Key");
                }
            }

            return base.Validate(context);
        }
    }
}
