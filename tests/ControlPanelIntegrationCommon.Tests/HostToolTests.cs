using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace ControlPanelIntegrationCommon.Tests
{
    /// <summary>
    /// Netsh (on the stubs/netsh stand-in), Shell, the service package and version helpers and the
    /// backup directory lookup, on files and registry keys the tests make and remove.
    /// </summary>
    public class HostToolTests : IDisposable
    {
        private const string netshPath = @"C:\Windows\System32\netsh.exe";
        // Mono looks for the literal file name in the working folder, then runs the path with its
        // backslashes turned into slashes; so the stand-in stands under both names.
        private static readonly string netshFolder = Path.Combine("C:", "Windows", "System32");
        /// <summary>
        /// A fresh folder per test instance, named by a new GUID so runs never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public HostToolTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sets the execute bit with chmod and waits for it to finish, so the file can be launched
        /// at once; this needs chmod on the PATH.
        /// </summary>
        private static void makeExecutable(string path)
        {
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        /// <summary>
        /// Writes a /bin/sh script into the test folder: a shebang line, the body, then a newline.
        /// It makes the script executable and returns its full path. Callers give it names such as
        /// package.exe, so the code under test launches it as it would a Windows executable.
        /// </summary>
        private string writeScript(string name, string body)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            makeExecutable(path);
            return path;
        }

        private static void useNetshStandIn()
        {
            File.Copy("netsh", netshPath, true);
            Directory.CreateDirectory(netshFolder);
            File.Copy("netsh", Path.Combine(netshFolder, "netsh.exe"), true);
            makeExecutable(Path.Combine(netshFolder, "netsh.exe"));
            File.Delete(Path.Combine(netshFolder, "netsh.state"));
        }

        [Fact]
        public void NetshSslCertAddsFindsAndDeletesABinding()
        {
            useNetshStandIn();
            // Port 2086 on all addresses. The same endpoint is added twice below to check how a
            // duplicate is handled.
            var endPoint = new IPEndPoint(IPAddress.Any, 2086);
            // A certificate built from inline bytes, so the test needs no certificate store or
            // file.
            var certificate = new X509Certificate2(Convert.FromBase64String("MIICCDCCAXGgAwIBAgIUXT73gcAx6zHbklwoj1PKg3/8VgIwDQYJKoZIhvcNAQELBQAwFTETMBEGA1UEAwwKbmV0c2gtdGVzdDAgFw0yNjEyMTQwODQ1MzlaGA8yMTI2MTEyMDA4NDUzOVowFTETMBEGA1UEAwwKbmV0c2gtdGVzdDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAphV+HpQIVaJX/pxViSx45/nbzcmIerBivGghTuzuJfr7s9B2yLopBDRlBNPbST0amy9PnkK1L8/Za3aclLVVHEw0C9B5ZgpHGz3UM7CiFAKW0WviVsZqeLU+NNGwJToik/LMDaL98LMVsCKnVp7q2IEtssHNVDsyQU6vIWkoFlkCAwEAAaNTMFEwHQYDVR0OBBYEFIOjy/F3WsfNVLENbNQKV21tckdsMB8GA1UdIwQYMBaAFIOjy/F3WsfNVLENbNQKV21tckdsMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAJ0IXl5yur7a5uc1vgAllm2g95fwk0ZNAMdtt1AepAp0ph6w3SnVKT5iMRz4/yF7/0P6uUcmstLqIZX5ql2ZZyyhM09H401CtIcjOQA7wg41DcrPG32/xNLY4KV4zzOn8l5HFVEtro8Ob8Cjd/Igt6tS8myHky/W3ljicAt1zfy4="));
            var appId = Guid.NewGuid();

            Netsh.Http.SslCert.Add(endPoint, certificate, appId);
            // Exists with three arguments matches the endpoint, certificate and app id together,
            // so a new random app id is not found. The endpoint-only overload finds the binding
            // whatever it holds.
            Assert.True(Netsh.Http.SslCert.Exists(endPoint, certificate, appId));
            Assert.False(Netsh.Http.SslCert.Exists(endPoint, certificate, Guid.NewGuid()));
            Assert.True(Netsh.Http.SslCert.Exists(endPoint));
            Assert.Throws<NetshException>(() => Netsh.Http.SslCert.Add(endPoint, certificate, appId));

            // Delete reports whether a binding was removed: true the first time, false once the
            // endpoint is free, with no exception.
            Assert.True(Netsh.Http.SslCert.Delete(endPoint));
            Assert.False(Netsh.Http.SslCert.Exists(endPoint));
            Assert.False(Netsh.Http.SslCert.Delete(endPoint));
        }

        [Fact]
        public void NetshInterfaceIpAddThrowsOnAnyOutput()
        {
            useNetshStandIn();
            Netsh.Interface.IP.Add("Ethernet 2", "10.0.0.5", "255.255.255.0");
            var exception = Assert.Throws<NetshException>(() => Netsh.Interface.IP.Add("Ethernet 2", "10.0.0.5", "255.255.255.0"));
            Assert.Contains("The object already exists.", exception.Message);
        }

        [Fact]
        public void ShellExecReturnsOutputAndThrowsWhenAnythingReachesStandardError()
        {
            // Exec returns standard output exactly as written, trailing newline included.
            Assert.Equal("out\n", Shell.Exec("/bin/sh", "-c \"echo out\""));

            // The shell exits with code zero here, yet text on standard error still makes Exec
            // throw. The exception carries the executable, the arguments and both streams as
            // captured.
            var exception = Assert.Throws<ShellException>(() => Shell.Exec("/bin/sh", "-c \"echo out; echo err >&2\""));
            Assert.Equal(new[] { "/bin/sh", "-c \"echo out; echo err >&2\"", "out\n", "err\n" },
                new[] { exception.Executable, exception.Args, exception.StandardOutput, exception.StandardError });
        }

        [Fact]
        public void ShellExecReturnsTheExitCodeWritesStdinAndTimesOut()
        {
            // This overload returns the exit code instead of throwing on a nonzero one.
            Assert.Equal(3, Shell.ShellExec("/bin/sh", "-c \"exit 3\""));

            // cat reads to the end of its input, so it ends only once standard input is closed.
            Assert.Equal(4, Shell.ShellExec("/bin/sh", "-c \"cat; exit 4\"", "hello", out var stdout, out var stderr, TimeSpan.FromSeconds(10)));
            // The stdin text comes back as hello followed by a newline, so the input is written
            // with a line end before the stream is closed.
            Assert.Equal("hello\n", stdout);

            // Every overload that takes a timeout throws TimeoutException when the process
            // outlives it. Ten seconds of sleep against half a second keeps the outcome clear of
            // timing noise. The third form also writes an empty stdin string.
            Assert.Throws<TimeoutException>(() => Shell.ShellExec("/bin/sh", "-c \"sleep 10\"", TimeSpan.FromMilliseconds(500)));
            Assert.Throws<TimeoutException>(() => Shell.ShellExec("/bin/sh", "-c \"sleep 10\"", out stdout, out stderr, TimeSpan.FromMilliseconds(500)));
            Assert.Throws<TimeoutException>(() => Shell.ShellExec("/bin/sh", "-c \"sleep 10\"", "", out stdout, out stderr, TimeSpan.FromMilliseconds(500)));
        }

        [Fact]
        public void GetVersionReadsTheServiceImagePathFromTheRegistry()
        {
            // A random name ensures no such service key exists, so the first call must report the
            // service as not found.
            var serviceName = "Test" + Guid.NewGuid().ToString("N");
            var keyName = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
            Assert.Throws<ServiceNotFoundException>(() => ServiceManager.GetVersion(serviceName));

            // Any assembly with a known version can serve as the service image. The path is
            // written in quotes, so GetVersion must strip them before reading the file.
            var assembly = typeof(Common.Encryption).Assembly;
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
                key.SetValue("ImagePath", $"\"{assembly.Location}\"");
            try
            {
                // The result must equal the assembly version of the file named by ImagePath.
                Assert.Equal(assembly.GetName().Version.ToString(), ServiceManager.GetVersion(serviceName));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(keyName); }
        }

        [Fact]
        public void GetBackupDirectoryTakesTheInstallFolderFromTheCdpImagePath()
        {
            const string keyName = @"SYSTEM\CurrentControlSet\Services\cdp";
            // With no cdp service key present, the lookup returns an empty string rather than
            // throwing; this relies on the host having no such key.
            Assert.Equal("", BackupWatcher.GetBackupDirectory());

            // The ImagePath quotes the executable and carries trailing arguments. The expected
            // result is the folder above the bin folder that holds cdp.exe, with the arguments
            // ignored.
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
                key.SetValue("ImagePath", @"""D:\Program Files\Server Backup\bin\cdp.exe"" -c ""D:\ProgramData\Server Backup""");
            try
            {
                Assert.Equal(@"D:\Program Files\Server Backup", BackupWatcher.GetBackupDirectory());
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(keyName); }
        }

        [Fact]
        public void DownloadPackageAndExtractUpdatePackageWriteThePackageFiles()
        {
            // A zip with a single config entry stands in for an update package.
            var zipPath = Path.Combine(folder, "update.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("service.exe.config").Open()))
                writer.Write("<configuration />");

            // A file URI lets DownloadPackage read from disk. The saved copy must end in .exe and
            // match the zip byte for byte; the finally block deletes it.
            var downloaded = ServiceManager.DownloadPackage(new Uri(zipPath).AbsoluteUri);
            try
            {
                Assert.EndsWith(".exe", downloaded);
                Assert.Equal(File.ReadAllBytes(zipPath), File.ReadAllBytes(downloaded));

                var destination = Directory.CreateDirectory(Path.Combine(folder, "service")).FullName;
                // Unpacks the downloaded package into an existing, empty folder; the config entry
                // must come out with its text unchanged.
                ServiceManager.ExtractUpdatePackage(downloaded, destination);
                Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(destination, "service.exe.config")));
            }
            finally { File.Delete(downloaded); }
        }

        [Fact]
        public void InstallSfxPackageReplacesTheFolderAndKeepsConfigurationAndLogs()
        {
            // Builds an installed folder holding Application.dat, a Logs folder with a log, and an
            // old binary. After the install, only the first two should remain beside the package's
            // new file.
            var destination = Path.Combine(folder, "service");
            Directory.CreateDirectory(Path.Combine(destination, "Logs"));
            File.WriteAllText(Path.Combine(destination, "Application.dat"), "configuration");
            File.WriteAllText(Path.Combine(destination, "Logs", "service.log"), "log");
            File.WriteAllText(Path.Combine(destination, "old.dll"), "old");
            // The fake package exits 9 unless its first argument is -y. It then strips the -o
            // prefix from its second argument to find the output folder and writes service.exe
            // there.
            var package = writeScript("package.exe", "[ \"$1\" = -y ] || exit 9\nout=\"${2#-o}\"\necho new > \"$out/service.exe\"");

            ServiceManager.InstallSfxPackage(package, destination);

            // old.dll is gone, so the folder was replaced rather than merged; Application.dat and
            // the log were carried over from the old folder.
            Assert.Equal(new[] { "Application.dat", "service.exe" }, Directory.GetFiles(destination).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("configuration", File.ReadAllText(Path.Combine(destination, "Application.dat")));
            Assert.Equal("log", File.ReadAllText(Path.Combine(destination, "Logs", "service.log")));
            // After a successful install no folder with the -backup suffix remains.
            Assert.False(Directory.Exists(destination + "-backup"));
        }

        [Fact]
        public void InstallSfxPackageRestoresTheFolderWhenThePackageFails()
        {
            var destination = Path.Combine(folder, "service");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "old.dll"), "old");
            // This package writes a partial file into its output folder and then exits 2, so the
            // install must fail and undo its work.
            var package = writeScript("package.exe", "echo partial > \"${2#-o}/half.dll\"\nexit 2");

            // Throws matches the exact type, so the failure must be a plain Exception and not a
            // subclass.
            var exception = Assert.Throws<Exception>(() => ServiceManager.InstallSfxPackage(package, destination));

            Assert.Contains("Exit code: [2]", exception.Message);
            // Only old.dll is left: the partial half.dll is gone and the earlier contents are back
            // in place.
            Assert.Equal(new[] { "old.dll" }, Directory.GetFiles(destination).Select(Path.GetFileName));
            Assert.False(Directory.Exists(destination + "-backup"));
        }
    }
}
