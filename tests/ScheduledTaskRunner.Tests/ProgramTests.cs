/*
 * Tests the program end to end by running its built assembly under `script`, which gives it a
 * pseudo-terminal while its output is still captured. Each Terminal gets a temporary working
 * folder holding an artisan file and a PATH that starts with a given folder. A background thread
 * copies every output character into a locked buffer, and the tests poll that buffer with regexes,
 * type keys into stdin and check the exit code. WhereTests calls Program's path lookup directly
 * and changes this process's own PATH, so its collection does not run in parallel with other
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ScheduledTaskRunner.Tests {
    // The Release build, started as a user does in a terminal, with frequent GCs, in a new folder that holds an artisan.
    class Terminal : IDisposable {
        /// <summary>
        /// Resolved five folders above the test binaries' output folder, so it depends on that
        /// build layout.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        public static readonly string Artisan = File.ReadAllText(Path.Combine(Stubs, "artisan"));
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder();

        public Terminal(string pathFolder, string artisan) {
            File.WriteAllText(Path.Combine(Folder, "artisan"), artisan);
            // -q suppresses script's banner, -f flushes after each write, -e passes on the child's
            // exit code (which ExitsWithZero relies on), -c runs the command, and /dev/null
            // discards the typescript.
            var psi = new ProcessStartInfo("script", $"-qfec \"dotnet {typeof(Program).Assembly.Location}\" /dev/null");
            psi.WorkingDirectory = Folder;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            // Prepended, so tools in pathFolder are found before any of the same name later on
            // PATH.
            psi.Environment["PATH"] = pathFolder + ":" + psi.Environment["PATH"];
            // A gen0 budget of 0x10000 bytes (64 KiB) forces collections very often.
            psi.Environment["DOTNET_GCgen0size"] = "0x10000";
            Process = Process.Start(psi);
            // Reading one char at a time makes prompts without a trailing newline visible at once;
            // Read returns -1 at end of stream, which ends the thread.
            new Thread(() => {
                int c;
                while((c = Process.StandardOutput.Read()) >= 0) lock(output) output.Append((char)c);
            }).Start();
        }

        public string Output { get { lock(output) return output.ToString(); } }

        /// <summary>
        /// Matches against all output so far, so text from earlier steps still counts; it polls
        /// every 100 ms and fails after two minutes, showing the output.
        /// </summary>
        public void WaitFor(string pattern) {
            var end = DateTime.Now.AddMinutes(2);
            while(!Regex.IsMatch(Output, pattern)) {
                Assert.True(DateTime.Now < end, $"no /{pattern}/ in:\n{Output}");
                Thread.Sleep(100);
            }
        }

        public void Type(string keys) {
            Process.StandardInput.Write(keys);
            Process.StandardInput.Flush();
        }

        public void ExitsWithZero() {
            Assert.True(Process.WaitForExit(120000), Output);
            Assert.Equal(0, Process.ExitCode);
        }

        public void Dispose() {
            // Kills the whole tree, so the dotnet child started by script is stopped too.
            if(!Process.HasExited) Process.Kill(true);
        }
    }

    public class StartTests {
        [Fact]
        public void WithoutPhpOnPathAsksForItAndWaitsForAKey() {
            var bin = Directory.CreateTempSubdirectory().FullName;
            // The folder holds only the where stub, so no php is supplied through the prepended
            // folder.
            File.CreateSymbolicLink(Path.Combine(bin, "where"), Path.Combine(Terminal.Stubs, "where"));
            using(var t = new Terminal(bin, Terminal.Artisan)) {
                t.WaitFor("Please make sure PHP is registered in your PATH variable\\.");
                // Still running after one second shows the program is waiting for a key.
                Assert.False(t.Process.WaitForExit(1000));
                t.Type("x");
                t.ExitsWithZero();
            }
        }
    }

    public class RunTests {
        [Fact]
        public void RunsArtisanScheduleAtTheFullMinute() {
            using(var t = new Terminal(Terminal.Stubs, Terminal.Artisan)) {
                t.WaitFor(@"Process started at \d\d:\d\d:00\.\s+\[\d\d:\d\d:00\]\[INFO\]: Running scheduled batch processes\.\s+\[[\d:]+\]\[EXIT\]: Exit Code: 0");
                // Floods stdin with 10000 lines before waiting for the next run.
                t.Type(string.Concat(Enumerable.Repeat("x\n", 10000)));
                // Requires two runs at a full minute, so a later run has to happen after the
                // flood.
                t.WaitFor(@"(:00\]\[INFO\][\s\S]*){2}");
                Assert.Contains("schedule:run", File.ReadAllText(Path.Combine(t.Folder, "schedule.log")));
            }
        }
    }

    public class RerunTests {
        [Fact]
        public void RunsAgainARunThatEndedWith255() {
            // The first run creates 'failed' and then hits a fatal error from an undefined
            // function (PHP exit code 255); the rerun finds the file and exits 0.
            using(var t = new Terminal(Terminal.Stubs, "<?php if(!file_exists('failed')) { touch('failed'); undefined(); }")) {
                t.WaitFor(@"Exit Code: 255\s+\S+\[FAILED\]: Attempting to re-run failed execution\.[\s\S]*Exit Code: 0");
            }
        }
    }

    public class ExitTests {
        [Fact]
        public void ExitAsksBeforeStopping() {
            using(var t = new Terminal(Terminal.Stubs, Terminal.Artisan)) {
                t.WaitFor("Process started");
                t.Type("exit\n");
                t.WaitFor("Terminate batch process\\?: Y/n ");
                t.Type("n");
                Thread.Sleep(1000);
                Assert.False(t.Process.HasExited);
                // Answering n gave no second prompt.
                Assert.Single(Regex.Matches(t.Output, "Terminate"));
                t.Type("exit\n");
                // Two Y/n are needed because the first prompt is still in the output.
                t.WaitFor("Y/n [\\s\\S]*Y/n ");
                t.Type("y");
                t.WaitFor("Batch process stopped\\.\\s+Press any key to continue\\.\\.\\.");
                t.Type("x");
                t.ExitsWithZero();
            }
        }
    }

    [CollectionDefinition("PATH", DisableParallelization = true)]
    public class PathCollection { }

    [Collection("PATH")]
    public class WhereTests {
        [Fact]
        public void FindsWhatWhereFinds() {
            var path = Environment.GetEnvironmentVariable("PATH");
            try {
                Environment.SetEnvironmentVariable("PATH", Terminal.Stubs + ":" + path);
                // Looked up in upper case although the stub is named php.exe.
                Assert.True(Program.ExistsOnPath("PHP.EXE"));
                Assert.Equal(Path.Combine(Terminal.Stubs, "php.exe"), Program.GetFullPath("php.exe"));
                Assert.False(Program.ExistsOnPath("nothing.exe"));
                Assert.Null(Program.GetFullPath("nothing.exe"));
                // With an empty PATH, where itself cannot be found.
                Environment.SetEnvironmentVariable("PATH", "");
                Assert.Equal("'where' command is not on path", Assert.Throws<Exception>(() => Program.ExistsOnPath("PHP.EXE")).Message);
            }
            finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
