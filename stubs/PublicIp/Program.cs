// Stand-in for the public-IP web service: it answers each request with the caller's address as
// plain text, on http://127.0.0.1:8085/ or the URL prefix given as the first argument.
using System.Net;
using System.Text;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8085/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(context.Request.RemoteEndPoint.Address.ToString()));
    context.Response.Close();
}
