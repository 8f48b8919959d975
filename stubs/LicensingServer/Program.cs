// Stand-in for the BeamChecker licensing service, which cannot be had here. It holds no licence
// and no device, signs nothing and refuses every request, with the JSON error bodies the launcher
// reads. Usage: LicensingServer.exe [port], listening on 127.0.0.1 (default port 8765).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BeamCheckerStubs
{
    internal static class LicensingServerProgram
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Licensing stand-in refusing every request on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Refuse(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        }

        private static void Refuse(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            bool post = request.HttpMethod == "POST";
            int status;
            string error;
            string message;
            if (post && path == "/api/v1/activate")
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Dictionary<string, object> values = Json.Deserialize<Dictionary<string, object>>(body);
                object key;
                values.TryGetValue("license_key", out key);
                status = 403;
                error = "LICENSE_NOT_FOUND";
                message = "No licence matches the key " + key + ".";
            }
            else if (post && (path == "/api/v1/check" || path == "/api/v1/deactivate"))
            {
                status = 401;
                error = "DEVICE_NOT_AUTHORIZED";
                message = "This computer is not authorised for any licence.";
            }
            else
            {
                status = 503;
                error = "SERVICE_UNAVAILABLE";
                message = "The licensing service stand-in offers no " + path + ".";
            }
            Console.WriteLine(request.HttpMethod + " " + path + " -> " + status + " " + error);
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "error", error }, { "message", message } }));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = payload.Length;
            context.Response.OutputStream.Write(payload, 0, payload.Length);
            context.Response.Close();
        }
    }
}
