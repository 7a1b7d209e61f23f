using System;
using System.Collections.Generic;

namespace Continua.Shared.Extensions
{
    public static class ExceptionMessageExtensions
    {
        /// <summary>
        /// The messages of the exception and each inner exception, outermost first, joined by " ---> ".
        /// </summary>
        public static string FullMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(" ---> ", messages);
        }
    }
}
