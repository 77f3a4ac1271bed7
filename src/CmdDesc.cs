/*
 * Base of every command desc, with static helpers that turn descs into bytes and back. All descs
 * and their ids come from one CommandController, created when the type is first used; games add
 * their own descs and handlers with LoadDescs and LoadHandlers. Get takes a pooled desc and Pack
 * writes it with WriteTo. Unpack reads the id to pick a desc through GetDesc and fills it with
 * ReadFrom, and ReturnToPool hands the desc back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using SM_Core;

namespace FenteFen
{
    /// <summary>
    /// A command that crosses the network. Each type gets a numeric id from the CommandController,
    /// and that id is the first field on the wire.
    /// </summary>
    public abstract class CmdDesc : IBinaryData
    {
        #region + Static and Constants +

        private static readonly CommandController sm_commandController = CreateCommandController();

        /// <summary>
        /// One stream per thread; an initializer on a ThreadStatic field would run for one thread
        /// only, so Pack creates the stream on first use.
        /// </summary>
        [ThreadStatic]
        private static StaticThreadMemoryStream sm_stream;

        #endregion

        #region + Public properties (get) +

        public int AssembleType
        {
            // Looked up by runtime type on every call.
            get { return sm_commandController.GetId(GetType()); }
        }

        public int From { get; set; }

        public CmdHandlerBase Handler { get; set; }

        #endregion

        #region + PublicMethods +

        public static T Get<T>()
            where T : CmdDesc
        {
            return sm_commandController.GetCmd<T>();
        }

        public static CmdDesc GetDesc(int id)
        {
            return sm_commandController.GetDesc(id);
        }

        /// <summary>
        /// Registers a game's own descs, numbered from the container's StartId.
        /// </summary>
        public static void LoadDescs(DescContainer descContainer)
        {
            sm_commandController.LoadDescs(descContainer);
        }

        public static void LoadHandlers(Assembly assembly)
        {
            sm_commandController.LoadHandlers(assembly);
        }

        public static byte[] Pack(CmdDesc desc, out int len)
        {
            if (sm_stream == null)
            {
                sm_stream = new StaticThreadMemoryStream();
            }

            // Clearing the length lets the same stream serve every Pack on this thread.
            sm_stream.Stream.SetLength(0);
            desc.WriteTo(sm_stream.Writer);
            sm_stream.Writer.Flush();

            len = (int)sm_stream.Stream.Length;
            // ToArray returns a copy, so a later Pack on this thread does not change it; len is
            // its length.
            return sm_stream.Stream.ToArray();
        }

        public static CmdDesc Unpack(byte[] data)
        {
            int readed;
            return Unpack(data, 0, data.Length, out readed);
        }

        /// <summary>
        /// Null for an unknown id or for data too short for its desc.
        /// </summary>
        public static CmdDesc Unpack(byte[] data, int offset, int len, out int readed)
        {
            readed = 0;
            if (len < sizeof(int))
            {
                return null;
            }

            // The id is only peeked at here; ReadFrom reads it again through the base method.
            CmdDesc desc = GetDesc(BitConverter.ToInt32(data, offset));
            if (desc == null)
            {
                return null;
            }

            // The reader's position starts at offset, so readed counts only this desc's bytes,
            // which can be fewer than len.
            using (var reader = new BinaryReader(new MemoryStream(data, offset, len)))
            {
                try
                {
                    desc.ReadFrom(reader);
                }
                catch (EndOfStreamException)
                {
                    // Data too short for the desc makes reading fail; the half-filled desc goes
                    // back to the pool.
                    desc.ReturnToPool();
                    return null;
                }
                readed = (int)reader.BaseStream.Position;
            }
            return desc;
        }

        public string Name()
        {
            return GetType().Name;
        }

        /// <summary>
        /// After this, Get may hand the desc out again, so the caller must stop using it.
        /// </summary>
        public void ReturnToPool()
        {
            sm_commandController.ReturnDesc(this);
        }

        public virtual void WriteTo(BinaryWriter writer)
        {
            // Overrides call this first so the id stays the first field, as Unpack expects.
            writer.Write(this.AssembleType);
        }

        public virtual void ReadFrom(BinaryReader reader)
        {
            reader.ReadInt32();
        }

        public virtual StringBuilder ToString(StringBuilder sb)
        {
            return sb;
        }

        #endregion

        #region + Private Methods +

        private static CommandController CreateCommandController()
        {
            var commandController = new CommandController();
            commandController.Init();
            return commandController;
        }

        #endregion
    }
}
