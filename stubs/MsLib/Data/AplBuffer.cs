// Stand-in for MsLib.Data.AplBuffer (maker's library, not available): peak list blocks held in
// memory until they are flushed to a peak list file together.
using System.IO;

namespace MsLib.Data
{
    public class AplBuffer : StringWriter
    {
        /// <summary>
        /// Appends what the buffer holds to the writer and empties the buffer.
        /// </summary>
        public void Flush(TextWriter writer)
        {
            writer.Write(ToString());
            writer.Flush();
            GetStringBuilder().Clear();
        }
    }
}
