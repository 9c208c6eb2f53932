/*
 * Runs the player program in its scripted screenshot mode as a child process and waits for the
 * series to finish. It then checks the exit code, the load results written to shots.log and the
 * PNG files in the output folder. The folder name includes this process's id, so separate test
 * processes write to separate folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The game's own scripted series, run by the player program as the README starts it.</summary>
    public class ScriptedRunTests
    {
        [Fact]
        public void TheScriptedSeriesRunsToItsEndWithNoErrorAndLoadsItsSaveAlike()
        {
            string dir = Path.Combine(Path.GetTempPath(), "frontline-shots-" + Environment.ProcessId);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            start.ArgumentList.Add("-frontline-shots");
            start.ArgumentList.Add(dir);
            // The data folder sits next to the output folder so the series starts without older
            // settings or saves.
            start.Environment["FRONTLINE_DATA"] = dir + "-data";
            using Process player = Process.Start(start);
            // Output is drained in the background while errors are read to the end here, so
            // neither pipe can fill and stall the child.
            var stdout = player.StandardOutput.ReadToEndAsync();
            string log = player.StandardError.ReadToEnd();
            // The series has up to ten minutes to end.
            Assert.True(player.WaitForExit(600_000), "the series did not end");
            stdout.Wait();
            // The runner quits with 1 when anything logged an error or an exception.
            Assert.True(player.ExitCode == 0, log);
            string shots = File.ReadAllText(Path.Combine(dir, "shots.log"));
            // The search starts at the first load hash line, so the "(equal)" must come on or
            // after it.
            Assert.Contains("(equal)", shots.Substring(shots.IndexOf("load: hash", StringComparison.Ordinal)));
            Assert.Contains("load: counts equal", shots);
            Assert.NotEmpty(Directory.GetFiles(dir, "*.png"));
        }
    }
}
