/*
 * Starts Example.dll as a separate dotnet process with its own data folder under
 * WorldTest.DataDir, writes console lines to its standard input and keeps every line it prints.
 * Output is collected on a background callback into a locked list; a caller notes Count, sends a
 * command and calls WaitFor from that count to see only the reply. The constructor returns only
 * once the process has printed that its world started, and Dispose kills the process tree if it is
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>One game process of the example, for the tests that need more than one player: input lines in, printed lines kept.</summary>
    internal sealed class GameProcess : IDisposable
    {
        internal static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped so
            // another process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private readonly Process process;
        internal readonly string Data = Path.Combine(WorldTest.DataDir, "link-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> lines = new List<string>();

        internal GameProcess(string args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            // Runs through the dotnet host named by DOTNET_HOST_PATH when set, else through dotnet
            // on the PATH; the data folder is passed so each process keeps its own files.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                "\"" + dll + "\" " + args + " --data \"" + Data + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            process = Process.Start(start);
            // Output lines arrive on another thread, hence the lock; the null Data that ends the
            // stream is skipped.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitFor("[Host] world started", 0);
        }

        internal int Count { get { lock (lines) return lines.Count; } }

        private string Since(int from) { lock (lines) return string.Join("\n", lines.Skip(from)); }

        internal void Send(params string[] input)
        {
            foreach (string line in input) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>The output printed since line FROM, once it holds TEXT (fails after SECONDS with that output).</summary>
        internal string WaitFor(string text, int from, double seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Since(from).Contains(text))
            {
                // Fails on timeout, or as soon as the process has exited, showing all output since
                // start.
                Assert.True(clock.Elapsed.TotalSeconds < seconds && !process.HasExited, "no \"" + text + "\" in:\n" + Since(0));
                Thread.Sleep(50);
            }
            return Since(from);
        }

        /// <summary>Runs COMMAND again every half second until its output satisfies OK; returns the last output.</summary>
        internal string Until(string command, Func<string, bool> ok, double seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                int from = Count;
                Send(command, "!wait 0.5");
                string output = WaitFor("[Host] wait 0.5 s", from);
                // The last output is returned on timeout too, so the caller must check it.
                if (ok(output) || clock.Elapsed.TotalSeconds > seconds) return output;
            }
        }

        internal void Quit()
        {
            Send("!quit");
            Assert.True(process.WaitForExit(15000), "did not quit:\n" + Since(0));
        }

        public void Dispose()
        {
            // The process may exit between the check and Kill, which then throws
            // InvalidOperationException; Kill(true) also ends its child processes.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
