/*
 * Shared helpers for integration tests that drive external programs. Run executes a command to
 * completion and asserts success, while Start and StartIn launch long-lived processes through a
 * shell that sends both output streams to a log file, which ReadShared can read while it is still
 * being written. WaitFor polls a check such as Listening until a deadline. MakePki produces
 * certificate files that StartClient passes to openvpn, and Stop ends processes afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalveza.Tests
{
    internal static class Support
    {
        /// <summary>
        /// Runs a program to its end and returns its standard output; fails on a non-zero exit.
        /// </summary>
        public static string Run(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            args.ToList().ForEach(psi.ArgumentList.Add);
            using var process = Process.Start(psi);
            // Standard error is drained asynchronously while standard output is read, so a child
            // that fills one pipe cannot stall waiting on the other; the error text appears only
            // in the failure message.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, $"{file} {string.Join(" ", args)}: {error.Result}");
            return output;
        }

        /// <summary>
        /// Starts a program whose output (both streams) is collected into a file.
        /// </summary>
        public static Process Start(string file, string log, params string[] args) => StartIn(null, file, log, args);

        public static Process StartIn(string workingDirectory, string file, string log, params string[] args)
        {
            var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardInput = true, WorkingDirectory = workingDirectory ?? "" };
            psi.ArgumentList.Add("-c");
            // The shell execs the file as $0 with the remaining arguments as "$@", so the returned
            // process becomes the program itself, writing both streams to the path held in the LOG
            // variable.
            psi.ArgumentList.Add("exec \"$0\" \"$@\" >\"$LOG\" 2>&1");
            psi.ArgumentList.Add(file);
            args.ToList().ForEach(psi.ArgumentList.Add);
            psi.Environment["LOG"] = log;
            return Process.Start(psi);
        }

        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is tested before the deadline, so a condition that is already true
                // passes even with zero seconds.
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }

        public static bool Listening(int port)
        {
            try
            {
                // Only a successful TCP connect to loopback counts as listening; a refused
                // connection throws SocketException and yields false.
                using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public static string ReadShared(string path) =>
            File.Exists(path) ? new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd() : "";

        /// <summary>
        /// A CA, and a server and a client certificate signed by it, made with OpenSSL.
        /// </summary>
        public static string MakePki()
        {
            var dir = Directory.CreateTempSubdirectory("pki").FullName;
            string P(string name) => Path.Combine(dir, name);
            // The CA is self-signed (-x509) with an unencrypted key (-nodes).
            Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", P("ca.key"), "-out", P("ca.crt"), "-subj", "/CN=Test CA", "-days", "2");
            foreach (var name in new[] { "server", "client" })
            {
                Run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", P(name + ".key"), "-out", P(name + ".csr"), "-subj", "/CN=" + name);
                // Each leaf is signed by the CA; -CAcreateserial writes a serial file next to
                // ca.crt when none exists.
                Run("openssl", "x509", "-req", "-in", P(name + ".csr"), "-CA", P("ca.crt"), "-CAkey", P("ca.key"), "-CAcreateserial", "-out", P(name + ".crt"), "-days", "2");
            }
            return dir;
        }

        /// <summary>
        /// Starts a real OpenVPN client (no tunnel device) against a server on this machine.
        /// </summary>
        public static Process StartClient(int port, string ca, string cert, string key, string username, string password, string log)
        {
            var credentials = Path.GetTempFileName();
            // The credentials file holds the username on the first line and the password on the
            // second.
            File.WriteAllText(credentials, username + "\n" + password + "\n");
            return Start("openvpn", log, "--client", "--dev", "null", "--proto", "udp", "--remote", "127.0.0.1", port.ToString(), "--ca", ca, "--cert", cert,
                "--key", key, "--auth-user-pass", credentials, "--ping", "2", "--verb", "3", "--ifconfig-noexec", "--route-noexec", "--connect-retry-max", "1");
        }

        public static void Stop(Process process)
        {
            if (process != null && !process.HasExited)
            {
                // Kill(true) ends the whole process tree, and the wait makes sure it has exited
                // before the caller continues.
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}
