// Stand-in for the conference server's web service (ConfService.asmx), which cannot be had here.
// "ConfService.exe PORT VERSION" serves http://localhost:PORT/ and answers chkHandler with VERSION.
using System;
using System.Net;
using System.Text;

namespace ConfService
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on port " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                var response = context.Response;

                if (context.Request.Url.AbsolutePath == "/ConfService.asmx/chkHandler")
                {
                    var body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">" + args[1] + "</string>");
                    response.ContentType = "text/xml; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }

                response.Close();
            }
        }
    }
}
