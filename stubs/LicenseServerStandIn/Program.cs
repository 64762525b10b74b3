// Stand-in for the licence server SeltaLor.App talks to (it is outside this project): a local HTTP
// server on 127.0.0.1 that answers every request - activate, revalidate, release, update-check,
// ping - with the same refusal, which the app shows as its "Lic.Err.invalid_license" message.
// It never grants anything and makes no key or token.
// Usage: dotnet run --project stubs/LicenseServerStandIn -- [port]   (default port 47811)
using System.Net;
using System.Text;

const int DefaultPort = 47811;
int port = args.Length > 0 && int.TryParse(args[0], out var p) && p > 0 && p < 65536 ? p : DefaultPort;

// A flat JSON object without whitespace, as the app's strict parser reads it.
byte[] refusal = Encoding.UTF8.GetBytes("{\"errorCode\":\"invalid_license\"}");

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence-server stand-in on http://127.0.0.1:{port}/ : every request is refused. Ctrl+C stops it.");

while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> refused");
    var response = context.Response;
    response.StatusCode = (int)HttpStatusCode.Forbidden;
    response.ContentType = "application/json";
    response.ContentLength64 = refusal.Length;
    await response.OutputStream.WriteAsync(refusal);
    response.Close();
}
