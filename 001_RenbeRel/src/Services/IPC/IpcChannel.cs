using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenbeRel.Services.IPC
{
    /// <summary>
    /// The one channel between the service and its UI; both programs compile this file. Every
    /// message is one line of UTF-8 JSON. On the pipes (the UI creates both, the service connects
    /// to them) each line is the envelope {"data","iv"}: the message encrypted with AES-256-CBC and
    /// PKCS7 under a fresh IV, with the key the SHA-256 of the ECDH P-256 shared secret. In plain mode
    /// (the UI's standalone mode on stdin and stdout) each line is the message itself.
    /// </summary>
    public sealed class IpcChannel : IDisposable
    {
        /// <summary>
        /// Starts the line on the UI's standard output that names its pipes and public key.
        /// </summary>
        public const string PIPE_COMMAND_PREFIX = "PipeCommand ";
        private const int CONNECT_TIMEOUT_MS = 10000;
        private static readonly Encoding _utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Null in plain mode.
        /// </summary>
        private readonly ECDiffieHellman _ecdh;
        private byte[] _key;
        private NamedPipeServerStream _writePipe;
        private NamedPipeServerStream _readPipe;
        private StreamReader _reader;
        private StreamWriter _writer;
        private readonly object _writeLock = new object();

        /// <summary>
        /// A protected channel: makes this side's key pair; the pipes and the key come later.
        /// </summary>
        public IpcChannel()
        {
            _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        }

        /// <summary>
        /// A plain channel on the given streams, without keys.
        /// </summary>
        public IpcChannel(Stream input, Stream output)
        {
            Attach(input, output);
        }

        /// <summary>
        /// This side's public key, base64 SubjectPublicKeyInfo.
        /// </summary>
        public string PublicKey => Convert.ToBase64String(_ecdh.ExportSubjectPublicKeyInfo());

        public void DeriveKey(string peerPublicKey)
        {
            using ECDiffieHellman peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKey), out _);
            _key = _ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// UI side: creates, under fresh names, the pipe the UI writes to and the one it reads from.
        /// </summary>
        public (string Write, string Read) CreatePipes()
        {
            string name = $"ipc-{Guid.NewGuid():N}";
            _writePipe = new NamedPipeServerStream(name + "-w", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _readPipe = new NamedPipeServerStream(name + "-r", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            return (name + "-w", name + "-r");
        }

        /// <summary>
        /// UI side: waits until the service has connected to both pipes.
        /// </summary>
        public void WaitForConnection()
        {
            _writePipe.WaitForConnection();
            _readPipe.WaitForConnection();
            Attach(_readPipe, _writePipe);
        }

        /// <summary>
        /// Service side: connects to the pipes the UI named, in the order the UI waits for them.
        /// </summary>
        public void ConnectPipes(string uiWritePipe, string uiReadPipe)
        {
            NamedPipeClientStream input = new NamedPipeClientStream(".", uiWritePipe, PipeDirection.In, PipeOptions.Asynchronous);
            NamedPipeClientStream output = new NamedPipeClientStream(".", uiReadPipe, PipeDirection.Out, PipeOptions.Asynchronous);
            input.Connect(CONNECT_TIMEOUT_MS);
            output.Connect(CONNECT_TIMEOUT_MS);
            Attach(input, output);
        }

        /// <summary>
        /// Sends one message; callers on several threads are serialized.
        /// </summary>
        public void Send(string message)
        {
            lock (_writeLock)
            {
                _writer.WriteLine(_ecdh == null ? message : Protect(message));
            }
        }

        /// <summary>
        /// Blocks for the next message; null once the other side has closed the channel.
        /// </summary>
        public string Receive()
        {
            string line;
            while ((line = _reader.ReadLine()) != null && line.Length == 0) { }
            if (line == null || _ecdh == null)
            {
                return line;
            }
            JsonObject envelope = JsonNode.Parse(line).AsObject();
            using Aes aes = Aes.Create();
            aes.Key = _key;
            return _utf8.GetString(aes.DecryptCbc(Convert.FromBase64String((string)envelope["data"]), Convert.FromBase64String((string)envelope["iv"])));
        }

        public void Dispose()
        {
            _reader?.Dispose();
            lock (_writeLock)
            {
                _writer?.Dispose();
            }
            _writePipe?.Dispose();
            _readPipe?.Dispose();
            _ecdh?.Dispose();
        }

        private void Attach(Stream input, Stream output)
        {
            _reader = new StreamReader(input, _utf8);
            _writer = new StreamWriter(output, _utf8) { AutoFlush = true };
        }

        private string Protect(string message)
        {
            using Aes aes = Aes.Create();
            aes.Key = _key;
            byte[] iv = RandomNumberGenerator.GetBytes(aes.BlockSize / 8);
            byte[] data = aes.EncryptCbc(_utf8.GetBytes(message), iv);
            return new JsonObject { ["data"] = Convert.ToBase64String(data), ["iv"] = Convert.ToBase64String(iv) }.ToJsonString();
        }
    }
}
