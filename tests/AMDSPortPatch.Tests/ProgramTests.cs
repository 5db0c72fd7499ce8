/*
 * Runs the built tool as a child dotnet process against a small synthetic service binary, then
 * checks its exit code, printed text and the file bytes left behind. Run returns the folder it
 * used, so a test can inspect the file or run the tool again on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AMDSPortPatch.Tests {
    public class ProgramTests {
        const string Name = @"Apple\Mobile Device Support\AppleMobileDeviceService.exe";
        const string BinName = @"Apple\Mobile Device Support\bin\AppleMobileDeviceService.exe";

        // push 27015 (87 69) between the bytes the tool searches for, with a byte on each side.
        static readonly byte[] Service = { 0x4D, 0x89, 0x45, 0xF0, 0x68, 0x87, 0x69, 0x00, 0x00, 0xFF, 0x15, 0x90 };

        // Writes content under name in a fresh folder (none when content is null) and runs the
        // built program there as a child process.
        static (int Code, string Output, string Dir) Run(string name, byte[] content, string dir = null, params string[] args) {
            // A null dir gives each run its own temp folder; passing an earlier run's folder back
            // lets a later run read the file that run changed.
            dir ??= Directory.CreateTempSubdirectory().FullName;
            if (content != null) File.WriteAllBytes(Path.Combine(dir, name), content);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AMDSPortPatch.dll"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, dir);
        }

        [Fact]
        public void ReportPrintsPortAndLeavesFile() {
            var run = Run(Name, Service);
            Assert.Equal(0, run.Code);
            Assert.Contains("Apple Mobile Device Service listen port is: 27015", run.Output);
            Assert.Equal(Service, File.ReadAllBytes(Path.Combine(run.Dir, Name)));
        }

        [Fact]
        public void PatchWritesOnlyThePortBytes() {
            var run = Run(Name, Service, null, "27016");
            Assert.Equal(0, run.Code);
            Assert.Contains("Listen port changed to: 27016", run.Output);
            byte[] expected = (byte[])Service.Clone();
            // 27016 differs from 27015 only in the low byte, stored first at index 5, so no other
            // byte may change.
            expected[5] = 0x88;
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(run.Dir, Name)));
            // Running again with no content and no arguments reports the port now stored in the
            // file.
            Assert.Contains("listen port is: 27016", Run(Name, null, run.Dir).Output);
        }

        [Fact]
        public void InvalidPortExits4AndLeavesFile() {
            // 70000 is above 65535, the largest value two bytes can hold, so it must be rejected
            // before any write.
            var run = Run(Name, Service, null, "70000");
            Assert.Equal(4, run.Code);
            Assert.Equal(Service, File.ReadAllBytes(Path.Combine(run.Dir, Name)));
        }

        [Fact]
        public void MissingBinaryExits1() {
            Assert.Equal(1, Run(Name, null).Code);
        }

        [Fact]
        public void FileWithoutPatternExits3() {
            // These four bytes lack the searched sequence, so no port can be found.
            Assert.Equal(3, Run(Name, new byte[] { 0x4D, 0x5A, 0x90, 0x00 }).Code);
        }

        [Fact]
        public void FindsBinaryInBinFolder() {
            // The binary sits one folder deeper, under bin, with nothing at the plain path.
            var run = Run(BinName, Service);
            Assert.Equal(0, run.Code);
            Assert.Contains("listen port is: 27015", run.Output);
        }
    }
}
