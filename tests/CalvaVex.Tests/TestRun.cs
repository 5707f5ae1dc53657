/*
 * Points the whole test run at a data folder of its own, as the program's test runs do through
 * MVP_DATADIR, so no test reads or writes the user's settings. The folder goes when the run ends.
 */
using System.Runtime.CompilerServices;

namespace CalvaVex.Tests;

static class TestRun
{
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "calvaVex-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        Directory.CreateDirectory(DataFolder);
        Environment.SetEnvironmentVariable("MVP_DATADIR", DataFolder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(DataFolder, true); } catch (IOException) { } };
    }
}
