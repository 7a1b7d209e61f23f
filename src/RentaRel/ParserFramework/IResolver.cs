using System;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// Used during pass two to resolve irant and non terminals. e.g (ID)
    /// </summary>
    public interface IResolver<TASTNodeType>
    {
        /// <summary>
        /// Clears resolver state before a new resolving run.
        /// </summary>
        void Reset();
        /// <summary>
        /// Returns whether the value resolved; it may update nodeType and sets data.
        /// </summary>
        bool Resolve(String value, String tokenName, ref TASTNodeType nodeType, out object data);
    }
}
