namespace Continua.Shared.Utils
{
    /// <summary>
    ///     Represents a search pattern for files.
    /// </summary>
    public struct Pattern
    {
        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="Pattern" /> struct.
        /// </summary>
        /// <param name="directoryPath">
        ///     A path to a directory containing the files.
        /// </param>
        /// <param name="fileMask">
        ///     A mask to search for files.
        /// </param>
        public Pattern(string directoryPath, string fileMask) : this()
        {
            // The constructor calls this() first because a struct's auto-properties can only be
            // set after every field has been assigned.
            DirectoryPath = directoryPath;
            FileMask = fileMask;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     A path to a directory containing the files.
        /// </summary>
        public string DirectoryPath { get; set; }

        /// <summary>
        ///     A mask to search for files.
        /// </summary>
        public string FileMask { get; set; }

        #endregion

        #region Methods

        /// <summary>
        ///     Returns a <see langword="string" /> representation of the pattern.
        /// </summary>
        public override string ToString()
        {
            // Joined with no separator, so DirectoryPath should already end in one. For example
            // "C:\out\" and "*.dll" give "C:\out\*.dll".
            return DirectoryPath + FileMask;
        }

        #endregion
    }
}
