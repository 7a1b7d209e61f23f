using System;
using System.Runtime.Serialization;
using Continua.Shared.Extensions;

namespace Continua.Common.SharedResources
{
    /// <summary>
    /// A single lock request against a shared resource, as sent between server and agents.
    /// </summary>
    [DataContract]
    public class SharedResourceLockDTO
    {
        public SharedResourceLockDTO()
        {
        }

        /// <summary>
        /// Nullable so a request can exist before it has been given an identifier.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid? Id { get; set; }

        [DataMember(Order = 2)]
        public Guid SharedResourceId { get; set; }

        [DataMember(Order = 3)]
        public SharedResourceLockOperation Operation { get; set; }

        [DataMember(Order = 4)]
        public SharedResourceLockType LockType { get; set; }

        [DataMember(Order = 5)]
        public String Label { get; set; }

        [DataMember(Order = 6)]
        public Int32 NumberRequired { get; set; }

        [DataMember(Order = 7)]
        public String SharedResourceFullName { get; set; }

        [DataMember(Order = 8)]
        public String SharedResourceType { get; set; }

        [DataMember(Order = 9)]
        public String SharedResourceFullNameWithType { get; set; }

        [DataMember(Order = 10)]
        public Int32 SharedResourceLabelCount { get; set; }

        /// <summary>
        /// Builds a readable sentence, e.g. Operation AcquireSpecific, Write, 2 required, label
        /// "x", name "R" gives an operation word, then ": 2 write locks on label 'x' for 'R'". A
        /// count of 1 or less omits the number and uses "lock".
        /// </summary>
        public override String ToString()
        {
            var operationStr = Enum.GetName(typeof(SharedResourceLockOperation), Operation).DeCamelCase(CaseChangeType.None);
            var lockTypeStr = Enum.GetName(typeof(SharedResourceLockType), LockType).DeCamelCase();
            var numString = NumberRequired > 1 ? $" {NumberRequired}" : String.Empty;
            var locksStr = NumberRequired > 1 ? "locks" : "lock";
            // Only the specific and expression operations carry a label; for the other operations
            // Label is left out of the text.
            var additionalValue = Operation == SharedResourceLockOperation.AcquireSpecific ? $" on label '{Label}'" :
                                  Operation == SharedResourceLockOperation.AcquireExpression ? $" on label matching '{Label}'" :
                                  string.Empty;
            return $"{operationStr}:{numString} {lockTypeStr} {locksStr}{additionalValue} for '{SharedResourceFullName}'";
        }
    }

    /// <summary>
    /// Members are serialized and rendered by name, so renaming one changes the text produced by
    /// ToString.
    /// </summary>
    public enum SharedResourceLockOperation
    {
        /// <summary>
        /// Locks an arbitrary label with the given lock type, until the given number of requested locks is satisfied
        /// </summary>
        Acquire,

        /// <summary>
        /// Locks all labels with the given lock type, until the given number of requested locks is satisfied
        /// </summary>
        AcquireAll,

        /// <summary>
        /// Locks an arbitrary label with the given lock type
        /// </summary>
        AcquireAny,

        /// <summary>
        /// Locks a specific label with the given lock type
        /// </summary>
        AcquireSpecific,

        /// <summary>
        /// Locks labels matching the given regular expression with the given lock type, until the given number of requested locks is satisfied
        /// </summary>
        AcquireExpression,

        ReadLock,
        WriteLock,
        MatchingReadLock,
        DefaultLock,
    }

    public enum SharedResourceLockType
    {
        Read,
        Write,
        Normal
    }
}
