/*
 * A CmdDesc carrying two float times, host then client, serialized as 4-byte singles after the
 * base fields; ReadFrom must read them in the order WriteTo writes them. It has two text forms:
 * ToString() returns a two-line 'HostTime:'/'ClientTime:' string, while ToString(StringBuilder)
 * appends 'Host time = ' and 'Client time = ' lines to the caller's builder and returns that
 * builder.
 */
using System.IO;

namespace FenteFen
{
    public class CmdSyncGameTimeDesc : CmdDesc
    {
        #region + Static and Constants +

        #endregion

        #region + Constructor +

        /// <summary>
        /// Both times stay at the float default of 0 until set.
        /// </summary>
        public CmdSyncGameTimeDesc()
        {
        }

        #endregion

        #region + Public properties (set) +
        #endregion

        #region + Public properties (get) +

        public float HostTime { get; set; }
        public float ClientTime { get; set; }

        #endregion

        #region + PublicMethods +

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            writer.Write(this.HostTime);
            writer.Write(this.ClientTime);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            
            this.HostTime = reader.ReadSingle();
            this.ClientTime = reader.ReadSingle();
        }

        public override string ToString()
        {
            return "HostTime: " + this.HostTime + ";\n" +
                    "ClientTime: " + this.ClientTime;
        }

        public override System.Text.StringBuilder ToString(System.Text.StringBuilder sb)
        {
            sb.Append("Host time = ").AppendLine(this.HostTime.ToString());
            sb.Append("Client time = ").AppendLine(this.ClientTime.ToString());
            return sb;
        }

        #endregion
    }
}
