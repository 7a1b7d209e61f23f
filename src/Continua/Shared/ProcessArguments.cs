using System.Collections.Generic;
using System.Text;

namespace Continua.Shared
{
    /// <summary>
    /// Provides a mechanism for constructing arguments to pass to a new process.
    /// </summary>
    public sealed class ProcessArguments
    {
        #region fields

        private List<Argument> _arguments;

        #endregion

        #region properties

        /// <summary>
        /// Separator to place between arguments.
        /// </summary>
        /// <value>
        /// Default value is " ".
        /// </value>
        public string Separator { get; set; }

        #endregion

        #region constructor

        /// <summary>
        /// Constructs a <see cref="ProcessArguments"/> object.
        /// </summary>
        public ProcessArguments()
            : this(" ")
        {
        }

        /// <summary>
        /// Constructs a <see cref="ProcessArguments"/> object.
        /// </summary>
        public ProcessArguments(string separator)
        {
            Separator = separator;
            
            _arguments = new List<Argument>();
        }

        #endregion

        #region methods

        public void Add(string value, bool secret = false)
        {
            AddWithValue(null, value, Separator, QuoteType.None, secret: secret);
        }

        public void Add(string value, QuoteType quote, bool secret = false)
        {
            AddWithValue(null, value, Separator, quote, secret: secret);
        }

        public void AddWithValue(string name, string value, QuoteType quote = QuoteType.None, bool secret = false)
        {
            AddWithValue(name, value, Separator, quote, secret: secret);
        }

        /// <summary>
        /// Adds an argument with a passed in name and value.
        /// </summary>
        /// <param name="name">The name of the argument</param>
        /// <param name="value">the value of the argument</param>
        /// <param name="separator">separator to place between argument names and values</param>
        /// <param name="quote">the type of quote to use when quoting the value in the string passed to the new process</param>
        /// <param name="secret">defines whether argument should be secured</param>
        public void AddWithValue(string name, string value, string separator, QuoteType quote = QuoteType.None, bool secret = false)
        {
            // With no value, a name is added alone and never masked. If both are empty, nothing is
            // added.
            if (string.IsNullOrEmpty(value))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    _arguments.Add(new Argument(name));
                }

                return;
            }

            if (quote != QuoteType.None)
            {
                // Single and AutoSingle use a single quote, and every other quoting type uses a
                // double quote.
                var quoteChar = (quote == QuoteType.Single || quote == QuoteType.AutoSingle)
                                    ? "'"
                                    : "\"";

                // Single and Double always quote. The remaining types quote only when the value
                // contains a space, and embedded quotes are left as they are.
                if (quote == QuoteType.Single || quote == QuoteType.Double || value.Contains(" "))
                {
                    value = quoteChar + value + quoteChar;
                }
            }

            var fullArgument = string.IsNullOrEmpty(name)
                                   ? value
                                   : name + separator + value;

            // Masking affects only ToString; Value still returns the real text.
            _arguments.Add(secret ? new SecretArgument(fullArgument) : new Argument(fullArgument));
        }

        /// <summary>
        /// Adds arguments passed in to this process argument
        /// </summary>
        /// <param name="args">The arguments to add</param>
        public void AddArguments(ProcessArguments args)
        {
            // The other instance's arguments are shared by reference, and their secret flags are
            // kept.
            _arguments.AddRange(args._arguments);
        }

        #endregion

        #region properties

        /// <summary>
        /// The value of the ProcessArgument that can be passed to a new process.
        /// </summary>
        public string Value
        {
            get
            {
                StringBuilder result = new StringBuilder();
                foreach (var argument in _arguments)
                {
                    if (result.Length == 0)
                    {
                        result.Append(argument.Value);
                    }
                    else
                    {
                        // Arguments are always joined by a single space. Separator is used only
                        // between a name and its value.
                        result.Append(" " + argument.Value);
                    }
                }

                return result.ToString();
            }
        }

        #endregion

        #region overriden methods

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            foreach (var argument in _arguments)
            {
                if (result.Length == 0)
                {
                    result.Append(argument.ToString());
                }
                else
                {
                    result.Append(" " + argument.ToString());
                }
            }

            return result.ToString();
        }

        #endregion

        private class Argument
        {
            public Argument(string value)
            {
                Value = value;
            }

            public string Value { get; private set; }

            public override string ToString() { return Value; }
        }

        private class SecretArgument: Argument
        {
            public SecretArgument(string value): base (value)
            {
            }

            /// <summary>
            /// Each character of the whole argument, name included, becomes '*'. Example: "-p
            /// secret" becomes "*********".
            /// </summary>
            public override string ToString() { return new string('*', Value.Length); }
        }
    }
}
