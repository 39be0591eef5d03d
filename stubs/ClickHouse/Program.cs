// Stands in for a ClickHouse server: a loopback HTTP listener that speaks ClickHouse's HTTP
// interface as far as ClickHouse.Client needs it. It answers the version handshake
// (SELECT version(), timezone() FORMAT TSV), accepts every other statement (schema, inserts)
// with 200 and an empty body, and answers every query with an empty body, which the client reads
// as no rows. Nothing is stored, so ClickHouse-backed views stay empty.
// Usage: dotnet run --project stubs/ClickHouse [-- port]   (port also from CLICKHOUSE_STANDIN_PORT, default 8123)
using System.IO.Compression;
using System.Net;
using System.Text;

const string ServerVersion = "24.8.1.1";

var port = args.Length > 0 ? int.Parse(args[0])
    : int.TryParse(Environment.GetEnvironmentVariable("CLICKHOUSE_STANDIN_PORT"), out var p) ? p : 8123;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"ClickHouse stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(ctx));
}

static async Task HandleAsync(HttpListenerContext ctx)
{
    try
    {
        var request = ctx.Request;
        if (request.Url?.AbsolutePath == "/ping")
        {
            await WriteAsync(ctx.Response, "Ok.\n");
            return;
        }

        // ClickHouse takes the statement from the "query" parameter followed by the body; the
        // body is gzip-compressed when the client's compression is on.
        var sql = request.QueryString["query"] ?? string.Empty;
        if (request.HasEntityBody)
        {
            Stream body = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }

            using var reader = new StreamReader(body, Encoding.UTF8);
            sql = sql.Length == 0 ? await reader.ReadToEndAsync() : sql + "\n" + await reader.ReadToEndAsync();
        }

        var statement = sql.Trim();
        Console.WriteLine(statement.Split('\n')[0]);
        ctx.Response.Headers["X-ClickHouse-Server-Display-Name"] = "clickhouse-standin";
        ctx.Response.Headers["X-ClickHouse-Timezone"] = "UTC";
        ctx.Response.Headers["X-ClickHouse-Summary"] =
            "{\"read_rows\":\"0\",\"read_bytes\":\"0\",\"written_rows\":\"0\",\"written_bytes\":\"0\",\"total_rows_to_read\":\"0\"}";
        if (statement.StartsWith("SELECT version()", StringComparison.OrdinalIgnoreCase))
        {
            await WriteAsync(ctx.Response, $"{ServerVersion}\tUTC\n");
            return;
        }

        await WriteAsync(ctx.Response, string.Empty);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        ctx.Response.StatusCode = 500;
        ctx.Response.Close();
    }
}

static async Task WriteAsync(HttpListenerResponse response, string text)
{
    var bytes = Encoding.UTF8.GetBytes(text);
    response.StatusCode = 200;
    response.ContentType = "text/tab-separated-values; charset=UTF-8";
    response.ContentLength64 = bytes.Length;
    await response.OutputStream.WriteAsync(bytes);
    response.Close();
}
