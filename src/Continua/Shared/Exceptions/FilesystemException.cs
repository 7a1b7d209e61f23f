using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception for file system failures
    /// </summary>
    [Serializable]
    public class FilesystemException : ContinuaException {}
}
