// Small local replacement for Firebase Storage (a server that can't be had): serves objects from a folder.
using System.Net;
using System.Text;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: FirebaseStorage <folder> [port, default 9199]");
    return 2;
}

var root = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 9199;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Firebase Storage replacement: serving {root} at http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    var status = Respond(request, response);
    Console.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {status}");
    response.Close();
}

int Respond(HttpListenerRequest request, HttpListenerResponse response)
{
    // Every method other than GET or HEAD gets 405 here, whereas Firebase Storage also takes
    // uploads, deletions and metadata updates.
    if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
    {
        return Error(response, 405, "Method not allowed.");
    }

    // Sign-in is not rebuilt: any non-empty Authorization header passes, and so does the token
    // query parameter that Firebase download URLs carry (fetched without a header).
    if (string.IsNullOrWhiteSpace(request.Headers["Authorization"]) && string.IsNullOrWhiteSpace(request.QueryString["token"]))
    {
        return Error(response, 401, "Unauthorized.");
    }

    var path = (request.RawUrl ?? "/").Split('?')[0];
    string bucket;
    string objectPath;
    if (path.StartsWith("/v0/b/", StringComparison.Ordinal))
    {
        // /v0/b/{bucket}/o/{object path escaped as one segment}?alt=media
        var rest = path.Substring("/v0/b/".Length);
        var marker = rest.IndexOf("/o/", StringComparison.Ordinal);
        if (marker <= 0)
        {
            return Error(response, 404, "Not Found.");
        }

        // Without alt=media this stub answers 400, while Firebase Storage returns the object's
        // metadata as JSON.
        if (request.QueryString["alt"] != "media")
        {
            return Error(response, 400, "Only alt=media downloads are served here.");
        }

        bucket = Uri.UnescapeDataString(rest.Substring(0, marker));
        objectPath = Uri.UnescapeDataString(rest.Substring(marker + "/o/".Length));
    }
    else
    {
        // /{bucket}/{object path, one escaped segment per folder}
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (segments.Length < 2)
        {
            return Error(response, 404, "Not Found.");
        }

        bucket = segments[0];
        objectPath = string.Join("/", segments.Skip(1));
    }

    var file = Path.GetFullPath(Path.Combine(root, bucket, objectPath));
    if (!file.StartsWith(Path.Combine(root, bucket) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
    {
        return Error(response, 404, "Not Found.");
    }

    var bytes = File.ReadAllBytes(file);
    response.StatusCode = 200;
    // The type is guessed from the file extension, whereas Firebase Storage serves the content
    // type stored with the object.
    response.ContentType = ContentTypeOf(file);
    response.ContentLength64 = bytes.Length;
    if (request.HttpMethod == "GET")
    {
        response.OutputStream.Write(bytes);
    }

    return 200;
}

static int Error(HttpListenerResponse response, int status, string message)
{
    var body = Encoding.UTF8.GetBytes($"{{\"error\":{{\"code\":{status},\"message\":\"{message}\"}}}}");
    response.StatusCode = status;
    response.ContentType = "application/json; charset=UTF-8";
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
    return status;
}

static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
{
    ".json" => "application/json",
    ".png" => "image/png",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".gif" => "image/gif",
    ".webp" => "image/webp",
    ".zip" => "application/zip",
    ".zst" => "application/zstd",
    _ => "application/octet-stream"
};
