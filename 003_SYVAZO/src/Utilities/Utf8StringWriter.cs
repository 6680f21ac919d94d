using System.IO;
using System.Text;

namespace SYVAZO.Utilities
{
    /// <summary>
    /// A StringWriter that reports UTF-8, so that an XmlWriter over it declares encoding="utf-8".
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }
    }
}
