/*
 * Checks that PHP can be found through `where`, then waits until the clock reaches a whole minute
 * and starts a timer that runs `php.exe artisan schedule:run` every 60 seconds. The timer is kept
 * in a static field so it stays referenced while Main blocks on console input. Main reads lines
 * until "exit", then asks Y/n: Y returns from Main and N goes back to waiting for "exit". Each
 * tick reruns the command for as long as it exits with code 255.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace ScheduledTaskRunner {
    class Program {
        private static Timer timer;

        static void Main(string[] args) {
            if(!Program.ExistsOnPath("PHP.EXE")) {
                Console.WriteLine("Please make sure PHP is registered in your PATH variable.");
                Console.ReadKey();
                Environment.Exit(0);
            }

            Console.WriteLine("Waiting for the next minute to start the process. Please wait...");
            Boolean isStarted = false;

            while(!isStarted) {
                // Spins until the seconds read "00", so the first run lands at the start of a
                // minute.
                if(DateTime.Now.ToString("ss").Equals("00")) {
                    // Due time 0 runs the first tick at once, and the period repeats it every
                    // 60000 ms. Ticks run on thread-pool threads, so a run longer than a minute
                    // can overlap the next one.
                    timer = new Timer(new TimerCallback(TimerCallback), null, 0, 60000);
                    isStarted = true;
                    Console.WriteLine("Process started at {0}.", DateTime.Now.ToString("HH:mm:ss"));   
                }
            }

            while(true) {
                // The match is exact and case-sensitive, so "Exit" or " exit" are ignored.
                while(Console.ReadLine() != "exit") {
                    continue;
                }

                Char key;
                // Any key other than Y, y, N or n repeats the prompt.
                do {
                    Console.Write("Terminate batch process?: Y/n ");
                    key = Console.ReadKey().KeyChar;
                } while(key != 'Y' && key != 'y' && key != 'N' && key != 'n');

                if(key == 'Y' || key == 'y') {
                    Console.WriteLine("Batch process stopped.\n");
                    Console.Write("Press any key to continue...");
                    Console.ReadKey();
                    break;
                }
            }
        }

        /// <summary>
        /// Each pass starts a fresh process.
        /// </summary>
        private static void TimerCallback(Object o) {
            Process p;
            while(true) {
                Console.WriteLine("[{0}][INFO]: Running scheduled batch processes.", DateTime.Now.ToString("HH:mm:ss"));

                // Start the child process.
                p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                psi.FileName = "cmd.exe";
                // /C makes cmd exit after the command. Standard output goes to NUL and standard
                // error joins it, so the console shows nothing from PHP. The artisan path is
                // resolved against the current working directory.
                psi.Arguments = "/C php.exe artisan schedule:run 1>> NUL 2>&1";
                p.StartInfo = psi;
                p.ErrorDataReceived += Process_ErrorDataReceived;

                p.Start();
                p.WaitForExit();
                Console.WriteLine("[{0}][EXIT]: Exit Code: {1}", DateTime.Now.ToString("HH:mm:ss"), p.ExitCode);
                // Code 255 triggers an immediate rerun and any other code ends the loop. For
                // example, exit codes 255, 255, 0 give three runs in one tick.
                if(p.ExitCode != 255) break;
                Console.WriteLine("[{0}][FAILED]: Attempting to re-run failed execution.", DateTime.Now.ToString("HH:mm:ss"));
                Console.WriteLine("[{0}][INFO]: Attempting to re-run failed execution.", DateTime.Now.ToString("HH:mm:ss"));
            }
            p.Close();
        }

        /// <summary>
        /// Prints each error line with a timestamp.
        /// </summary>
        private static void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e) {
            Console.WriteLine("[{0}][FAILED]: {1}", DateTime.Now.ToString("HH:mm:ss"), e.Data);
            Console.WriteLine("[{0}][FAILED]: Attempting to re-run failed execution.", DateTime.Now.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// `where` exits with 0 when it finds at least one match. If `where` itself cannot start,
        /// the Win32Exception becomes a plain Exception.
        /// </summary>
        public static bool ExistsOnPath(string exeName) {
            try {
                using(var process = new Process()) {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = "where";
                    process.StartInfo.Arguments = exeName;
                    process.Start();
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch(System.ComponentModel.Win32Exception) {
                throw new Exception("'where' command is not on path");
            }
        }

        public static string GetFullPath(string exeName) {
            try {
                using(var process = new Process()) {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = "where";
                    process.StartInfo.Arguments = exeName;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    // Reads the whole output before WaitForExit.
                    string result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if(process.ExitCode != 0)
                        return null;
                    // Keeps only the first match when `where` lists several, one per line.
                    return result.Substring(0, result.IndexOf(Environment.NewLine));
                }
            }
            catch(System.ComponentModel.Win32Exception) {
                throw new Exception("'where' command is not on path");
            }
        }
    }
}
