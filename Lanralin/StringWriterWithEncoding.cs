/*
 * A StringWriter that reports the encoding passed to its constructor instead of its default, for
 * consumers such as XML writers that read the Encoding property.
 */
namespace Lanralin
{
    using System.IO;
    using System.Text;

    public sealed class StringWriterWithEncoding : StringWriter
    {
        readonly Encoding encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public StringWriterWithEncoding(StringBuilder sb, Encoding encoding) : base(sb)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding => this.encoding;
    }
}
