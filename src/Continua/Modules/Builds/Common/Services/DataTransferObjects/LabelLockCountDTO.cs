/*
 * Carries one label's lock state, a read-lock count and a write-lock flag, through serialization
 * and turns it into a short readable line for display.
 */
using Continua.DTO;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class LabelLockCountDTO : DataTransferObject
    {
        protected LabelLockCountDTO() { }

        public LabelLockCountDTO(string label, int readLockCount, bool writeLock)
        {
            Label = label;
            ReadLockCount = readLockCount;
            WriteLock = writeLock;
        }

        [DataMember(Order = 1)]
        public string Label { get; set; }

        [DataMember(Order = 2)]
        public int ReadLockCount { get; set; }

        [DataMember(Order = 3)]
        public bool WriteLock { get; set; }

        /// <summary>
        /// A set WriteLock wins and the read count is ignored, giving "Label: 1 write lock";
        /// otherwise the plural s is dropped only for a count of exactly 1, so 1 gives "Label: 1
        /// read lock" and 0 or 3 give "Label: 0 read locks" or "Label: 3 read locks".
        /// </summary>
        public override string ToString()
        {
            string s = ReadLockCount == 1 ? string.Empty : "s";
            return WriteLock ? Label + ": 1 write lock" : string.Format("{0}: {1} read lock{2}", Label, ReadLockCount, s);
        }
    }
}
