// Stand-in for a telreTia server (telroVo's SendQuery, HttpServerAvailabilityTester).
// Answers a POST with 200 and the document it received, so a run can read back what the client sent.
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs.Servers
{
    public class TelretiaServer
    {
        private readonly HttpListener _Listener = new HttpListener();

        public TelretiaServer(int port)
        {
            _Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _Listener.GetContext(); }
                catch { return; }
                if (ctx.Request.HttpMethod != "POST")
                {
                    ctx.Response.StatusCode = 405;
                }
                else
                {
                    MemoryStream received = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(received);
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                    ctx.Response.OutputStream.Write(received.ToArray(), 0, (int)received.Length);
                }
                ctx.Response.Close();
            }
        }
    }
}
