// Stand-in for Sina Weibo's API, which can't be reached here: it is not Weibo, only the calls that
// SinaWeiboWrapper makes, with their state in memory and answers computed from the requests.
// Start: dotnet run --project stubs/WeiboStub -- --urls http://127.0.0.1:5280
using System.Collections.Concurrent;

namespace WeiboStub
{
    /// <summary>
    /// Serves the Weibo calls as ASP.NET Core minimal API routes. A middleware refuses every /2
    /// request whose form has no non-empty access_token with a 403 error object, and each route
    /// then checks its own parameters. Statuses and lives sit in static dictionaries, so every app
    /// that Build returns in one process shares them. A GET of a live's page counts one viewer, a
    /// POST to it queues a comment, and live/show reports both.
    /// </summary>
    public record Status(long Id, string Text, string PicName, byte[] Pic);

    public record Comment(string User, string Text);

    public class Live
    {
        public string Id, Title, RtmpUrl, Url;
        public int Online;
        public ConcurrentQueue<Comment> Comments = new ConcurrentQueue<Comment>();
    }

    public static class WeiboApi
    {
        public static readonly ConcurrentDictionary<long, Status> Statuses = new ConcurrentDictionary<long, Status>();
        public static readonly ConcurrentDictionary<string, Live> Lives = new ConcurrentDictionary<string, Live>();
        static private long lastStatusId;

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            WebApplication app = builder.Build();

            // Every API call needs an access token.
            app.UseWhen(context => context.Request.Path.StartsWithSegments("/2"), api => api.Use(async (context, next) =>
            {
                IFormCollection form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : FormCollection.Empty;
                if (string.IsNullOrEmpty(form["access_token"]))
                {
                    Console.WriteLine($"{context.Request.Path} refused: no access token");
                    await Error(403, 21301, "auth failed").ExecuteAsync(context);
                    return;
                }
                await next(context);
            }));

            app.MapPost("/2/statuses/share.json", (HttpRequest request) =>
            {
                IFormFile pic = request.Form.Files["pic"];
                string text = request.Form["status"];
                if (pic == null || string.IsNullOrEmpty(text))
                {
                    return Error(400, 10016, "miss required parameter (status or pic)");
                }
                MemoryStream bytes = new MemoryStream();
                pic.CopyTo(bytes);
                Status status = new Status(Interlocked.Increment(ref lastStatusId), text, pic.FileName, bytes.ToArray());
                Statuses[status.Id] = status;
                Console.WriteLine($"status {status.Id} \"{text}\" with {pic.FileName} ({status.Pic.Length} bytes)");
                return Results.Json(new { id = status.Id, text });
            });

            app.MapPost("/2/proxy/live/create", (HttpRequest request) =>
            {
                string title = request.Form["title"];
                if (string.IsNullOrEmpty(title))
                {
                    return Error(400, 10016, "miss required parameter (title)");
                }
                Live live = new Live { Id = Guid.NewGuid().ToString("N"), Title = title };
                live.RtmpUrl = $"rtmp://{request.Host.Host}/live/{live.Id}";
                live.Url = $"{request.Scheme}://{request.Host}/live/{live.Id}";
                Lives[live.Id] = live;
                Console.WriteLine($"live {live.Id} \"{title}\" made");
                return Results.Json(new { id = live.Id, rtmp_url = live.RtmpUrl, url = live.Url, online = 0, comments = live.Comments });
            });

            app.MapPost("/2/proxy/live/delete", (HttpRequest request) =>
            {
                if (!Lives.TryRemove((string)request.Form["id"] ?? "", out Live live))
                {
                    return Error(400, 20101, "target live does not exist");
                }
                Console.WriteLine($"live {live.Id} deleted");
                return Results.Json(new { id = live.Id });
            });

            app.MapPost("/2/proxy/live/show", (HttpRequest request) =>
            {
                if (!Lives.TryGetValue((string)request.Form["id"] ?? "", out Live live))
                {
                    return Error(400, 20101, "target live does not exist");
                }
                Console.WriteLine($"live {live.Id}: {live.Online} online, {live.Comments.Count} comments");
                return Results.Json(new { id = live.Id, title = live.Title, online = live.Online, comments = live.Comments });
            });

            // A viewer opening the live.
            app.MapGet("/live/{id}", (string id) =>
            {
                if (!Lives.TryGetValue(id, out Live live))
                {
                    return Results.NotFound();
                }
                Console.WriteLine($"live {id}: viewer {Interlocked.Increment(ref live.Online)}");
                return Results.Text(live.Title);
            });

            // A viewer's comment on the live.
            app.MapPost("/live/{id}", (string id, HttpRequest request) =>
            {
                if (!Lives.TryGetValue(id, out Live live))
                {
                    return Results.NotFound();
                }
                live.Comments.Enqueue(new Comment(request.Form["user"], request.Form["text"]));
                Console.WriteLine($"live {id}: comment from {request.Form["user"]}");
                return Results.Ok();
            });

            return app;
        }

        static private IResult Error(int statusCode, int errorCode, string error)
        {
            return Results.Json(new { error, error_code = errorCode }, statusCode: statusCode);
        }
    }
}
