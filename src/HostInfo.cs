/*
 * Describes a host by name, id string, player count and limit, address and port, and serializes it
 * field by field through BinaryReader and BinaryWriter. GetHostInfo creates an instance of
 * whatever type HostInfoType holds, so a subclass with extra fields can be swapped in by assigning
 * that property once. Subclass overrides of ReadFrom and WriteTo must keep the base order on both
 * sides.
 */
using System;
using System.IO;
using System.Text;
using SM_Core;

namespace FenteFen
{
    public class HostInfo : IBinaryData
    {
        /// <summary>
        /// Static and shared. It must name a HostInfo type with a public parameterless constructor,
        /// or Activator.CreateInstance fails.
        /// </summary>
        public static Type HostInfoType { get; set; }

        static HostInfo()
        {
            HostInfoType = typeof (HostInfo);
        }

        public HostInfo()
        {
            // Strings start empty rather than null, because BinaryWriter.Write(string) throws on
            // null.
            this.HostName = String.Empty;
            this.Guid = String.Empty;
            this.PlayersCount = 0;
            this.PlayersLimit = 0;
            this.IpAddres = new IpAddres();
            this.Port = 0;
        }

        /// <summary>
        /// T must be HostInfoType or one of its base types, or the cast throws
        /// InvalidCastException; GetHostInfo&lt;HostInfo&gt;() works for any HostInfoType.
        /// </summary>
        public static T GetHostInfo<T>()
            where T : HostInfo
        {
            return (T) Activator.CreateInstance(HostInfoType);
        }

        public virtual void ReadFrom(BinaryReader reader)
        {
            this.HostName = reader.ReadString();
            this.Guid = reader.ReadString();
            this.PlayersCount = reader.ReadInt32();
            this.PlayersLimit = reader.ReadInt32();
            // The address is read by IpAddres.ReadFrom, so whatever writer.Write(IpAddres)
            // produces must match that layout.
            var ipAddres = new IpAddres();
            ipAddres.ReadFrom(reader);
            this.IpAddres = ipAddres;
            this.Port = reader.ReadInt32();
        }

        public virtual void WriteTo(BinaryWriter writer)
        {
            // Field order here mirrors ReadFrom exactly; strings are written length-prefixed.
            writer.Write(this.HostName);
            writer.Write(this.Guid);
            writer.Write(this.PlayersCount);
            writer.Write(this.PlayersLimit);
            writer.Write(this.IpAddres);
            writer.Write(this.Port);
        }

        public virtual StringBuilder ToString(StringBuilder sb)
        {
            sb.AppendLine("Host info:");
            sb.Append("Host name = ").AppendLine(this.HostName);
            sb.Append("Guid = ").AppendLine(this.Guid);
            sb.Append("Players count = ").AppendLine(this.PlayersCount.ToString());
            sb.Append("Players limit = ").AppendLine(this.PlayersLimit.ToString());
            sb.Append("IP address = ").AppendLine(this.IpAddres.ToString());
            sb.Append("Port = ").AppendLine(this.Port.ToString());
            return sb;
        }


        public string HostName { get; set; }

        public string Guid { get; set; }

        public int PlayersCount { get; set; }

        public int PlayersLimit { get; set; }

        public IpAddres IpAddres { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Строка с дополнительными свойствами, которые редактируются в математике, которые необходимо показать в UI
        /// Формат: 
        /// 1) класс должен реализовывать ToString()
        /// 2) для каждого свойства в классе должен быть добавлен аттрибут ShowInServerListAttribute
        /// </summary>
        public virtual string GetAdditionalProperties()
        {
            return String.Empty;
        }
    }
}
