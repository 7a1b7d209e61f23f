/*
 * Defines the source-database settings of a SqlPackage build action, how its secrets are stored,
 * and the /Source command-line switches they turn into. The connection string and password each
 * live in two places: a private backing field with plain text, which the visible property hides
 * behind asterisks, and a Private* property with the encrypted form, which is serialized.
 * SetProtectedProperties decrypts the Private* values into the backing fields, and
 * UpdatePrivateProperties encrypts edited backing values back into them; OnDeserialized calls the
 * latter after loading. At run time AddSourceDatabaseParameters decrypts the Private* values and
 * picks switches by SourceConnectionType, and Validate checks the timeout text beforehand.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    public abstract class SqlPackageActionWithSourceDatabase : SqlPackageBaseAction
    {
        /// <summary>
        /// Plain-text secrets, or the "Not Copied" marker; the public getters never hand these back
        /// except when they are null or the marker.
        /// </summary>
        private string _sourceConnectionString, _sourcePassword;

        /// <summary>
        /// Decides which switches AddSourceDatabaseParameters adds; the "File" option is removed
        /// from the selection list.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Source", "Source Type", Order = 20, Group = "Source", IsRequired = true, Expandable = true, Type = PlugInPropertyType.Selection, Description = "", PlaceHolderText = "", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), ValueOptionsGetterExcludeDisplayNames = "File")]
        public virtual SqlPackageConnectionType SourceConnectionType { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Source", "Connection String", Order = 22, Group = "Source", Expandable = true, IsRequired = true, Default = "", Type = PlugInPropertyType.Password, Description = "A valid SQL Server/Azure connection string to connect to the source database. [/SourceConnectionString]")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionString")]
        public string SourceConnectionString
        {
            // A null value or the "Not Copied" marker is returned as is; any other value is shown
            // as ten asterisks, including an empty string, so "" and "secret" both read as
            // "**********".
            get => this._sourceConnectionString == null || this._sourceConnectionString == "_ʘʘ_(Not Copied)_ʘʘ_" ? this._sourceConnectionString : "**********";
            set => this._sourceConnectionString = value;
        }

        /// <summary>
        /// The encrypted connection string that is actually used: AddSourceDatabaseParameters
        /// decrypts it, and GetEncryptedPropertyValue returns it unchanged.
        /// </summary>
        [DataMember(Order = 23)]
        [PrivateField]
        public string PrivateSourceConnectionString { get; set; }

        [DataMember(Order = 24)]
        [PlugInProperty("Source", "Server Name", Order = 24, Group = "Source", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, Description = "The name of the server hosting the source database. [/SourceServerName]", PlaceHolderText = "SERVER\\INSTANCE")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string SourceServerName { get; set; }

        [DataMember(Order = 25)]
        [PlugInProperty("Source", "Database Name", Order = 25, Group = "Source", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, Description = "The name of the source database. [/SourceDatabaseName]", PlaceHolderText = "Production")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string SourceDatabaseName { get; set; }

        [DataMember(Order = 26)]
        [PlugInProperty("Source", "Authentication Type", Order = 26, Group = "Source", IsRequired = true, Default = "UsernameAndPassword", Type = PlugInPropertyType.Selection, HoverInformation = "Note, when using Windows Authentication, the user account that the Agent service is logged in as will need permissions to access the source database", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public SqlPackageAuthenticationType SourceAuthenticationType { get; set; }

        [DataMember(Order = 27)]
        [PlugInProperty("Source", "Username", Order = 27, Group = "Source", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, IsUserNameField = true)]
        [VisibilityRule("SourceAuthenticationType", PlugInRuleOperator.EqualTo, "UsernameAndPassword")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string SourceUsername { get; set; }

        [DataMember(Order = 28)]
        [PlugInProperty("Source", "Password", Order = 28, Group = "Source", Expandable = true, Default = "", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true)]
        [VisibilityRule("SourceAuthenticationType", PlugInRuleOperator.EqualTo, "UsernameAndPassword")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string SourcePassword
        {
            // The same masking rule as SourceConnectionString: only null or the "Not Copied"
            // marker comes back unmasked.
            get => this._sourcePassword == null || this._sourcePassword == "_ʘʘ_(Not Copied)_ʘʘ_" ? this._sourcePassword : "**********";
            set => this._sourcePassword = value;
        }

        [DataMember(Order = 29)]
        [PrivateField]
        public string PrivateSourcePassword { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("Source", "Use SQL encryption. [/SourceEncryptConnection]", Order = 33, Group = "Source", Expandable = true, Default = "False", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public bool SourceEncryptConnection { get; set; }

        [DataMember(Order = 34)]
        [PlugInProperty("Source", "Trust server certificate", Order = 34, Group = "Source", Expandable = true, Default = "False", Type = PlugInPropertyType.Boolean, Description = "Tick to bypass SSL certificate validation. [/SourceTrustServerCertificate]")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public bool SourceTrustServerCertificate { get; set; }

        /// <summary>
        /// Kept as text so that it can hold an expression; Validate checks literal values, and
        /// AddSourceDatabaseParameters parses the expanded result.
        /// </summary>
        [DataMember(Order = 35)]
        [PlugInProperty("Source", "Connection Timeout", Order = 35, Group = "Source", Expandable = true, Default = "", Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Text, Description = "The timeout for establishing a connection to the database in seconds. Leave blank to use the default of 15 seconds. [/SourceTimeout]")]
        [VisibilityRule("SourceConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string SourceTimeout { get; set; }

        /// <summary>
        /// Appends the /Source switches to args. ConnectionString adds a single switch,
        /// ConnectionProperties adds name, server, credentials and options, and any other
        /// connection type adds nothing.
        /// </summary>
        protected virtual void AddSourceDatabaseParameters(IBuildSteppingContext context, ProcessArguments args)
        {
            switch (this.SourceConnectionType)
            {
                case SqlPackageConnectionType.ConnectionString:

                    // Reads from the encrypted Private property, not the masked getter, then
                    // expands any expressions; the extra true argument is passed here only for
                    // secret values.
                    var connectionString = context.ExpandSafeString(this.PrivateSourceConnectionString.Decrypt(), "Connection String");
                    if (string.IsNullOrWhiteSpace(connectionString))
                        throw new SteppingException("The Connection String parameter is empty.");
                    args.AddWithValue("/SourceConnectionString", connectionString, QuoteType.Double, true);
                    break;
                case SqlPackageConnectionType.ConnectionProperties:

                    // The database name and server name are both required after expansion, and a
                    // blank result stops the step with a SteppingException.
                    string sourceDatabaseName = context.ExpandSafeString(this.SourceDatabaseName, "Database Name");
                    if (string.IsNullOrWhiteSpace(sourceDatabaseName))
                        throw new SteppingException("The Source Database Name parameter is empty.");
                    args.AddWithValue("/SourceDatabaseName", sourceDatabaseName, QuoteType.Double);

                    string sourceServerName = context.ExpandSafeString(this.SourceServerName, "Server Name");
                    if (string.IsNullOrWhiteSpace(sourceServerName))
                        throw new SteppingException("The Source Server Name parameter is empty.");
                    args.AddWithValue("/SourceServerName", sourceServerName, QuoteType.Double);

                    // Credentials are optional: a blank expanded username means that neither
                    // /SourceUser nor /SourcePassword is added, even when UsernameAndPassword is
                    // selected.
                    if (this.SourceAuthenticationType == SqlPackageAuthenticationType.UsernameAndPassword)
                    {
                        string sourceUsername = context.ExpandSafeString(this.SourceUsername, "Username");
                        if (!string.IsNullOrWhiteSpace(sourceUsername))
                        {
                            args.AddWithValue("/SourceUser", sourceUsername, QuoteType.Double);
                            string sourcePassword = context.ExpandSafeString(this.PrivateSourcePassword.Decrypt(), "Password");
                            args.AddWithValue("/SourcePassword", sourcePassword, QuoteType.Double, true);
                        }
                    }

                    // Only a value that parses to a positive integer is passed on, and it is
                    // passed as the expanded text; for example "30" adds /SourceTimeout 30, while
                    // "0", "-5" or "abc" add nothing and raise no error.
                    string timeout = context.ExpandSafeString(this.SourceTimeout, "Timeout");
                    int t;
                    if (!string.IsNullOrWhiteSpace(timeout) && int.TryParse(timeout, out t) && t > 0)
                        args.AddWithValue("/SourceTimeout", timeout);


                    // The boolean options become switches with the value "True" only when ticked;
                    // when unticked the switch is left out entirely.
                    if (this.SourceEncryptConnection)
                        args.AddWithValue("/SourceEncryptConnection", "True");

                    if (this.SourceTrustServerCertificate)
                        args.AddWithValue("/SourceTrustServerCertificate", "True");

                    break;
            }
        }

        /// <summary>
        /// Decrypts the stored secrets into the backing fields so that the getters have something
        /// to mask; a null Private value leaves its backing field null.
        /// </summary>
        public override void SetProtectedProperties()
        {

            this._sourceConnectionString = this.PrivateSourceConnectionString?.TryDecrypt();

            this._sourcePassword = this.PrivateSourcePassword?.TryDecrypt();
        }

        /// <summary>
        /// Encrypts only real new input. The mask or the marker echoed back unchanged is skipped,
        /// so "**********" keeps the existing encrypted value, while a typed "newpw" replaces it.
        /// </summary>
        public override void UpdatePrivateProperties()
        {

            if (this._sourceConnectionString != null && this._sourceConnectionString != "**********" && this._sourceConnectionString != "_ʘʘ_(Not Copied)_ʘʘ_")
                this.PrivateSourceConnectionString = this._sourceConnectionString.Encrypt();

            if (this._sourcePassword != null && this._sourcePassword != "**********" && this._sourcePassword != "_ʘʘ_(Not Copied)_ʘʘ_")
                this.PrivateSourcePassword = this._sourcePassword.Encrypt();
        }

        /// <summary>
        /// Matches property names case-insensitively and returns the still-encrypted value; any
        /// other name is handed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("SourceConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateSourceConnectionString;
                return true;
            }

            if (propertyName.Equals("SourcePassword", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateSourcePassword;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Rejects the "Not Copied" marker by returning false and keeping the stored value; any
        /// other value is encrypted and stored. Unmatched names go to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("SourceConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                    return false;
                PrivateSourceConnectionString = value.Encrypt();
                return true;
            }

            if (propertyName.Equals("SourcePassword", StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                    return false;
                PrivateSourcePassword = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Encrypts any plain text that deserialization placed in the backing fields, using the
        /// same skip rules as UpdatePrivateProperties.
        /// </summary>
        public override void OnDeserialized()
        {
            UpdatePrivateProperties();
        }

        public override bool Validate(IExpansionContext context)
        {

            // A blank value or an expression is accepted here, because expressions are only
            // resolved at run time; a literal must parse to an integer above zero, so "0", "-5"
            // and "abc" all throw.
            if (!string.IsNullOrWhiteSpace(this.SourceTimeout) && !this.SourceTimeout.IsExpression() && (!int.TryParse(this.SourceTimeout, out int t) || t <= 0))
                throw new ValidationException("The Connection Timeout is not a valid positive integer or expression");

            return base.Validate(context);
        }

    }
}
