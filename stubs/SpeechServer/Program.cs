// Stand-in for the speech-recognition services that SpeechSocket reaches (see the README): one
// server on 127.0.0.1:443 for all their host names, run by stubs/speech-hosts.sh with a PEM
// certificate and key as its arguments. Recognition itself can't be had here, so every
// "transcript" is "N bytes of audio", N the audio bytes received so far on that connection.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

// Routes each WebSocket request by host name and path to one handler per service protocol and
// answers every other request with 404. Each handler counts the audio bytes on its connection
// until the client's end message, answering in that service's own message shape.
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
    var request = context.Request;
    string host = request.Host.Host, path = request.Path;
    bool realtime = path == "/api-ws/v1/realtime", inference = path == "/api-ws/v1/inference";
    bool streaming = host == "openspeech.bytedance.com" && (path == "/api/v3/sauc/bigmodel_nostream" || path == "/api/v3/plan/sauc/bigmodel_nostream");
    bool hosted = host == "dashscope.aliyuncs.com" || host.EndsWith(".cn-beijing.maas.aliyuncs.com");
    if (!context.WebSockets.IsWebSocketRequest || !(streaming || host == "asr.cloud.tencent.com" ||
        host == "office-api-ast-dx.iflyaisol.com" || hosted && (realtime || inference)))
    {
        context.Response.StatusCode = 404;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    string authorization = request.Headers.Authorization;
    // Any non-empty Bearer value passes here, while the real hosted service also refuses a key it
    // does not know.
    bool keyed = authorization != null && authorization.StartsWith("Bearer ") && authorization.Length > 7;
    // Only the presence of a signature parameter is checked here; the real services behind these
    // two hosts also verify its value against the rest of the request.
    bool signed = request.Query.ContainsKey("signature");
    try
    {
        if (streaming) await Streaming(socket);
        else if (host == "asr.cloud.tencent.com") await Tencent(socket, signed, request.Query["voice_id"]);
        else if (host == "office-api-ast-dx.iflyaisol.com") await Xfyun(socket, signed);
        else if (realtime) await Realtime(socket, keyed);
        else await Inference(socket, keyed);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    // The client may drop the connection without a close handshake once it has its result.
    catch (WebSocketException) { }
});
app.Run();

static string Heard(long audio) => audio + " bytes of audio";

// Returns one whole message, or null when the client closes.
static async Task<(WebSocketMessageType Type, byte[] Data)?> Receive(WebSocket socket)
{
    var buffer = new byte[8192];
    using var message = new MemoryStream();
    while (true)
    {
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage) return (result.MessageType, message.ToArray());
    }
}

static Task Send(WebSocket socket, object value) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, CancellationToken.None);

static string Text(JsonElement json, string name) =>
    json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

// Binary frames: 0x11, message type << 4 | flags, serialization << 4 | compression, 0, a 4-byte
// big-endian payload size, the payload. Type 1 is the full JSON request, type 2 audio; flag 0b0010
// marks the last packet.
static async Task Streaming(WebSocket socket)
{
    long audio = 0;
    while (await Receive(socket) is { } message)
    {
        byte[] frame = message.Data;
        bool last;
        try
        {
            if (message.Type != WebSocketMessageType.Binary || frame.Length < 8 || frame[0] != 0x11 || (frame[2] & 15) > 1 ||
                BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(4)) != frame.Length - 8)
                throw new InvalidDataException("invalid frame header");
            byte[] payload = frame[8..];
            if ((frame[2] & 15) == 1)
                using (var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress))
                using (var plain = new MemoryStream()) { gzip.CopyTo(plain); payload = plain.ToArray(); }
            int type = frame[1] >> 4;
            if (type == 1 && frame[2] >> 4 == 1) JsonDocument.Parse(payload).Dispose();
            else if (type == 2) audio += payload.Length;
            else throw new InvalidDataException("unexpected message type");
            last = (frame[1] & 2) != 0;
        }
        catch (Exception error) when (error is InvalidDataException || error is JsonException)
        {
            byte[] text = Encoding.UTF8.GetBytes(error.Message), reply = new byte[12 + text.Length];
            reply[0] = 0x11; reply[1] = 0xF0; reply[2] = 0x10;
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), 400);
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(8), (uint)text.Length);
            text.CopyTo(reply, 12);
            await socket.SendAsync(reply, WebSocketMessageType.Binary, true, CancellationToken.None);
            return;
        }
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { result = new { text = Heard(audio) } }), answer = new byte[8 + json.Length];
        answer[0] = 0x11; answer[1] = (byte)(last ? 0x93 : 0x90); answer[2] = 0x10;
        BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(4), (uint)json.Length);
        json.CopyTo(answer, 8);
        await socket.SendAsync(answer, WebSocketMessageType.Binary, true, CancellationToken.None);
        if (last) return;
    }
}

