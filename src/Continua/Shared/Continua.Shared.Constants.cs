/*
 * Holds an Id and four flags; new instances start editable and deletable, but not system-defined
 * or repopulated.
 */
using System;

namespace Continua.Shared
{
    public class SystemEntityPermission
    {
        public Guid Id = Guid.Empty;
        public bool IsEditable = true;
        public bool IsDeletable = true;
        public bool IsSystemDefined = false;
        public bool RepopulateOnStart = false;
    }
}
