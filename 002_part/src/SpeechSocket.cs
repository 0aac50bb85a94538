/*
 * Bridges standard input to a speech-recognition WebSocket service and writes each reply to
 * standard output as one Base64 line. Main checks arguments and turns any exception into exit code
 * 1. Exchange reads a key line and a selector line, then picks one of three paths: SignedSpeech
 * with SignedResults for a pre-signed URL, DashScope with DashResult for the named models, or a
 * header-authenticated socket fed by Base64 lines and drained by Receive. Each path starts its
 * receive task, sends the audio, then awaits that task so receive errors surface. ReadJson and
 * Field share JSON parsing, where objects arrive as dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class SpeechSocket
{
    /// <summary>
    /// One serializer handles every encode and decode. DeserializeObject turns JSON objects into
    /// string-keyed dictionaries, which is the shape Field expects.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static int Main(string[] args)
    {
        // Accepts either no arguments or exactly the one flag. Anything else, including the flag
        // given twice, returns 1 before any input is read.
        if (args.Length > 1 || (args.Length == 1 && args[0] != "--agent-plan-asr"))
            return 1;
        try
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the type name printed below is the real failure.
            Exchange(args.Length == 1).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception's type name reaches standard error, never its message.
            Console.Error.WriteLine(error.GetType().Name);
            return 1;
        }
    }

    private static async Task Exchange(bool agentPlan)
    {
        // Input order is fixed: the first line is the key, or the full socket URL for the signed
        // providers. The second line selects the path, and the chosen method reads any further
        // lines.
        string key = Console.ReadLine(), resourceId = Console.ReadLine();
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // With the flag set, only the duration resource passes, so the flag can never reach the
        // signed or model paths.
        if (agentPlan)
            if (resourceId != "volc.seedasr.sauc.duration") throw new InvalidDataException();
        if (resourceId == "tencent" || resourceId == "xfyun")
        {
            await SignedSpeech(key, resourceId);
            return;
        }
        if (resourceId == "qwen3-asr-flash-realtime" || resourceId == "fun-asr-realtime" || resourceId == "paraformer-realtime-v2")
        {
            await DashScope(key, resourceId);
            return;
        }
        // A null selector at end of input fails here, because null matches neither resource id.
        if (string.IsNullOrWhiteSpace(key) || (resourceId != "volc.seedasr.sauc.duration" && resourceId != "volc.seedasr.sauc.concurrent"))
            throw new InvalidDataException();
        // The 20-second timeout covers connect, every send and the receive loop. When it fires,
        // the pending call throws a cancellation exception, and Main prints its type name.
        using (ClientWebSocket socket = new ClientWebSocket())
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            socket.Options.SetRequestHeader("X-Api-Key", key);
            socket.Options.SetRequestHeader("X-Api-Resource-Id", resourceId);
            // One GUID serves as both the request id and the connect id.
            string requestId = Guid.NewGuid().ToString();
            socket.Options.SetRequestHeader("X-Api-Request-Id", requestId);
            socket.Options.SetRequestHeader("X-Api-Connect-Id", requestId);
            socket.Options.SetRequestHeader("X-Api-Sequence", "-1");
            CancellationToken token = timeout.Token;
            string url = agentPlan
                ? "wss://openspeech.bytedance.com/api/v3/plan/sauc/bigmodel_nostream"
                : "wss://openspeech.bytedance.com/api/v3/sauc/bigmodel_nostream";
            await socket.ConnectAsync(new Uri(url), token);
            // Receive starts before any audio is sent, so replies are consumed while frames go
            // out.
            Task results = Receive(socket, token);
            string chunk;
            // Sending stops at end of input or once Receive has finished, whether by a close, the
            // end bits or a fault.
            while ((chunk = Console.ReadLine()) != null && !results.IsCompleted)
            {
                // Each input line must be a single Base64 frame. A malformed line throws
                // FormatException and ends the run.
                byte[] frame = Convert.FromBase64String(chunk);
                await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, token);
            }
            // Awaiting here rethrows any exception Receive raised.
            await results;
        }
    }

    private static async Task SignedSpeech(string address, string provider)
    {
        Uri url = new Uri(address);
        bool tencent = provider == "tencent";
        if (url.Scheme != "wss" || url.Host != (tencent
            ? "asr.cloud.tencent.com" : "office-api-ast-dx.iflyaisol.com")) throw new InvalidDataException();
        // The whole recording arrives as one Base64 line. A missing line decodes to zero bytes and
        // is rejected, as is anything over 1,000,000 bytes.
        byte[] audio = Convert.FromBase64String(Console.ReadLine() ?? "");
        if (audio.Length == 0 || audio.Length > 1000000) throw new InvalidDataException();
        using (ClientWebSocket socket = new ClientWebSocket())
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(43)))
        {
            // This token comes from the 43-second source and is shared by connect, the handshake
            // read, the paced sends and SignedResults.
            CancellationToken token = timeout.Token;
            await socket.ConnectAsync(url, token);
            // The first message is a handshake. Its data field may be a JSON string, which is
            // parsed only when it starts with a brace. The session id is then sought in sid, then
            // sessionId, then data.sessionId.
            object message = await ReadJson(socket, token);
            object data = Field(message, "data");
            if (data is string && ((string)data).TrimStart().StartsWith("{")) data = Json.DeserializeObject((string)data);
            object sid = Field(message, "sid");
            if (sid == null) sid = Field(message, "sessionId") ?? Field(data, "sessionId");
            string sessionId = sid as string;
            object code = Field(message, "code");
            // A nonzero code writes only {"code":…} and returns normally, so the process still
            // exits with 0.
            if (code != null && Convert.ToString(code) != "0")
            {
                Console.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(new { code }))));
                return;
            }
            // The non-tencent end message carries the session id, so that path needs one.
            if (!tencent && string.IsNullOrEmpty(sessionId)) throw new InvalidDataException();
            Task results = SignedResults(socket, tencent, token);
            // Each chunk is followed by a delay of count/32 ms. For example, 6400 bytes waits 200
            // ms and 1280 bytes waits 40 ms, while a final 1000-byte chunk waits 31 ms because of
            // integer division.
            int chunkSize = tencent ? 6400 : 1280;
            for (int offset = 0; offset < audio.Length; offset += chunkSize)
            {
                int count = Math.Min(chunkSize, audio.Length - offset);
                await socket.SendAsync(new ArraySegment<byte>(audio, offset, count), WebSocketMessageType.Binary, true, token);
                await Task.Delay(count / 32, token);
            }
            // The end-of-audio message has a different shape for each provider.
            if (tencent) await SendJson(socket, new { type = "end" }, token);
            else await SendJson(socket, new { end = true, sessionId }, token);
            await results;
        }
    }

    /// <summary>
    /// Echoes every message, including the final or error one, before deciding whether to stop. It
    /// stops on a nonzero code or an error action. Otherwise tencent waits for final equal to 1,
    /// and the other provider waits for data.ls true.
    /// </summary>
    private static async Task SignedResults(ClientWebSocket socket, bool tencent, CancellationToken token)
    {
        while (true)
        {
            object message = await ReadJson(socket, token);
            Console.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(message))));
            object data = Field(message, "data");
            if (data is string)
            {
                // A data string that is not JSON becomes null, so the ls check yields null and the
                // loop continues.
                try { data = Json.DeserializeObject((string)data); }
                catch (ArgumentException) { data = null; }
            }
            object code = Field(message, "code");
            if ((code != null && Convert.ToString(code) != "0") || Equals(Field(message, "action"), "error") ||
                (tencent ? Equals(Field(message, "final"), 1) : Equals(Field(data, "ls"), true))) break;
        }
    }

    private static async Task DashScope(string key, string model)
    {
        string requested = Console.ReadLine() ?? "";
        // requested is an optional host prefix of 0–80 letters, digits or hyphens. The \A and \z
        // anchors also reject a trailing newline.
        if (string.IsNullOrWhiteSpace(key) || !Regex.IsMatch(requested, @"\A[a-zA-Z0-9-]{0,80}\z"))
            throw new InvalidDataException();
        byte[] audio = Convert.FromBase64String(Console.ReadLine() ?? "");
        if (audio.Length == 0 || audio.Length > 1000000) throw new InvalidDataException();
        bool qwen = model == "qwen3-asr-flash-realtime";
        // An empty prefix selects the default host. For example, "abc" gives
        // abc.cn-beijing.maas.aliyuncs.com.
        string host = requested.Length == 0 ? "dashscope.aliyuncs.com" :
            requested + ".cn-beijing.maas.aliyuncs.com";
        string path = qwen ? "realtime?model=" + model : "inference";
        string taskId = Guid.NewGuid().ToString("N");
        using (ClientWebSocket socket = new ClientWebSocket())
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            CancellationToken token = timeout.Token;
            socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
            await socket.ConnectAsync(new Uri("wss://" + host + "/api-ws/v1/" + path), token);
            // The opening message differs by model, but both declare 16 kHz PCM. qwen also turns
            // off server turn detection.
            if (qwen) await SendJson(socket, new { type = "session.update", event_id = taskId,
                session = new { input_audio_format = "pcm", sample_rate = 16000,
                    input_audio_transcription = new { language = "zh" }, turn_detection = (object)null } }, token);
            else await SendJson(socket, new { header = new { action = "run-task", task_id = taskId, streaming = "duplex" },
                payload = new { task_group = "audio", task = "asr", function = "recognition", model,
                    parameters = new { format = "pcm", sample_rate = 16000 }, input = new { } } }, token);
            // Skips other events until the start acknowledgement arrives. An error event throws
            // inside DashEvent.
            while (true)
            {
                object message = await ReadJson(socket, token);
                string name = DashEvent(message, qwen);
                if (name == (qwen ? "session.updated" : "task-started")) break;
            }
            Task<string> results = DashResult(socket, qwen, token);
            // Chunks are 6400 bytes with no pacing, so 15000 bytes goes out as 6400, 6400 and
            // 2200. qwen wraps each chunk as Base64 in JSON, and the other models send raw binary
            // frames.
            for (int offset = 0; offset < audio.Length; offset += 6400)
            {
                int count = Math.Min(6400, audio.Length - offset);
                if (qwen)
                {
                    string encoded = Convert.ToBase64String(audio, offset, count);
                    await SendJson(socket, new { type = "input_audio_buffer.append",
                        event_id = Guid.NewGuid().ToString("N"), audio = encoded }, token);
                }
                else await socket.SendAsync(new ArraySegment<byte>(audio, offset, count), WebSocketMessageType.Binary, true, token);
            }
            if (qwen)
            {
                await SendJson(socket, new { type = "input_audio_buffer.commit",
                    event_id = Guid.NewGuid().ToString("N") }, token);
                await SendJson(socket, new { type = "session.finish", event_id = Guid.NewGuid().ToString("N") }, token);
            }
            else await SendJson(socket, new { header = new { action = "finish-task", task_id = taskId, streaming = "duplex" },
                payload = new { input = new { } } }, token);
            // Only the assembled transcript is written, never the raw events. An empty transcript
            // still produces one empty line.
            string final = await results;
            Console.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(final)));
        }
    }

    private static string DashEvent(object value, bool qwen)
    {
        // qwen names the event in type, while the other models name it in header.event. A missing
        // name gives null, which never matches any event name.
        string name = (qwen ? Field(value, "type") : Field(Field(value, "header"), "event")) as string;
        if (name == "error" || name == "task-failed") throw new InvalidDataException();
        return name;
    }

    /// <summary>
    /// Returns on either finish event. Otherwise it keeps only completed text: the whole transcript
    /// for qwen, or sentence text once sentence_end is true.
    /// </summary>
    private static async Task<string> DashResult(ClientWebSocket socket, bool qwen, CancellationToken token)
    {
        StringBuilder transcript = new StringBuilder();
        while (true)
        {
            object message = await ReadJson(socket, token);
            string name = DashEvent(message, qwen);
            if (name == "session.finished" || name == "task-finished") return transcript.ToString();
            string text = null;
            if (name == "conversation.item.input_audio_transcription.completed")
                text = Field(message, "transcript") as string;
            if (name == "result-generated")
            {
                object sentence = Field(Field(Field(message, "payload"), "output"), "sentence");
                if (Equals(Field(sentence, "sentence_end"), true)) text = Field(sentence, "text") as string;
            }
            // The 4000 limit is checked before appending, so one segment can overshoot it. For
            // example, at 3990 a 50-character text brings the length to 4040, and nothing more is
            // added after that.
            if (!string.IsNullOrEmpty(text) && transcript.Length < 4000) transcript.Append(text);
        }
    }

    /// <summary>
    /// Returns null for a non-dictionary value or a missing key, which makes nested calls like
    /// Field(Field(x, "a"), "b") null-safe.
    /// </summary>
    private static object Field(object value, string name)
    {
        IDictionary<string, object> map = value as IDictionary<string, object>;
        object result;
        return map != null && map.TryGetValue(name, out result) ? result : null;
    }

    private static Task SendJson(ClientWebSocket socket, object value, CancellationToken token)
    {
        byte[] encoded = Encoding.UTF8.GetBytes(Json.Serialize(value));
        return socket.SendAsync(new ArraySegment<byte>(encoded), WebSocketMessageType.Text, true, token);
    }

    /// <summary>
    /// Expects text frames only. A close or binary frame throws, and fragments are joined under a
    /// 500,000-byte cap before parsing.
    /// </summary>
    private static async Task<object> ReadJson(ClientWebSocket socket, CancellationToken token)
    {
        byte[] buffer = new byte[8192];
        using (MemoryStream stream = new MemoryStream())
        {
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType != WebSocketMessageType.Text || stream.Length + result.Count > 500000)
                    throw new InvalidDataException();
                stream.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Json.DeserializeObject(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }

    /// <summary>
    /// Reassembles binary messages from fragments, using a new stream for each message under the
    /// same 500,000-byte cap.
    /// </summary>
    private static async Task Receive(ClientWebSocket socket, CancellationToken token)
    {
        byte[] buffer = new byte[8192];
        while (true)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    if (result.MessageType != WebSocketMessageType.Binary || stream.Length + result.Count > 500000)
                        throw new InvalidDataException();
                    stream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                byte[] message = stream.ToArray();
                // The end check below reads byte 1, and fewer than 4 bytes is treated as
                // malformed.
                if (message.Length < 4) throw new InvalidDataException();
                Console.WriteLine(Convert.ToBase64String(message));
                // The reply is echoed before this check, so the last message is still written. The
                // loop stops when bit 1 of byte 1 is set or its upper four bits are all ones; a
                // Close frame also ends it, above.
                if ((message[1] & 2) != 0 || (message[1] >> 4) == 15) return;
            }
        }
    }
}
