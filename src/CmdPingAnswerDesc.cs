/*
 * A CmdDesc that adds one Int32 to the payload. WriteTo appends it after the base fields and
 * ReadFrom reads it back from that same position, so the two overrides must change together.
 */
using SM_Core;
using System.IO;

namespace FenteFen
{
    /// <summary>
    /// Index 0 orders this type within DescContainer's attribute-ordered group, which comes before
    /// every unattributed or versioned description, so its id doesn't shift when those are added.
    /// </summary>
    [AssemblyIndexOrder(0)]
    public class CmdPingAnswerDesc : CmdDesc
    {
        #region + Static and Constants +

        #endregion

        #region + Constructor +

        public CmdPingAnswerDesc()
        {
            this.SomeData = 0;
        }

        #endregion

        #region + Public properties (set) +
        #endregion

        #region + Public properties (get) +

        public int SomeData { get; set; }

        #endregion

        #region + PublicMethods +

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);

            writer.Write(this.SomeData);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);

            this.SomeData = reader.ReadInt32();
        }

        public override System.Text.StringBuilder ToString(System.Text.StringBuilder sb)
        {
            return sb;
        }

        #endregion
    }
}
