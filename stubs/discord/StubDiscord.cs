// Stand-in for the Discord desktop client's IPC socket, $XDG_RUNTIME_DIR/discord-ipc-0 (else /tmp):
// frames of int32 opcode, int32 length (little-endian) and JSON. It answers the handshake with READY,
// each SET_ACTIVITY with its activity, and prints every activity it gets.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BatlaStubs;

public static class StubDiscord
{
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Task Main() => Serve(Console.Out, CancellationToken.None);

    public static async Task Serve(TextWriter log, CancellationToken stop)
    {
        var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        var path = Path.Combine(string.IsNullOrEmpty(dir) ? "/tmp" : dir, "discord-ipc-0");
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        try
        {
            while (true) _ = Talk(new NetworkStream(await listener.AcceptAsync(stop), true), log);
        }
        catch (OperationCanceledException) { }
        finally { File.Delete(path); }
    }

    static async Task Talk(NetworkStream stream, TextWriter log)
    {
        using (stream)
        try
        {
            while (true)
            {
                var head = new byte[8];
                await stream.ReadExactlyAsync(head);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                var op = BinaryPrimitives.ReadInt32LittleEndian(head);
                var msg = JsonNode.Parse(body)!;
                // The handshake gets READY with a fixed user named stub whatever client id it
                // carries, and commands other than SET_ACTIVITY get no reply; the real Discord
                // client rejects an unknown client id by closing the connection and answers each
                // command.
                if (op == 0) await Send(stream, 1, new JsonObject
                {
                    ["cmd"] = "DISPATCH", ["evt"] = "READY",
                    ["data"] = new JsonObject { ["v"] = 1, ["config"] = new JsonObject(), ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stub", ["discriminator"] = "0" } },
                });
                else if (op == 2) return;
                else if (op == 3) await Send(stream, 4, msg);
                else if ((string?)msg["cmd"] == "SET_ACTIVITY")
                {
                    var activity = msg["args"]?["activity"]?.DeepClone();
                    lock (log) log.WriteLine("activity: " + (activity?.ToJsonString(Plain) ?? "null"));
                    await Send(stream, 1, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["data"] = activity, ["nonce"] = msg["nonce"]?.DeepClone() });
                }
            }
        }
        catch (IOException) { }
    }

    static async Task Send(NetworkStream stream, int op, JsonNode msg)
    {
        var body = Encoding.UTF8.GetBytes(msg.ToJsonString());
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }
}
