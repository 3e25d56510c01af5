/*
 * Runs the built service under mono-service in a fresh temporary folder and talks to it over TCP
 * in framed messages. The order is: the constructor makes Dir, then Start, which waits for the
 * event log to say the service is listening and reads the port it published. Connect follows, then
 * Send, Receive or Request, and finally Stop or Dispose. All instances share one port file, so the
 * assembly turns off parallel test runs to keep two hosts from using it at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelroRex.Tests
{
    // The built MelroRex.exe under mono-service, the service host, with its event log kept as files,
    // and a client that speaks to it as the Software Manager does.
    public class RunningService : IDisposable
    {
        /// <summary>
        /// Five folders above the test assembly's folder; the src, tests and stubs paths below are
        /// joined to it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The file the service writes its port number into. Every instance reads the same file.
        /// </summary>
        public static readonly string PortFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"NordeTia Software Manager\coninfo");
        private const uint magicMessageHeader = 0xf5b41e2du;

        /// <summary>
        /// A new GUID per instance keeps each run's inputs, lock file and event log apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "melrorex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Start from the port file; read by Connect and by tests after Stop.
        /// </summary>
        public int Port;
        private Process host;
        private NetworkStream stream;

        public RunningService()
        {
            Directory.CreateDirectory(Dir);
        }

        // Runs a command with the service's environment and fails the test when it fails.
        public void Run(string file, string arguments)
        {
            var process = Process.Start(WithEnvironment(file, arguments));
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " " + arguments + " exited with " + process.ExitCode);
        }

        public void Start()
        {
            // Deleted first so that the port read below cannot come from an earlier run's file.
            File.Delete(PortFile);
            string exe = Path.Combine(Root, "src/MelroRex/bin/Debug/net48/MelroRex.exe");
            // --no-daemon keeps the service in this process, so host tracks the service's
            // lifetime; the lock file lives in Dir.
            host = Process.Start(WithEnvironment("mono-service", "--no-daemon -l:" + Path.Combine(Dir, "lock") + " " + exe));
            WaitFor(() => EventLog().Contains("Waiting for a connection"));
            // Trim drops any newline written after the number.
            Port = int.Parse(File.ReadAllText(PortFile).Trim());
        }

        // Mono's certificate stores under Dir, the event log as files, and the SCM stand-in.
        private ProcessStartInfo WithEnvironment(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Dir;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "events");
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            return start;
        }

        public void Connect()
        {
            // The 30-second receive timeout turns a silent service into a failed read instead of a
            // test that never ends.
            var client = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 30000 };
            stream = client.GetStream();
        }

        // SIGTERM, as the service host is told to end the service; true when the host ended.
        public bool Stop()
        {
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            // True only if the host exits within 20 seconds of the signal.
            return host.WaitForExit(20000);
        }

        public string EventLog()
        {
            string events = Path.Combine(Dir, "events/NordeTia");
            if (!Directory.Exists(events))
                return "";
            // Returns an empty string until the service has made its log folder, so WaitFor keeps
            // polling. Otherwise it joins the text of every .log file there.
            return String.Join("\n", Directory.GetFiles(events, "*.log").Select(File.ReadAllText));
        }

        public void Send(string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            // A frame is the 4-byte header, then the 4-byte UTF-8 byte count (not the character
            // count), then the text, all in BitConverter's machine byte order; "ab" becomes 4 + 4
            // + 2 = 10 bytes.
            byte[] frame = BitConverter.GetBytes(magicMessageHeader).Concat(BitConverter.GetBytes(text.Length)).Concat(text).ToArray();
            stream.Write(frame, 0, frame.Length);
        }

        public string Receive()
        {
            // Bytes 0 to 3 must equal the header, and bytes 4 to 7 give the length of the text
            // that follows.
            byte[] head = ReadExactly(8);
            Assert.Equal(magicMessageHeader, BitConverter.ToUInt32(head, 0));
            return Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(head, 4)));
        }

        // Sends a request and gives its final reply, the first that is not a "9; " progress line.
        public string Request(string message)
        {
            Send(message);
            string reply;
            while ((reply = Receive()).StartsWith("9; ")) { }
            return reply;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked for, so the loop keeps reading until count is
            // reached. A return of 0 means the peer closed the connection, which fails the test.
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                Assert.True(n > 0, "the service closed the connection");
            }
            return data;
        }

        private void WaitFor(Func<bool> condition)
        {
            // Checks up to 300 times, 100 ms apart (about 30 seconds), and stops early if
            // mono-service has already exited.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Assert.False(host.HasExited, "mono-service ended before the service started");
                Thread.Sleep(100);
            }
            // The final check puts the whole event log into the failure message.
            Assert.True(condition(), "the service did not start:\n" + EventLog());
        }

        public void Dispose()
        {
            // stream is null when Connect never ran; the host is killed only if Stop has not
            // already ended it.
            stream?.Close();
            if (host != null && !host.HasExited)
                host.Kill();
            // The recursive delete removes the inputs, the lock file and the event log.
            Directory.Delete(Dir, true);
        }
    }
}
