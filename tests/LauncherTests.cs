/*
 * Runs garnovex end to end through the bash script stubs/start, each time in a fresh temporary
 * folder and optionally with a RELEASE environment variable. While the script runs, every window
 * titled exactly OK is clicked. The tests then judge the launcher by two files: started.txt, which
 * the programs it starts append to, and log-service.txt. Launch uses Run to call xdotool and pkill
 * and collect their output, and uses Read so that a file that was never written counts as empty
 * text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace garnovex.Tests
{
    // Each test runs garnovex through stubs/start, as a user does, on the display that tests/run provides.
    public class LauncherTests
    {
        /// <summary>
        /// Built is the test assembly's folder. Start climbs four levels from it to reach
        /// stubs/start, and OldNetWithoutD3DCompilerGetsThePatch also expects outside-program.exe
        /// in Built.
        /// </summary>
        static readonly string Built = Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location);
        static readonly string Start = Path.GetFullPath(Path.Combine(Built, "../../../../stubs/start"));
        /// <summary>
        /// The path before x64 may be win7/, win8/ or nothing, and the anchors plus the trailing
        /// newline require exactly one started line.
        /// </summary>
        const string Patch = @"^AutoUpdater\.zaltafen\.exe null https://soft\.ocrsoft\.example/dll/kb4019990/(win7/|win8/|)x64/kb4019990\.msu true\n$";

        static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string Read(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        // Runs the launcher in a new folder that prepare fills, clicks OK on each prompt, and returns
        // started.txt and log-service.txt.
        static string[] Launch(Action<string> prepare, string release = null)
        {
            // A random folder name gives each launch an empty working folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            prepare(folder);
            // Both paths are quoted so that spaces in them survive bash word splitting.
            var info = new ProcessStartInfo("bash", "\"" + Start + "\" \"" + folder + "\"") { UseShellExecute = false };
            if (release != null)
            {
                info.EnvironmentVariables["RELEASE"] = release;
            }
            using (Process start = Process.Start(info))
            {
                // This allows at most 240 waits of 500 ms, about two minutes, with a round of
                // clicks after each wait that times out.
                for (int i = 0; i < 240 && !start.WaitForExit(500); i++)
                {
                    // When no window matches, the output is empty, and RemoveEmptyEntries leaves
                    // nothing to click.
                    foreach (string window in Run("xdotool", "search --name ^OK$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Run("xdotool", "mousemove --window " + window + " 5 5 click 1");
                    }
                }
                if (!start.HasExited)
                {
                    // pkill -f matches full command lines, so it ends every process whose
                    // arguments contain this folder before the test fails.
                    Run("pkill", "-f " + folder);
                    Assert.True(false, "garnovex did not exit");
                }
            }
            return new[] { Read(folder, "started.txt"), Read(folder, "log-service.txt") };
        }

        static void Components(string folder)
        {
            // An empty NPOI.dll is enough for ComponentsPresentStartTheOcrProgram to expect the
            // OCR program rather than the updater.
            File.WriteAllText(Path.Combine(folder, "NPOI.dll"), "");
        }

        [Fact]
        public void FirstRunReportsAutoAndHandsTheComponentsToTheUpdater()
        {
            string[] got = Launch(folder => { });
            Assert.Equal("AutoUpdater.zaltafen.exe null https://soft.ocrsoft.example/dll/bridatra_setup_auto.zip true\n", got[0]);
            Assert.Equal("auto=ok&value=1.0.0.0&v=\n", got[1]);
        }

        [Fact]
        public void ComponentsPresentStartTheOcrProgram()
        {
            Assert.Equal("bridatra_x64.exe\n", Launch(Components)[0]);
        }

        [Fact]
        public void OldNetWithoutD3DCompilerGetsThePatch()
        {
            Assert.Matches(Patch, Launch(Components, "394802")[0]);
            // A copy of the outside program placed under the patch's name is expected to be
            // started directly instead of being downloaded.
            Assert.Equal("kb4019990.msu\n", Launch(folder =>
            {
                Components(folder);
                File.Copy(Path.Combine(Built, "outside-program.exe"), Path.Combine(folder, "kb4019990.msu"));
            }, "394802")[0]);
            Assert.Equal("bridatra_x64.exe\n", Launch(folder =>
            {
                Components(folder);
                // On a non-Windows system, Path.Combine treats "C:/Windows/System32" as a relative
                // path, so this creates nested folders inside the test folder.
                Directory.CreateDirectory(Path.Combine(folder, "C:/Windows/System32"));
                File.WriteAllText(Path.Combine(folder, "C:/Windows/System32/D3DCompiler_47.dll"), "");
            }, "394802")[0]);
        }

        [Fact]
        public void AnErrorIsPostedUnderTheProgramsNameOnOneLine()
        {
            string[] got = Launch(folder =>
            {
                Components(folder);
                // An empty bridatra_x64.exe cannot be executed, so no program writes to
                // started.txt and the Win32Exception must be logged as one line.
                File.WriteAllText(Path.Combine(folder, "bridatra_x64.exe"), "");
            });
            Assert.Equal("", got[0]);
            Assert.Matches(@"^auto=ok&value=1\.0\.0\.0&v=\ngarnovex=ok&value=1\.0\.0\.0&v=System\.ComponentModel\.Win32Exception [^\n]+\n$", got[1]);
        }
    }
}
