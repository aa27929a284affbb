/*
 * Runs the built Example.dll as a child process in a new temporary folder that holds an autotest
 * marker file, then checks the exit code, the standard output and the file written under
 * BepInEx/autotest.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MineCompany.Tests;

public class AutoTestTests
{
    [Fact] // job 24: the marker file makes the game host, land, run the named check, write its file and quit
    public void MarkerFileRunsTheNamedCheckAndQuits()
    {
        var dir = Directory.CreateTempSubdirectory("minecompany-autotest").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx"));
        File.WriteAllLines(Path.Combine(dir, "BepInEx", "minecompany-autotest.txt"), ["66 Nether", "moonprobe"]);
        var run = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll"))
            { WorkingDirectory = dir, RedirectStandardOutput = true });
        // Output is read to the end before WaitForExit so the child cannot stall on a full output
        // pipe while the test waits for it to quit.
        string log = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("[autotest] landed=True on 66 Nether", log);
        Assert.Contains("[autotest] done", log);
        var probe = File.ReadAllText(Path.Combine(dir, "BepInEx", "autotest", "moonprobe.txt"));
        Assert.Contains("entrance", probe, System.StringComparison.OrdinalIgnoreCase);
    }
}