static async Task Tencent(WebSocket socket, bool signed, string voiceId)
{
    if (!signed)
    {
        await Send(socket, new { code = 4002, message = "signature missing" });
        return;
    }
    voiceId ??= Guid.NewGuid().ToString("N");
    await Send(socket, new { code = 0, message = "success", voice_id = voiceId });
    long audio = 0;
    while (await Receive(socket) is { } message)
    {
        if (message.Type == WebSocketMessageType.Binary) audio += message.Data.Length;
        else if (Text(JsonDocument.Parse(message.Data).RootElement, "type") != "end") continue;
        bool end = message.Type == WebSocketMessageType.Text;
        await Send(socket, new { code = 0, message = "success", voice_id = voiceId, final = end ? 1 : 0, result = new { voice_text_str = Heard(audio) } });
        if (end) return;
    }
}

static async Task Xfyun(WebSocket socket, bool signed)
{
    if (!signed)
    {
        await Send(socket, new { action = "error", code = "10110", desc = "signature missing" });
        return;
    }
    string sid = Guid.NewGuid().ToString("N");
    await Send(socket, new { action = "started", code = "0", data = "", sid });
    long audio = 0;
    while (await Receive(socket) is { } message)
    {
        bool end = false;
        if (message.Type == WebSocketMessageType.Binary) audio += message.Data.Length;
        else
        {
            JsonElement json = JsonDocument.Parse(message.Data).RootElement;
            if (!json.TryGetProperty("end", out var flag) || flag.ValueKind != JsonValueKind.True) continue;
            if (Text(json, "sessionId") != sid)
            {
                await Send(socket, new { action = "error", code = "10165", desc = "unknown sessionId", sid });
                return;
            }
            end = true;
        }
        await Send(socket, new { action = "result", code = "0", sid, data = JsonSerializer.Serialize(new { ls = end, text = Heard(audio) }) });
        if (end) return;
    }
}

static async Task Realtime(WebSocket socket, bool keyed)
{
    if (!keyed)
    {
        await Send(socket, new { type = "error", error = new { message = "missing API key" } });
        return;
    }
    long audio = 0;
    while (await Receive(socket) is { } message)
    {
        JsonElement json = JsonDocument.Parse(message.Data).RootElement;
        switch (Text(json, "type"))
        {
            case "session.update": await Send(socket, new { type = "session.updated" }); break;
            case "input_audio_buffer.append": audio += Convert.FromBase64String(Text(json, "audio") ?? "").Length; break;
            case "input_audio_buffer.commit":
                await Send(socket, new { type = "conversation.item.input_audio_transcription.completed", transcript = Heard(audio) });
                break;
            case "session.finish": await Send(socket, new { type = "session.finished" }); return;
            default: await Send(socket, new { type = "error", error = new { message = "unknown event" } }); return;
        }
    }
}

static async Task Inference(WebSocket socket, bool keyed)
{
    if (!keyed)
    {
        await Send(socket, new { header = new { @event = "task-failed", error_message = "missing API key" } });
        return;
    }
    long audio = 0;
    while (await Receive(socket) is { } message)
    {
        if (message.Type == WebSocketMessageType.Binary) { audio += message.Data.Length; continue; }
        JsonElement header = JsonDocument.Parse(message.Data).RootElement.GetProperty("header");
        string task = Text(header, "task_id");
        switch (Text(header, "action"))
        {
            case "run-task": await Send(socket, new { header = new { task_id = task, @event = "task-started" }, payload = new { } }); break;
            case "finish-task":
                await Send(socket, new { header = new { task_id = task, @event = "result-generated" },
                    payload = new { output = new { sentence = new { text = Heard(audio), sentence_end = true } } } });
                await Send(socket, new { header = new { task_id = task, @event = "task-finished" }, payload = new { } });
                return;
            default: await Send(socket, new { header = new { task_id = task, @event = "task-failed" } }); return;
        }
    }
}
