// STAND-IN for the licence server that Fenreria.Core.Licensing talks to (the real one cannot be
// had here). It grants nothing: every activation (/ativar), refresh (/conferir) and release
// (/liberar) gets a refusal, {"ok":false,"mensagem":"..."}, the reply shape Licensing reads.
// Start it with `dotnet run --project stubs/LicenseServer -- <port>` (it listens on 127.0.0.1) and
// point Licensing.Servers at http://127.0.0.1:<port>.
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = LicenseServer.Refuser.Start(port);
Console.WriteLine($"Servidor de licenças (substituto, recusa tudo) em http://127.0.0.1:{port}");
await Task.Delay(Timeout.Infinite);

namespace LicenseServer
{
    public static class Refuser
    {
        public const string Refusal = "Nenhuma assinatura ativa foi encontrada para este pedido.";

        /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and answers until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); }
                    catch { return; }
                    Answer(c);
                }
            });
            return listener;
        }

        static void Answer(HttpListenerContext c)
        {
            string action = c.Request.Url?.AbsolutePath.Trim('/') ?? "";
            if (c.Request.HttpMethod == "POST" && action is "ativar" or "conferir" or "liberar")
            {
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, mensagem = Refusal }));
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(body);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }
}
