/*
 * A CmdDesc whose payload is one Int32, written after the base fields and read back from the same
 * position, so WriteTo and ReadFrom must keep the same order.
 */
using System.IO;

namespace FenteFen
{
    /// <summary>
    /// DelayController counts each send of this type to a remote player as outgoing activity and
    /// resets that player's out timer on its next Tick.
    /// </summary>
    public class CmdPingDesc : CmdDesc
    {
        #region + Static and Constants +

        #endregion

        #region + Constructor +

        public CmdPingDesc()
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
