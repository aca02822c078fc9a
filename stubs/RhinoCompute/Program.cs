// Stand-in for Rhino Compute (rhino.compute): not the real product; serves only the endpoints DaltaLor calls, with the RhinoCommon stand-in's geometry.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Rhino.Geometry;

var port = 6500;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
    else if (args[i] == "--childof") WatchParent(int.Parse(args[++i], CultureInfo.InvariantCulture));
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Rhino Compute stand-in listening on http://localhost:{port}/");
while (true)
    Handle(listener.GetContext());

static void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var route = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
    var status = 200;
    string body;
    try
    {
        switch (route)
        {
            case "GET healthcheck":
                body = "healthy";
                break;
            case "GET version":
                // Fixed text, whereas Rhino Compute reports the Rhino and Compute versions
                // actually installed.
                body = "{\"rhino\":\"8.x stand-in\",\"compute\":\"8.x stand-in\"}";
                break;
            case "POST rhino/geometry/brep/createbaseballsphere-point3d_double_double":
                string json;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                var arguments = (object[])new JavaScriptSerializer().DeserializeObject(json);
                var center = (Dictionary<string, object>)arguments[0];
                var brep = Brep.CreateBaseballSphere(new Point3d(Number(center["X"]), Number(center["Y"]), Number(center["Z"])), Number(arguments[1]), Number(arguments[2]));
                body = brep?.ToJSON() ?? "null";
                break;
            default:
                status = 404;
                body = "Unknown endpoint: " + route;
                break;
        }
    }
    catch (Exception exception)
    {
        status = 500;
        body = exception.GetType().Name + ": " + exception.Message;
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = body.StartsWith("{") || body == "null" ? "application/json" : "text/plain";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

static double Number(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);

// --childof: exit once that process has ended.
static void WatchParent(int pid) => new Thread(() =>
{
    while (IsAlive(pid)) Thread.Sleep(1000);
    Environment.Exit(0);
}) { IsBackground = true }.Start();

static bool IsAlive(int pid)
{
    try { return !Process.GetProcessById(pid).HasExited; }
    catch (ArgumentException) { return false; }
}
