// Stand-in for SM_Core (the game's core library, which can't be had here).
using System.IO;
using System.Text;

namespace SM_Core
{
    /// <summary>
    /// Data that writes itself to a binary stream and reads itself back in the same field order.
    /// </summary>
    public interface IBinaryData
    {
        void ReadFrom(BinaryReader reader);
        void WriteTo(BinaryWriter writer);
        StringBuilder ToString(StringBuilder sb);
    }

    public static class BinaryDataExt
    {
        public static void Write(this BinaryWriter writer, IBinaryData data)
        {
            data.WriteTo(writer);
        }
    }
}
