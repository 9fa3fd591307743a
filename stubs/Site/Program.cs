// Stand-in for the update site and the RLog SOAP service, reached through http_proxy.
// Usage: Site.exe FOLDER PORT. A GET serves FOLDER as the site's root: a file as it is, X.md5 as
// the md5 of X, and web_deployment_repository_index as the index of its folder, both computed at
// request time. A POST is taken as the RLog put: it prints store, process, action and msg, and
// answers 200 with an empty SOAP envelope.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Site
{
    static class Program
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("site: serving " + root + " on port " + args[1]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        Put(ctx);
                    }
                    else
                    {
                        Get(ctx, root);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("site: " + ctx.Request.RawUrl + " " + ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        static void Put(HttpListenerContext ctx)
        {
            XDocument request = XDocument.Load(ctx.Request.InputStream);
            Func<string, string> part = name => request.Descendants().First(e => e.Name.LocalName == name).Value;
            Console.WriteLine("rlog: store=" + part("store") + " process=" + part("process") + " action=" + part("action") + " msg=" + part("msg"));
            Send(ctx, "text/xml", Encoding.UTF8.GetBytes(
                "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body/></soapenv:Envelope>"));
        }

        static void Get(HttpListenerContext ctx, string root)
        {
            // Through a proxy RawUrl is the whole URL; the client's index URLs hold a doubled slash.
            string raw = ctx.Request.RawUrl;
            string urlPath = raw.StartsWith("/") ? raw : new Uri(raw).AbsolutePath;
            string[] parts = urlPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string file = Path.Combine(new[] { root }.Concat(parts).ToArray());
            Console.WriteLine("site: GET " + string.Join("/", parts));
            if (File.Exists(file))
            {
                Send(ctx, "application/octet-stream", File.ReadAllBytes(file));
            }
            else if (Path.GetFileName(file) == "web_deployment_repository_index" && Directory.Exists(Path.GetDirectoryName(file)))
            {
                Send(ctx, "text/xml", Encoding.UTF8.GetBytes(Index(Path.GetDirectoryName(file)).ToString()));
            }
            else if (file.EndsWith(".md5") && File.Exists(file.Substring(0, file.Length - 4)))
            {
                Send(ctx, "text/plain", Encoding.ASCII.GetBytes(Md5(file.Substring(0, file.Length - 4)) + "\r\n"));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        // Config files are edited on the station, so the site never overwrites them.
        static XElement Index(string folder)
        {
            return new XElement("web_deployment_repository_index",
                Directory.GetFiles(folder).OrderBy(f => f).Select(f => new XElement("file",
                    new XElement("md5", Md5(f)),
                    new XElement("name", Path.GetFileName(f)),
                    new XElement("OverwriteOriginal", !f.EndsWith(".config", StringComparison.OrdinalIgnoreCase)))),
                Directory.GetDirectories(folder).OrderBy(d => d).Select(d => new XElement("folder",
                    new XElement("name", Path.GetFileName(d)))));
        }

        static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }

        static void Send(HttpListenerContext ctx, string contentType, byte[] body)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
