/*
 * Declares an attribute that attaches a description to a class, optionally with a pattern and a
 * ReplaceMessage flag; a class can carry several, and subclasses do not inherit them.
 */
using System;

namespace Continua.Migrations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class MigrationNoteAttribute : Attribute
    {
        /// <summary>
        /// The shorter constructors all chain to the three-argument one, with pattern defaulting to
        /// null and replaceMessage to false.
        /// </summary>
        public MigrationNoteAttribute(string description) : this(description, pattern: null, replaceMessage: false) { }

        public MigrationNoteAttribute(string description, bool replaceMessage)
            : this(description, pattern: null, replaceMessage: replaceMessage) { }

        public MigrationNoteAttribute(string description, string pattern) : this(description, pattern, false) { }

        public MigrationNoteAttribute(string description, string pattern, bool replaceMessage)
        {
            Pattern = pattern;
            Description = description;
            ReplaceMessage = replaceMessage;
        }

        /// <summary>
        /// Values are fixed at construction, since the private setters are used only by the
        /// constructor.
        /// </summary>
        public bool ReplaceMessage { get; private set; }
        public string Pattern { get; private set; }
        public string Description { get; private set; }
    }
}
