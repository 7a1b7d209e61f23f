/*
 * Defines the target-database settings of a SqlPackage build action, how its secrets are stored,
 * and the /Target command-line switches they turn into. The connection string and password each
 * live twice: as plain text in a private backing field that the visible property masks with
 * asterisks, and as an encrypted Private* property that is serialized. SetProtectedProperties
 * decrypts the Private* values into the backing fields and then calls the base class, and
 * UpdatePrivateProperties encrypts edited backing values back. AddTargetDatabaseParameters builds
 * the switches from the decrypted Private* values according to TargetConnectionType, and Validate
 * checks the timeout text.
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
    public abstract class SqlPackageActionWithTargetDatabase : SqlPackageBaseAction
    {
        /// <summary>
        /// Plain-text secrets, or the "Not Copied" marker; the public getters return these only
        /// when they are null or the marker.
        /// </summary>
        private string _targetConnectionString, _targetPassword;

        /// <summary>
        /// Controls which /Target switches are added; the "File" option is left out of the
        /// selection list.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Target", "Connection Type", Order = 40, Group = "Target", IsRequired = true, Expandable = true, Type = PlugInPropertyType.Selection, Description = "", PlaceHolderText = "", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), ValueOptionsGetterExcludeDisplayNames = "File")]
        public virtual SqlPackageConnectionType TargetConnectionType { get; set; }

        [DataMember(Order = 41)]
        [PlugInProperty("Target", "Connection String", Order = 41, Group = "Target", Expandable = true, IsRequired = true, Default = "", Type = PlugInPropertyType.Password, Description = "A valid SQL Server/Azure connection string to connect to the target database. [/TargetConnectionString]")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionString")]
        public string TargetConnectionString
        {
            // A null value or the "Not Copied" marker is returned unchanged, and anything else,
            // even "", reads as "**********", so the real value never leaves through this getter.
            get => this._targetConnectionString == null || this._targetConnectionString == "_ʘʘ_(Not Copied)_ʘʘ_" ? this._targetConnectionString : "**********";
            set => this._targetConnectionString = value;
        }

        /// <summary>
        /// Holds the encrypted connection string; AddTargetDatabaseParameters decrypts it, and
        /// GetEncryptedPropertyValue returns it as stored.
        /// </summary>
        [DataMember(Order = 42)]
        [PrivateField]
        public string PrivateTargetConnectionString { get; set; }

        [DataMember(Order = 43)]
        [PlugInProperty("Target", "Server Name", Order = 43, Group = "Target", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, Description = "The name of the server hosting the target database. [/TargetServerName]", PlaceHolderText = "SERVER\\INSTANCE")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string TargetServerName { get; set; }

        /// <summary>
        /// Shown for every connection type except ConnectionString, unlike the other property
        /// fields, which are shown only for ConnectionProperties.
        /// </summary>
        [DataMember(Order = 44)]
        [PlugInProperty("Target", "Database Name", Order = 44, Group = "Target", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, Description = "The name of the target database. [/TargetDatabaseName]", PlaceHolderText = "Production")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.NotEqualTo, "ConnectionString")]
        public string TargetDatabaseName { get; set; }

        [DataMember(Order = 45)]
        [PlugInProperty("Target", "Authentication Type", Order = 45, Group = "Target", Default = "UsernameAndPassword", IsRequired = true, Type = PlugInPropertyType.Selection, HoverInformation = "Note, when using Windows Authentication, the user account that the Agent service is logged in as will need permissions to access the source database", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public SqlPackageAuthenticationType TargetAuthenticationType { get; set; }

        [DataMember(Order = 46)]
        [PlugInProperty("Target", "Username", Order = 46, Group = "Target", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text, IsUserNameField = true)]
        [VisibilityRule("TargetAuthenticationType", PlugInRuleOperator.EqualTo, "UsernameAndPassword")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string TargetUsername { get; set; }

        [DataMember(Order = 47)]
        [PlugInProperty("Target", "Password", Order = 47, Group = "Target", Expandable = true, Default = "", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true)]
        [VisibilityRule("TargetAuthenticationType", PlugInRuleOperator.EqualTo, "UsernameAndPassword")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string TargetPassword
        {
            // The same masking as TargetConnectionString: only null or the marker comes back
            // unmasked.
            get => this._targetPassword == null || this._targetPassword == "_ʘʘ_(Not Copied)_ʘʘ_" ? this._targetPassword : "**********";
            set => this._targetPassword = value;
        }

        [DataMember(Order = 48)]
        [PrivateField]
        public string PrivateTargetPassword { get; set; }

        [DataMember(Order = 50)]
        [PlugInProperty("Target", "Use SQL encryption. [/TargetEncryptConnection]", Order = 50, Group = "Target", Expandable = true, Default = "False", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public bool TargetEncryptConnection { get; set; }

        [DataMember(Order = 51)]
        [PlugInProperty("Target", "Trust server certificate", Order = 51, Group = "Target", Expandable = true, Default = "False", Type = PlugInPropertyType.Boolean, Description = "Tick to bypass SSL certificate validation. [/TargetTrustServerCertificate]")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public bool TargetTrustServerCertificate { get; set; }

        /// <summary>
        /// Stored as text so that it can hold an expression; it is only turned into a number after
        /// expansion.
        /// </summary>
        [DataMember(Order = 52)]
        [PlugInProperty("Target", "Connection Timeout", Order = 52, Group = "Target", Expandable = true, Default = "", Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Text, Description = "The timeout for establishing a connection to the database in seconds. Left blank to use the default of 15 seconds. [/TargetTimeout]")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "ConnectionProperties")]
        public string TargetTimeout { get; set; }

        /// <summary>
        /// Appends the /Target switches to args. ConnectionString adds one switch,
        /// ConnectionProperties adds several, and any other type adds nothing.
        /// </summary>
        protected virtual void AddTargetDatabaseParameters(IBuildSteppingContext context, ProcessArguments args)
        {
            switch (this.TargetConnectionType)
            {
                case SqlPackageConnectionType.ConnectionString:

                    // Uses the encrypted Private value, because the public getter returns only the
                    // mask; the trailing true is given only for secret values.
                    var connectionString = context.ExpandSafeString(this.PrivateTargetConnectionString.Decrypt(), "Connection String");
                    if (string.IsNullOrWhiteSpace(connectionString))
                        throw new SteppingException("The Target Connection String parameter is empty.");
                    args.AddWithValue("/TargetConnectionString", connectionString, QuoteType.Double, true);
                    break;
                case SqlPackageConnectionType.ConnectionProperties:

                    // The database name and server name must both expand to non-blank text, or the
                    // step fails with a SteppingException naming the empty field.
                    string targetDatabaseName = context.ExpandSafeString(this.TargetDatabaseName, "Database Name");
                    if (string.IsNullOrWhiteSpace(targetDatabaseName))
                        throw new SteppingException("The Target Database Name parameter is empty.");
                    args.AddWithValue("/TargetDatabaseName", targetDatabaseName, QuoteType.Double);

                    string targetServerName = context.ExpandSafeString(this.TargetServerName, "Server Name");
                    if (string.IsNullOrWhiteSpace(targetServerName))
                        throw new SteppingException("The Target Server Name parameter is empty.");
                    args.AddWithValue("/TargetServerName", targetServerName, QuoteType.Double);

                    // A blank expanded username skips both /TargetUser and /TargetPassword, even
                    // when UsernameAndPassword is selected.
                    if (this.TargetAuthenticationType == SqlPackageAuthenticationType.UsernameAndPassword)
                    {
                        string targetUsername = context.ExpandSafeString(this.TargetUsername, "Username");
                        if (!string.IsNullOrWhiteSpace(targetUsername))
                        {
                            args.AddWithValue("/TargetUser", targetUsername, QuoteType.Double);
                            string targetPassword = context.ExpandSafeString(this.PrivateTargetPassword.Decrypt(), "Password");
                            args.AddWithValue("/TargetPassword", targetPassword, QuoteType.Double, true);
                        }
                    }

                    // Adds the expanded text only when it parses to a positive integer; for
                    // example "45" adds /TargetTimeout 45, while "0" or "x" are dropped without
                    // any error.
                    string timeout = context.ExpandSafeString(this.TargetTimeout, "Timeout");
                    if (!string.IsNullOrWhiteSpace(timeout) && int.TryParse(timeout, out var t) && t > 0)
                        args.AddWithValue("/TargetTimeout", timeout);

                    // Each of these switches is added with the value "True" only when its box is
                    // ticked.
                    if (this.TargetEncryptConnection)
                        args.AddWithValue("/TargetEncryptConnection", "True");

                    if (this.TargetTrustServerCertificate)
                        args.AddWithValue("/TargetTrustServerCertificate", "True");

                    break;
            }
        }

        /// <summary>
        /// Fills the backing fields from the decrypted Private values, where null stays null, and
        /// then lets the base class do the same for its own secrets.
        /// </summary>
        public override void SetProtectedProperties()
        {

            this._targetConnectionString = this.PrivateTargetConnectionString?.TryDecrypt();

            this._targetPassword = this.PrivateTargetPassword?.TryDecrypt();

            base.SetProtectedProperties();
        }

        /// <summary>
        /// Encrypts only values that were really entered: null, the asterisk mask and the "Not
        /// Copied" marker are skipped, so an unchanged masked field keeps its existing encrypted
        /// value.
        /// </summary>
        public override void UpdatePrivateProperties()
        {

            if (this._targetConnectionString != null && this._targetConnectionString != "**********" && this._targetConnectionString != "_ʘʘ_(Not Copied)_ʘʘ_")
                this.PrivateTargetConnectionString = this._targetConnectionString.Encrypt();

            if (this._targetPassword != null && this._targetPassword != "**********" && this._targetPassword != "_ʘʘ_(Not Copied)_ʘʘ_")
                this.PrivateTargetPassword = this._targetPassword.Encrypt();
        }

        /// <summary>
        /// Matches names case-insensitively and returns the encrypted form as stored; other names
        /// fall through to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("TargetConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateTargetConnectionString;
                return true;
            }

            if (propertyName.Equals("TargetPassword", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateTargetPassword;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Returns false for the "Not Copied" marker, leaving the stored secret as it was;
        /// otherwise it encrypts the value and stores it. Other names go to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("TargetConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                    return false;
                PrivateTargetConnectionString = value.Encrypt();
                return true;
            }

            if (propertyName.Equals("TargetPassword", StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                    return false;
                PrivateTargetPassword = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override bool Validate(IExpansionContext context)
        {

            // A blank value or an expression passes, because expressions resolve later; a literal
            // such as "0" or "ten" throws a ValidationException, while "20" passes on to the base
            // class checks.
            if (!string.IsNullOrWhiteSpace(this.TargetTimeout) && !this.TargetTimeout.IsExpression() && (!int.TryParse(this.TargetTimeout, out int t) || t <= 0))
                throw new ValidationException("The Connection Timeout is not a valid positive integer or expression");

            return base.Validate(context);
        }
    }
}
