using System.Text;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    public class PatternUtils
    {
        public static string WildcardToRegex(string pattern)
        {
            //http://www.codeproject.com/Articles/11556/Converting-Wildcards-to-Regexes

            StringBuilder sb = new StringBuilder();
            // The anchors make the pattern match the whole input. For example "a?.txt" becomes
            // "^a.\.txt$".
            sb.Append("^");
            bool escaping = false;
            foreach (char patternChar in pattern)
            {                
                if (escaping)
                {
                    //Note: only allow * or ? escape. All other combintions of
                    //escaped characters (like a \) would lead to this statement
                    //escaping the current char and appending it to the sb.
                    sb.Append(Regex.Escape(patternChar.ToString()));
                    escaping = false;
                }
                else if (patternChar == '\\')
                {
                    // A backslash makes the next character a literal, so "\*" matches only an
                    // asterisk. A backslash left at the end of the pattern is dropped.
                    escaping = true;
                }
                else if (patternChar == '?')
                {
                    sb.Append(".");
                    escaping = false;
                }
                else if (patternChar == '*')
                {
                    sb.Append(".*");
                    escaping = false;
                }
                else
                {
                    sb.Append(Regex.Escape(patternChar.ToString()));
                    escaping = false;
                }                
            }
            sb.Append("$");
            return sb.ToString();
        }
    }
}
