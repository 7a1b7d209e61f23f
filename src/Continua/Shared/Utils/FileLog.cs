/*
 * Pairs a file with the patterns that matched it and an initially empty list of patterns that
 * excluded it; ToList copies the given patterns.
 */
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Utils
{
    public class FileLog
    {
        public string File { get; set; }
        public List<string> MatchedByPatterns { get; set; }
        public List<string> ExcludedByPatterns { get; set; }
        public FileLog(string file, IEnumerable<string> patterns)
        {
            File = file;
            MatchedByPatterns = patterns.ToList();
            ExcludedByPatterns = new List<string>();
        }
    }
}
