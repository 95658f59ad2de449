/*
 * Runs the built program inside a detached tmux session on its own socket and lets tests type into
 * it and read its screen. The shell line echoes the exit code once the program ends.
 * remain-on-exit keeps the pane open, so that line stays readable. Every action is a separate tmux
 * call on the same socket.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GenerateHeightmap2.Tests
{
    // The built program, started as its users start it, inside a detached tmux session on a private socket.
    sealed class Terminal : IDisposable
    {
        private readonly string socket = "ghm-" + Guid.NewGuid().ToString("N");

        public Terminal()
        {
            // -f /dev/null skips any user tmux config, and the working directory is the test
            // output folder, where GenerateHeightMap.dll is run from.
            Tmux("-f", "/dev/null", "new-session", "-d", "-x", "200", "-y", "50", "-c", AppContext.BaseDirectory,
                "dotnet GenerateHeightMap.dll; echo \"[exit $?]\"", ";", "set-option", "remain-on-exit", "on");
        }

        /// <summary>
        /// -J joins wrapped lines and -S - starts from the top of the history, so earlier prompts
        /// stay countable.
        /// </summary>
        public string Screen => Tmux("capture-pane", "-p", "-J", "-S", "-");

        // Types a line and presses Enter.
        public void Type(string line)
        {
            // -l sends the text literally instead of as key names; an empty line sends only Enter.
            if (line.Length > 0) Tmux("send-keys", "-l", line);
            Tmux("send-keys", "Enter");
        }

        public void Press(string key) => Tmux("send-keys", "-l", key);

        // Waits until the text stands on the screen the given number of times.
        public void WaitFor(string text, int times = 1)
        {
            // Polls every 100 ms and gives up after 30 seconds, showing the screen in the
            // exception.
            for (var clock = Stopwatch.StartNew(); Count(Screen, text) < times; Thread.Sleep(100))
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException($"'{text}' x{times} did not come; the screen:\n{Screen}");
                }
            }
        }

        public static int Count(string screen, string text)
        {
            int count = 0;
            // Occurrences are counted without overlap, moving past each match.
            for (int at = screen.IndexOf(text, StringComparison.Ordinal); at >= 0; at = screen.IndexOf(text, at + text.Length, StringComparison.Ordinal)) count++;
            return count;
        }

        public void Dispose() => Tmux("kill-server");

        private string Tmux(params string[] args)
        {
            var start = new ProcessStartInfo("tmux") { RedirectStandardOutput = true };
            foreach (string arg in new[] { "-L", socket, "-u" }.Concat(args)) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Output is read to the end before waiting so a full pipe can't block tmux.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
