/*
 * Reads the Apple Mobile Device Service executable, prints the port number stored in a fixed byte
 * sequence inside it, and overwrites that port when a new one is given as the first argument. The
 * whole file becomes a dash-separated hex string so a regular expression can find the sequence.
 * The match's character index is then turned back into a byte offset for the write. Each failure
 * prints a message and exits with its own code.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;

namespace AMDSPortPatch {
    class Program {
        /// <summary>
        /// Codes count up from 1, so 0 is left for a normal exit.
        /// </summary>
        private enum ExitCode {
            BinaryNotFound = 1,
            ReadError,
            NoMatch,
            InvalidPort,
            WriteError
        }

        static void Main(string[] args) {

            Regex regex = new Regex(@"89-45-F0-68-(\w{2})-(\w{2})-00-00-FF-15");
            string fn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Apple\Mobile Device Support\AppleMobileDeviceService.exe");

            if (!File.Exists(fn)) {
                // Checked only when the first location has no file.
                fn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Apple\Mobile Device Support\bin\AppleMobileDeviceService.exe");
                if (!File.Exists(fn)) {
                    Console.WriteLine("Unable to locate AppleMobileDeviceService.exe");
                    Environment.Exit((int)ExitCode.BinaryNotFound);
                }
            }

            string data = null;

            try {
                data = BitConverter.ToString(File.ReadAllBytes(fn));
            } catch {
                Console.WriteLine("Unable to read AppleMobileDeviceService.exe");
                Environment.Exit((int)ExitCode.ReadError);
            }

            var match = regex.Match(data);

            if (!match.Success) {
                Console.WriteLine("No match for search pattern");
                Environment.Exit((int)ExitCode.NoMatch);
            }

            // The two captured bytes are read in machine byte order: on a little-endian machine
            // "1F" and "3E" give 0x3E1F, which is 15903.
            ushort currentPort = BitConverter.ToUInt16(new byte[] { Convert.ToByte(match.Groups[1].Value, 16), Convert.ToByte(match.Groups[2].Value, 16) }, 0);
            Console.WriteLine("Apple Mobile Device Service listen port is: {0}", currentPort);

            if (args.Length > 0) {
                ushort newPort;
                if (!UInt16.TryParse(args[0], out newPort)) {
                    Console.WriteLine("Invalid port number");
                    Environment.Exit((int)ExitCode.InvalidPort);
                }

                Console.WriteLine("Patching...");
                FileStream fs = null;
                try {
                    fs = new FileStream(fn, FileMode.Open, FileAccess.Write);
                    // Each byte takes three characters ("XX-"), so index 30 maps to byte 10.
                    // Adding 4 skips 89 45 F0 68, giving byte 14, where the port starts.
                    fs.Seek(match.Index / 3 + 4, SeekOrigin.Begin);
                    // GetBytes uses the same byte order the port was read in.
                    fs.Write(BitConverter.GetBytes(newPort), 0, 2);
                    fs.Flush();
                } catch {
                    Console.WriteLine("Unable to write to AppleMobileDeviceService.exe - is it running?");
                    Environment.Exit((int)ExitCode.WriteError);
                } finally {
                    if (fs != null) fs.Close();
                }

                Console.WriteLine("Listen port changed to: {0}", newPort);
            }
        }
    }
}
