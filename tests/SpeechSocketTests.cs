/*
 * Runs SpeechSocket.exe under mono as a child process, writes lines to its standard input and
 * checks its exit code, its standard output split into lines, and the exception name it prints on
 * standard error. The input lines are a key or address, a provider, resource or model name, an
 * optional prefix, and then base64 frames or audio. Output lines are base64 replies from the
 * services, whose transcripts read "N bytes of audio".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// All but the argument check reach the stand-in services, so they run inside stubs/speech-hosts.sh.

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
            // Input is closed only when lines were given, so a run with none keeps standard input
            // open.
            if (input.Length > 0) process.StandardInput.Close();
            // Standard error is drained in the background while standard output is read, so a
            // child that fills one pipe cannot stall while the test blocks on the other.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "SpeechSocket did not end");
            // RemoveEmptyEntries drops the empty piece that follows the final newline.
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

    /// <summary>
    /// 12800 zero bytes sent as one base64 line; the tests expect "12800 bytes of audio" back.
    /// </summary>
    static readonly string Audio = Convert.ToBase64String(new byte[12800]);

    static string Frame(int type, int flags, int serialization, byte[] payload)
    {
        // Reversing BitConverter's little-endian bytes gives the big-endian size field; for
        // example, 3200 becomes 00 00 0C 80.
        byte[] size = BitConverter.GetBytes(payload.Length).Reverse().ToArray();
        // The compression nibble stays 0, so every frame built here is uncompressed.
        return Convert.ToBase64String(new byte[] { 0x11, (byte)(type << 4 | flags), (byte)(serialization << 4), 0 }.Concat(size).Concat(payload).ToArray());
    }

    static string Text(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

    [Theory]
    [InlineData("", "volc.seedasr.sauc.concurrent")]
    [InlineData("--agent-plan-asr", "volc.seedasr.sauc.duration")]
    public void StreamingWritesEveryReplyUntilLastPacket(string arguments, string resource)
    {
        // One JSON request frame, then audio of 3200 and 1600 bytes. Flag 2 on the last frame
        // marks the last packet, so three replies are expected, the last with byte 0x93 and 3200 +
        // 1600 = 4800 bytes counted.
        var result = Run(arguments, "key", resource, Frame(1, 0, 1, Encoding.UTF8.GetBytes("{\"audio\":{\"format\":\"pcm\"}}")),
            Frame(2, 0, 0, new byte[3200]), Frame(2, 2, 0, new byte[1600]));
        Assert.Equal(0, result.Code);
        Assert.Equal(3, result.Output.Length);
        byte[] last = Convert.FromBase64String(result.Output[2]);
        Assert.Equal(0x93, last[1]);
        Assert.Contains("4800 bytes of audio", Encoding.UTF8.GetString(last));
    }

    [Fact]
    public void StreamingRulesAndErrorReply()
    {
        var plan = Run("--agent-plan-asr", "key", "volc.seedasr.sauc.concurrent");
        // This argument with the concurrent resource ends with exit code 1 and
        // InvalidDataException.
        Assert.Equal((1, "InvalidDataException"), (plan.Code, plan.Error));
        // A frame the service can't parse gets an error message, which ends the run normally.
        var error = Run("", "key", "volc.seedasr.sauc.duration", Convert.ToBase64String(new byte[] { 0x22, 0x10, 0x10, 0, 0, 0, 0, 0 }));
        Assert.Equal(0, error.Code);
        Assert.Equal(0xF0, Convert.FromBase64String(Assert.Single(error.Output))[1]);
    }

    [Theory]
    [InlineData("tencent", "wss://asr.cloud.tencent.com/asr/v2/1?voice_id=v1", "\"final\":1", "{\"code\":4002}")]
    [InlineData("xfyun", "wss://office-api-ast-dx.iflyaisol.com/ast/communicate/v1?lang=cn", "\\\"ls\\\":true", "{\"code\":\"10110\"}")]
    public void SignedWritesRepliesUntilFinal(string provider, string address, string final, string refused)
    {
        // The addresses already carry a query string, so the signature is appended with &.
        var result = Run("", address + "&signature=s", provider, Audio);
        Assert.Equal(0, result.Code);
        Assert.True(result.Output.Length > 1);
        // No reply before the last may carry the final marker.
        Assert.All(result.Output.Take(result.Output.Length - 1), line => Assert.DoesNotContain(final, Text(line)));
        Assert.Contains("12800 bytes of audio", Text(result.Output.Last()));
        Assert.Contains(final, Text(result.Output.Last()));
        // Without a signature the handshake's code is written as the only line.
        var unsigned = Run("", address, provider, Audio);
        Assert.Equal(0, unsigned.Code);
        Assert.Equal(refused, Text(Assert.Single(unsigned.Output)));
        var elsewhere = Run("", "wss://example.com/?signature=s", provider, Audio);
        // An address on another host is refused by SpeechSocket itself with exit code 1.
        Assert.Equal((1, "InvalidDataException"), (elsewhere.Code, elsewhere.Error));
    }

    [Theory]
    [InlineData("qwen3-asr-flash-realtime", "")]
    [InlineData("fun-asr-realtime", "stub")]
    public void HostedRealtimeWritesTranscript(string model, string prefix)
    {
        var result = Run("", "key", model, prefix, Audio);
        Assert.Equal(0, result.Code);
        // Exactly one output line, decoding to the transcript text alone.
        Assert.Equal("12800 bytes of audio", Text(Assert.Single(result.Output)));
        var dotted = Run("", "key", model, "a.b", Audio);
        // The prefix "a.b" is refused with exit code 1 and InvalidDataException.
        Assert.Equal((1, "InvalidDataException"), (dotted.Code, dotted.Error));
    }
}
