/*
 * Declares the shared vocabulary of the networking layer. Delegates report reads, closes and
 * messages for a ClientInfo. Small enums name send targets, connection states, host errors,
 * message framing and encryption modes, and a set of byte tags covers parameter types.
 */
using System;
using System.Net.Sockets;
using SM_Core;

namespace FenteFen
{
    public delegate void ConnectionRead(ClientInfo ci, string text);
    public delegate void ConnectionReadBytes(ClientInfo ci, byte[] bytes, int len);
    public delegate void ConnectionClosed(ClientInfo ci);
    public delegate void ConnectionNotify(ClientInfo ci);
    public delegate void ConnectionReadMessage(ClientInfo ci, uint code, byte[] bytes, int len);
    public delegate void ConnectionReadPartialMessage(ClientInfo ci, uint code, byte[] bytes, int start, int read, int sofar, int totallength);
    /// <summary>
    /// The delegate behind Server.OnClientConnect and OnClientReady. The socket connection's
    /// connect handler returns false when the calling Server is not its own.
    /// </summary>
    public delegate bool ClientEvent(Server server, ClientInfo client);

    public enum CmdSendMode
    { 
        Server,
        Others,
        OthersLoaded,
        All,
        AllLoaded,
        Optional
    }


    public enum NetworkState
    {
        None,
        ServerInitialization,
        ServerActive,
        ClientConnectingToHost,
        ClientActive,
        Game
    }

    public enum HostError
    {
        NetworkConnectionError
    }

    /// <summary>
    /// A struct of byte constants rather than an enum, so each tag is already a byte and needs no
    /// cast where a byte is expected.
    /// </summary>
    public struct ParameterType
    {
        public const byte Unparameterised = 0;
        public const byte Int = 1;
        public const byte Uint = 2;
        public const byte String = 3;
        public const byte Byte = 4;
        public const byte StringArray = 5;
        public const byte Double = 6;
        public const byte Long = 7;
    }

    public enum MessageType
    { 
        Unmessaged,
        EndMarker,
        Length,
        CodeAndLength
    }

    /// <summary>
    /// None is implicitly 0, so the three values are 0, 1 and 2.
    /// </summary>
    public enum EncryptionType
    {
        None,
        ServerKey = 1,
        ServerRSAClientKey = 2,
    }
}
