/*
 * Runs a loopback TCP server that talks to one client at a time using length-prefixed UTF-8 text
 * frames. run finds a free port in the dynamic range, writes it to a file under the common
 * application data folder so a client can find it, and then blocks while accepting connections.
 * MelroRex runs it on a separate thread. Each decoded frame goes to OnMessageReceived on that
 * thread, and replies go out through SendMessage on the stream of the latest client. stop closes
 * the listener from another thread, which makes run's blocking accept fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Configuration.Install;

namespace MelroRex
{
    public class IPCServer
    {
        /// <summary>
        /// Serializes creating and starting the listener in run with stopping it in stop, because
        /// the two are called from different threads.
        /// </summary>
        private readonly object serverLock = new object();

        private EventLog log;
        private TcpListener server;
        /// <summary>
        /// This is the stream of the current client. It is set on each accept, so SendMessage
        /// always writes to the latest connection. It stays null until the first client connects,
        /// and until then SendMessage only logs a warning.
        /// </summary>
        private NetworkStream stream;
        private IPAddress localAddr = IPAddress.Parse("127.0.0.1");

        private string portFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private string portFileName = @"NordeTia Software Manager\coninfo";

        private const uint magicMessageHeader = 0xf5b41e2du;
        /// <summary>
        /// Holds the header constant in BitConverter byte order, copied into the first four bytes
        /// of every outgoing frame.
        /// </summary>
        private byte[] magicMessageHeaderBytes;

        /// <summary>
        /// Both handlers run synchronously on the thread that runs run, so the next frame is not
        /// read until the handler returns. Either handler may be left null.
        /// </summary>
        public MessageReceivedHandler OnMessageReceived;
        public ClientConnectedHandler OnClientConnected;
        public delegate void MessageReceivedHandler(string message);
        public delegate void ClientConnectedHandler();

        public IPCServer(EventLog logger)
        {
            log = logger;
            magicMessageHeaderBytes = BitConverter.GetBytes(magicMessageHeader);
        }

        /// <summary>
        /// Tries ports from start to end inclusive by briefly starting and stopping a loopback
        /// listener. It returns the first port that starts, or 0 if none does.
        /// </summary>
        public static int GetFreePort(int start, int end)
        {
            int port = 0;
            for (int i = start; i <= end; i++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, i);
                try
                {
                    listener.Start();
                    listener.Stop();
                    port = i;
                }
                catch (SocketException)
                {
                    continue;
                }
                // Reached only after a successful Start, so the search ends at the first free
                // port.
                break;
            }
            return port;
        }

        public void SendMessage(String message)
        {
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            // A frame is a 4-byte header, a 4-byte payload length, then the UTF-8 bytes. For "abc"
            // the array is 11 bytes, with 3 stored at offsets 4 to 7.
            byte[] data = new byte[messageBytes.Length + 8];
            Array.Copy(magicMessageHeaderBytes, 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(messageBytes.Length), 0, data, 4, 4);
            Array.Copy(messageBytes, 0, data, 8, messageBytes.Length);
            try
            {
                stream.Write(data, 0, data.Length);

                log.WriteEntry("Sent: " + message);
            }
            catch (Exception err)
            {
                log.WriteEntry("Could not send message. Exception: " + err.ToString(), EventLogEntryType.Warning);
            }
        }
        /// <summary>
        /// Stopping the listener makes the blocking accept in run fail, and run's finally block
        /// then logs the stop.
        /// </summary>
        public void stop()
        {
            lock (serverLock)
            {
                server.Stop();
            }
        }
        public void run()
        {
            try
            {
                // Searches the dynamic port range, 49152 to 65535.
                int port = GetFreePort(49152, 65535);
                string portFile = Path.Combine(portFilePath, portFileName);
                log.WriteEntry("portfile: " + portFile);
                // The port file is written before the listener starts and is rewritten on every
                // run. Clients read it to learn where to connect.
                FileWriter.WriteIntegerToFile(port, portFile);
                lock (serverLock)
                {
                    server = new TcpListener(localAddr, port);
                    // Start listening for client requests.
                    server.Start();
                }

                // Buffer to store the response bytes.
                byte[] bytes = new byte[512];

                // Serves one client at a time: it returns to accept only after the current
                // client's stream reports end of data.
                while (true)
                {
                    // Perform a blocking call to accept requests.
                    // You could also use server.AcceptSocket() here.
                    log.WriteEntry("Waiting for a connection... ");
                    TcpClient client = server.AcceptTcpClient();
                    log.WriteEntry("Connected to software manager", EventLogEntryType.Information, 3);

                    // Get a stream object for reading and writing
                    stream = client.GetStream();
                    // Fires after stream is set, so a handler can reply straight away through
                    // SendMessage.
                    OnClientConnected?.Invoke();

                    // Loop to receive all the data sent by the client.
                    int i;
                    // Each read is treated as the start of a new frame. A read that returns 0
                    // means the client has closed, and control goes back to accept.
                    while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        // Reads of 8 bytes or fewer are dropped without a log entry.
                        if (i > 8)
                        {
                            uint header = BitConverter.ToUInt32(bytes, 0);
                            uint messageSize = BitConverter.ToUInt32(bytes, 4);
                            if (header == magicMessageHeader)
                            {
                                // a message longer than one read: take the rest of it before decoding
                                if (bytes.Length < messageSize + 8)
                                {
                                    // Grows the buffer to hold the whole frame. For example, a
                                    // 600-byte payload needs 608 bytes. The larger buffer is kept
                                    // for later reads.
                                    Array.Resize(ref bytes, (int)messageSize + 8);
                                }
                                int read;
                                // Reads after the bytes already received until the header, length
                                // and payload are all present, or until the client closes the
                                // stream.
                                while (i < messageSize + 8 && (read = stream.Read(bytes, i, (int)messageSize + 8 - i)) != 0)
                                {
                                    i += read;
                                }
                                // Decodes exactly messageSize bytes after the 8-byte prefix. Any
                                // further bytes that arrived in the same first read are ignored.
                                string message = System.Text.Encoding.UTF8.GetString(bytes, 8, (int)messageSize);
                                
                                log.WriteEntry("Received message: " + message);
                                // Invoke the message handler if it's been set and the message is valid
                                OnMessageReceived?.Invoke(message);
                            }
                            else
                            {
                                // A frame with an unknown header is logged with its raw numbers
                                // and skipped, and the connection stays open.
                                log.WriteEntry("Could not interpret incoming data... header:" + header + ", num bytes: " + i + ", messageSize: " + messageSize, EventLogEntryType.Error);
                            }
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                log.WriteEntry("SocketException: " + e.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // Stop listening for new clients.
                server.Stop();
                // Runs on every exit from run, including after stop closes the listener.
                log.WriteEntry("Server stopped", EventLogEntryType.Warning, 2);
            }
        }
    }
}
