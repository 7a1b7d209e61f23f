/*
 * Exposes the shared-resource label locks held by the current build stage as queryable members.
 * The constructor sorts the lock entries by label once. Each member is computed from that sorted
 * list when TryGetMember is called and returned as a new typed descriptor with a description.
 * GetValue gives the same comma-delimited text as LabelLockDetails, and TryCoerce accepts no
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Descriptors
{
    public class SharedResourceDescriptor : ObjectDescriptor
    {
        private readonly List<LabelLockCountDTO> _labelLockList;

        public SharedResourceDescriptor(List<LabelLockCountDTO> labelLockList)
        {
            // The sort fixes the order for Labels, FirstLabel, LastLabel and the details text.
            // Example: labels "b" and "a" give FirstLabel "a" and LastLabel "b". ToList makes a
            // new list, so later changes to the caller's list are not seen here.
            _labelLockList = labelLockList.OrderBy(l => l.Label).ToList();
        }

        /// <summary>
        /// The name is matched after lowercasing. Unknown names return false with a null
        /// descriptor.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            switch (name.ToLower())
            {
                case "labels":
                {
                    IEnumerable<string> value = _labelLockList == null ? Enumerable.Empty<string>() : _labelLockList.Select(x => x.Label);
                    descriptor = new StringCollectionDescriptor(value);
                    descriptor.Description = "A list of labels on the shared resource acquired by the current build stage (ordered by label name)";
                    return true;
                }
                case "firstlabel":
                {
                    // For an empty list FirstOrDefault yields null, which becomes an empty string;
                    // LastLabel below works the same way.
                    var value = _labelLockList?.Select(x => x.Label).FirstOrDefault() ?? string.Empty;
                    descriptor = new TextDescriptor(value);
                    descriptor.Description = "The first label on the shared resource acquired by the current build stage (ordered by label name)";
                    return true;
                }
                case "lastlabel":
                {
                    var value = _labelLockList?.Select(x => x.Label).LastOrDefault() ?? string.Empty;
                    descriptor = new TextDescriptor(value);
                    descriptor.Description = "The last label on the shared resource acquired by the current build stage (ordered by label name)";
                    return true;
                }
                case "readlockcount":
                {
                    // Example: read lock counts 2 and 3 give 5; an empty list gives 0.
                    var value = _labelLockList?.Sum(x => x.ReadLockCount) ?? 0;
                    descriptor = new NumericDescriptor(value);
                    descriptor.Description = "The total number of read locks acquired on the shared resource by the current build stage";
                    return true;
                }
                case "haswritelock":
                {
                    // True as soon as any single entry has WriteLock set.
                    var value = _labelLockList != null && _labelLockList.Any(x => x.WriteLock);
                    descriptor = new BooleanDescriptor(value);
                    descriptor.Description = "True if the current build stage has acquired a write lock on the shared resource";
                    return true;
                }
                case "labellockdetails":
                {
                    // Each entry is rendered by its own ToString and joined with double quotes by
                    // ToCommaDelimitedList.
                    var value = _labelLockList == null ? string.Empty : _labelLockList.Select(x=>x.ToString()).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double,true);
                    descriptor = new TextDescriptor(value);
                    descriptor.Description = "A comma-delimited list of details of each shared resource lock acquired by the current build stage";
                    return true;
                }
            }

            return false;
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// Produces the same text as the LabelLockDetails member.
        /// </summary>
        public override object GetValue()
        {
            if (_labelLockList != null)
            {
                return _labelLockList.Select(x=>x.ToString()).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double,true);
            }
            return "";
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[]
                   {
                       "FirstLabel", "Labels", "LastLabel", "ReadLockCount", "HasWriteLock", "LabelLockDetails"
                   };
        }

        /// <summary>
        /// Always returns false with a null descriptor, so no string value converts to this type.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }
    }
}
