using System;
using System.Diagnostics;
using System.IO;
using Xunit;


public class SpeechSocketTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpeechSocket.exe");

    /// <summary>Runs SpeechSocket as the client does: lines on standard input, lines out.</summary>
    static (int Code, string[] Output, string Error) Run(string arguments, params string[] input)
    {
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process process = Process.Start(start))
        {
            foreach (string line in input) process.StandardInput.WriteLine(line);
            if (input.Length > 0) process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "SpeechSocket did not end");
            return (process.ExitCode, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), error.Result.Trim());
        }
    }

    [Theory]
    [InlineData("--agent-plan-asr extra")]
    [InlineData("--unknown")]
    public void WrongArgumentsExitWithoutReadingInput(string arguments)
    {
        // Standard input stays open: a program that read it would wait for the 60 s limit.
        var result = Run(arguments);
        Assert.Equal(1, result.Code);
        Assert.Empty(result.Output);
    }
}
