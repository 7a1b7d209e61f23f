using System.IO;
using System.Text;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// An implementation of <see cref="StringWriter" /> that allows you to set encoding.
    /// </summary>
    public sealed class ExtendedStringWriter : StringWriter
    {
        private readonly Encoding stringWriterEncoding;

        public ExtendedStringWriter(Encoding encoding)
        {
            this.stringWriterEncoding = encoding;
        }

        /// <summary>
        /// Only the reported encoding changes; the text is still held as a string.
        /// </summary>
        public override Encoding Encoding
        {
            get { return this.stringWriterEncoding; }
        }
    }
}
