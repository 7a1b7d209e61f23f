/*
 * Exposes one shared static lookup from integer keys to string arrays, created empty here.
 */
using System.Collections.Generic;

namespace Continua.Shared.Utils.Transliteration
{
    public static partial class TransliterationTable
    {
        private static readonly Dictionary<int, string[]> _characterMapping = new Dictionary<int, string[]>
        {
        };

        /// <summary>
        /// Every call returns the same mutable instance.
        /// </summary>
        public static Dictionary<int, string[]> CharacterMapping { get { return _characterMapping; } }
    }
}
