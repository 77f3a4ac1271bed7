/*
 * Holds one in-memory stream with a binary writer and reader on it, so values written through
 * Writer can be read back through Reader once Stream's shared position is moved back. Dispose
 * closes all three and nulls them.
 */
using System;
using System.IO;

namespace FenteFen
{
    public class StaticThreadMemoryStream : IDisposable
    {
        private MemoryStream m_stream;
        private BinaryWriter m_binaryWriter;
        private BinaryReader m_binaryReader;

        public StaticThreadMemoryStream()
        {
            m_stream = new MemoryStream();
            m_binaryWriter = new BinaryWriter(m_stream);
            m_binaryReader = new BinaryReader(m_stream);
        }

        /// <summary>
        /// Calls Dispose when the object is collected without an explicit call; the null checks
        /// make repeated calls do nothing.
        /// </summary>
        ~StaticThreadMemoryStream()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_binaryReader != null)
            {
                m_binaryReader.Close();
                m_binaryReader = null;
            }
            if (m_binaryWriter != null)
            {
                m_binaryWriter.Close();
                m_binaryWriter = null;
            }
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        // GET SET ----------------------------

        public MemoryStream Stream { get { return m_stream; } }
        /// <summary>
        /// Writer, Reader and Stream return null after Dispose.
        /// </summary>
        public BinaryWriter Writer { get { return m_binaryWriter; } }
        public BinaryReader Reader { get { return m_binaryReader ; } }
    }
}
