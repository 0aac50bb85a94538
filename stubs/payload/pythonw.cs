// Stand-in for the payload's Python runtime (Runtime/pythonw.exe): runs python3 with the same
// arguments in the same working folder and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class PythonW
{
    static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (Process python = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
        {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
