// Stand-in for the program's back-end server, which can't be had here. Its membership and billing
// are not rebuilt: every controller answers code 2005 (membership expired), with the form fields or
// query values it received as data, so the library's membership-due handling stays in force.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
listener.Start();
Console.WriteLine("Back-end stand-in listening on " + listener.Prefixes.First());
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {body}");
    var values = HttpUtility.ParseQueryString(request.HttpMethod == "GET" ? request.Url.Query : body);
    var reply = JsonSerializer.Serialize(new
    {
        code = 2005,
        msg = "会员已到期，请续费！",
        data = values.AllKeys.ToDictionary(k => k, k => values[k]),
    });
    var bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}
