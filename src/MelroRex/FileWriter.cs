/*
 * Writes an integer as a single decimal text line, replacing any earlier content; IPCServer uses
 * it to publish its listening port.
 */
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Configuration.Install;

namespace MelroRex
{
    public class FileWriter
    {
        public static void WriteIntegerToFile(int number, string fileName)
        {
            // The target folder must already exist.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(number);
            }
        }
    }
}
