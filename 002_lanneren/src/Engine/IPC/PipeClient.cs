/*
 * Performs one request/response exchange over a local named pipe. It connects within 5000 ms,
 * writes the request as a single UTF-8 JSON line, reads one line back and deserializes it as T. A
 * connect timeout, a pipe closed before any reply, and a reply that deserializes to null each
 * surface as IOException.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace lanneren.Engine.IPC;

public static class PipeClient
{
    public static async Task<T> CallAsync<T>(string pipeName, PipeRequest request, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        // The token is checked only before and after connecting; the connect waits up to 5000 ms
        // regardless, while the write and read below observe it.
        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);

        try
        {
            pipe.Connect(5000);
        }
        catch (TimeoutException)
        {
            throw new IOException("Pipe connect timeout");
        }

        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);

        // AutoFlush sends the request line at once, so the server has it before this side starts
        // waiting to read; leaveOpen leaves disposal of the pipe to its own using.
        using var writer = new StreamWriter(pipe, Encoding.UTF8, bufferSize: 1024, leaveOpen: true)
        {
            AutoFlush = true
        };
        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

        // Messages are framed one per line, which relies on Opts producing unindented JSON.
        string json = JsonSerializer.Serialize(request, JsonCfg.Opts);
        await writer.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);

        string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
        // A null line means the server closed the pipe without replying.
        if (line == null) throw new IOException("Pipe: empty response");

        T? result = JsonSerializer.Deserialize<T>(line, JsonCfg.Opts);
        if (result == null) throw new IOException("Pipe: invalid JSON response");
        return result;
    }
}
