using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Common.Services.Faults
{
    /// <summary>
    /// All service communication faults derive from this base class.
    /// A service fault returned to client code will be deserialized as one of
    /// the concrete classes that derive from this.
    /// </summary>
    [DataContract]
    public class ContinuaFault
    {
        /// <summary>
        /// Derived types are [DataContract] too, and each one needs this base to be a data contract
        /// as well, so keep the attribute here.
        /// </summary>
        public ContinuaFault() { }
    }

    /// <summary>
    /// The 'DatabaseFault' occurs when there is a problem involving the Ixdarel database.
    /// </summary>
    [DataContract]
    public class DatabaseFault : ContinuaFault
    {
        public DatabaseFault() { }
    }

    /// <summary>
    /// This fault describes a problem that occurred with an ExchangeMailbox address or a set of configuration settings used to send mail.
    /// </summary>
    [DataContract]
    public class EmailFault : ContinuaFault
    {
        public EmailFault() { }
    }

    /// <summary>
    /// This fault deals with all faults that will occur while parsing and evaluating the expressions on the server.
    /// </summary>
    [DataContract]
    public class ExpressionFault : ContinuaFault
    {
        public ExpressionFault() { }
    }

    /// <summary>
    /// This fault is returned when there was a problem importing data into
    /// the database.  Things such as an unknown column for an import, or inability
    /// to parse some value would raise this fault.
    /// </summary>
    [DataContract]
    public class ImportFault : ContinuaFault
    {
        public ImportFault() { }
    }

    /// <summary>
    /// An invalid context fault is returned when Ixdarel can't determine the users context. This is most commonly
    /// used to inform the user that they are logged in without a context and they need to close the session, and
    /// create a new one with a config.
    /// </summary>
    [DataContract]
    public class InvalidContextFault : ContinuaFault
    {
        public InvalidContextFault() { }
    }

    /// <summary>
    /// This describes a problem that occurred with the LDAP server or proxy configuration settings.
    /// </summary>
    [DataContract]
    public class LdapFault : ContinuaFault
    {
        public LdapFault()
        {
            // Starts empty rather than null so callers can enumerate it without a null check.
            this.RequiredPermissions = new string[0];
        }

        /// <summary>
        /// Calling with no arguments gives an empty array, but an explicit null argument stores
        /// null.
        /// </summary>
        public LdapFault(params string[] required)
        {
            this.RequiredPermissions = required;
        }

        /// <summary>
        /// Not marked [DataMember], so it is not part of the data contract.
        /// </summary>
        public string[] RequiredPermissions { get; private set; }
    }

    /// <summary>
    /// Thrown when the web service fails to find a specific parameter that was expected.  For example, if a mail export fails because
    /// the export parameters didn't have a Destination.
    /// </summary>
    [DataContract]
    public class MissingArgumentFault : ContinuaFault
    {
        public MissingArgumentFault() { }
    }

    /// <summary>
    /// The 'NotConfiguredFault' is thrown on the server whenever on-server stuff is being asked to perform an operation that requires
    /// that a specific set of configuration options have been provided, but they have not.  NOTE: SET ON SERVER, BUT DON'T PROXY THROUGH THE CLIENT!
    /// </summary>
    [DataContract]
    public class NotConfiguredFault : ContinuaFault
    {
        public NotConfiguredFault() { }
    }

    /// <summary>
    /// The 'ResourceMissingFault' addresses the fact that sometimes we want to show the user an extremely accurate error message. For example the difference between
    /// "This patient could not be found" and "the resource /Patient/1232 could not be found" where the later is the most specific we can be about the fact that we can't
    /// find the resource they tried to use in the url.
    /// </summary>
    [DataContract]
    public class ResourceMissingFault : ContinuaFault
    {
        public ResourceMissingFault() { }
    }

    /// <summary>
    /// The 'SecurityFault' is thrown when a client is not authorized to execute some
    /// method on a service.  If a client is does not have a role that the service requires,
    /// or the client has a role that the service has explicitly disallowed, the server
    /// throws this fault.
    /// </summary>
    [DataContract]
    public class SecurityFault : ContinuaFault
    {
        public SecurityFault()
        {
            // Starts empty rather than null so callers can enumerate it without a null check.
            this.RequiredPermissions = new string[0];
        }

        /// <summary>
        /// Calling with no arguments gives an empty array, but an explicit null argument stores
        /// null.
        /// </summary>
        public SecurityFault(params string[] required)
        {
            this.RequiredPermissions = required;
        }

        /// <summary>
        /// Not marked [DataMember], so it is not part of the data contract.
        /// </summary>
        public string[] RequiredPermissions { get; private set; }
    }

    /// <summary>
    /// The 'ServerErrorFault' occurs when some block of code running in the service has thrown an exception
    /// that does not have some other 'standard' ContinuaFault type that we can wrap that exception in.
    /// </summary>
    [DataContract]
    public class ServerErrorFault : ContinuaFault
    {
        public ServerErrorFault() { }
    }

    public class SessionTimeoutFault : ContinuaFault
    {
        public SessionTimeoutFault() { }
    }

    [DataContract]
    public class ToolMissingFault : ContinuaFault
    {
        public ToolMissingFault() { }
    }

    /// <summary>
    /// This fault works like the unhandled exception handler, except that the client
    /// knows about it so they get a real error out of it.
    /// </summary>
    [DataContract]
    public class UnexpectedExceptionFault : ContinuaFault
    {
        /// <summary>
        /// This is the only constructor. The DataContractSerializer does not run constructors when
        /// it reads a fault back, so Details comes only from the message.
        /// </summary>
        public UnexpectedExceptionFault(string details)
        {
            this.Details = details;
        }

        /// <summary>
        /// This is the only member of the fault that is serialized, so its text is what the client
        /// sees.
        /// </summary>
        [DataMember]
        public string Details { get; set; }
    }

    [DataContract]
    public class ValidatedField
    {
        public ValidatedField() { }

        public ValidatedField(string name, string message)
        {
            Name = name;
            Message = message;
        }

        /// <summary>
        /// Order sets the position of the element on the wire, so Name is written before Message.
        /// Changing these numbers changes the contract for existing clients.
        /// </summary>
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Message { get; set; }
    }

    [DataContract]
    public class ValidationFault : ContinuaFault
    {
        public ValidationFault() { }


        /// <summary>
        /// The sequence is stored as given and is enumerated only when the fault is serialized, so
        /// a lazy query runs at that point.
        /// </summary>
        public ValidationFault(IEnumerable<ValidatedField> fields, bool allowBypass)
        {
            Fields = fields;
            AllowBypass = allowBypass;
        }

        /// <summary>
        /// Order 1 puts the field list ahead of AllowBypass on the wire.
        /// </summary>
        [DataMember(Order = 1)]
        public IEnumerable<ValidatedField> Fields { get; set; }

        /// <summary>
        /// This flag is sent alongside the fields and tells the client whether it may continue
        /// despite the listed problems.
        /// </summary>
        [DataMember(Order = 2)]
        public bool AllowBypass { get; set; }
    }
}
