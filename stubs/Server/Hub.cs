// Part of the strike server stand-in: the strike feed's SignalR 2 hub "TellaLorHub" at /signalr, speaking
// the wire protocol of the Microsoft.AspNet.SignalR.Client 2.x package over one transport, server-sent
// events (negotiate tells the client not to try WebSockets). Each connection tracks the codes it asks
// for and gets, once a second, one bar per code from a price that moves by simulated ticks.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.WebUtilities;

namespace StrikeServer
{
    public static class Hub
    {
        private const string HubName = "TellaLorHub";

        private static readonly ConcurrentDictionary<string, HubClient> Clients = new ConcurrentDictionary<string, HubClient>();

        public static void Map(WebApplication app, Store store)
        {
            // Only a client that signed in here may connect: its FJTokenv2 header is a sign-in token.
            bool SignedIn(HttpContext ctx)
            {
                lock (store)
                {
                    return store.Tokens.ContainsKey(ctx.Request.Headers["FJTokenv2"].ToString());
                }
            }

            app.MapGet("/signalr/negotiate", (HttpContext ctx) =>
            {
                if (!SignedIn(ctx))
                {
                    return Results.Unauthorized();
                }
                var client = new HubClient();
                Clients[client.Token] = client;
                return Results.Json(new
                {
                    Url = "/signalr",
                    ConnectionToken = client.Token,
                    ConnectionId = client.Token,
                    KeepAliveTimeout = (double?)null,
                    DisconnectTimeout = 30.0,
                    TryWebSockets = false,
                    // The client accepts only the protocol version it asked for.
                    ProtocolVersion = ctx.Request.Query["clientProtocol"].ToString(),
                    TransportConnectTimeout = 5.0
                });
            });

            // The event stream: "initialized", the init message (S = 1), then every message queued for
            // this connection, each as {"C": message id, "M": [hub invocation]}.
            app.MapGet("/signalr/{command:regex(^(connect|reconnect)$)}", async (HttpContext ctx) =>
            {
                if (!SignedIn(ctx) || !Clients.TryGetValue(ctx.Request.Query["connectionToken"].ToString(), out var client))
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Response.ContentType = "text/event-stream";
                await WriteEvent(ctx, "initialized");
                await WriteEvent(ctx, JsonSerializer.Serialize(new { C = client.NextMessageId(), S = 1, M = Array.Empty<object>() }));
                // The stream ends when the client goes or aborts; the feed stops with it.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                var feed = client.FeedAsync(stop.Token);
                try
                {
                    await foreach (var message in client.Outbox.Reader.ReadAllAsync(stop.Token))
                    {
                        await WriteEvent(ctx, $"{{\"C\":\"{client.NextMessageId()}\",\"M\":[{message}]}}");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                stop.Cancel();
                await feed;
            });

            app.MapGet("/signalr/start", () => Results.Json(new { Response = "started" }));

            // A hub invocation {"H", "M", "A", "I"} in the url-encoded field "data" (the client names no
            // content type); answered with its "I".
            app.MapPost("/signalr/send", async (HttpContext ctx) =>
            {
                if (!Clients.TryGetValue(ctx.Request.Query["connectionToken"].ToString(), out var client))
                {
                    return Results.BadRequest();
                }
                var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var invocation = JsonNode.Parse(QueryHelpers.ParseQuery(body)["data"].ToString());
                var method = invocation["M"]?.ToString();
                var args = invocation["A"]?.AsArray();
                if (string.Equals(method, "TrackInstrumentv2", StringComparison.OrdinalIgnoreCase))
                {
                    // The argument reads like {Code:'EURUSD',HyperMode:'True'}; each bar carries both modes.
                    var code = Regex.Match(args?[0]?.ToString() ?? "", @"Code\s*:\s*'([^']*)'").Groups[1].Value;
                    if (code != "")
                    {
                        client.Track(code);
                    }
                }
                else if (string.Equals(method, "PingSent", StringComparison.OrdinalIgnoreCase))
                {
                    client.Send("pongSent", args?[0]?.ToString());
                }
                return Results.Json(new { I = invocation["I"]?.ToString() });
            });

            app.MapPost("/signalr/abort", (HttpContext ctx) =>
            {
                if (Clients.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out var client))
                {
                    client.Outbox.Writer.TryComplete();
                }
                return Results.Ok();
            });
        }

        private static async Task WriteEvent(HttpContext ctx, string data)
        {
            await ctx.Response.WriteAsync("data: " + data + "\n\n", Encoding.UTF8);
            await ctx.Response.Body.FlushAsync();
        }

        private class HubClient
        {
            private readonly Dictionary<string, Ticker> tracked = new Dictionary<string, Ticker>();
            private int messageId;

            public string Token { get; } = Guid.NewGuid().ToString("N");

            /// <summary>
            /// Hub invocations waiting for the event stream, already as JSON.
            /// </summary>
            public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>();

            public string NextMessageId()
            {
                return Interlocked.Increment(ref messageId).ToString();
            }

            public void Track(string code)
            {
                lock (tracked)
                {
                    if (!tracked.ContainsKey(code))
                    {
                        tracked[code] = new Ticker(code);
                    }
                }
            }

            /// <summary>
            /// Queues a call of the client's method; each argument is a string, as the client reads them.
            /// </summary>
            public void Send(string method, params string[] args)
            {
                Outbox.Writer.TryWrite(JsonSerializer.Serialize(new { H = HubName, M = method, A = args }));
            }

            /// <summary>
            /// Once a second, sendPriceUpdates with one bar (as a JSON string) per tracked code.
            /// </summary>
            public async Task FeedAsync(CancellationToken cancel)
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                try
                {
                    while (await timer.WaitForNextTickAsync(cancel))
                    {
                        string[] bars;
                        lock (tracked)
                        {
                            bars = tracked.Values.Select(t => t.NextBar()).ToArray();
                        }
                        if (bars.Length > 0)
                        {
                            Send("sendPriceUpdates", bars);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// A price that moves one tick at a time. Each second has up to 14 ticks, leaning up or down by
        /// a drift that changes slowly, so that runs of six or more ticks one way come now and then.
        /// </summary>
        private class Ticker
        {
            private readonly string code;
            private readonly Random random = new Random();
            private readonly double tick;
            private double price;
            private double drift;

            public Ticker(string code)
            {
                this.code = code;
                this.price = 100 + random.Next(0, 10000) / 100.0;
                this.tick = price / 10000;
            }

            /// <summary>
            /// o, h, l, c of this second's ticks; g and r the up and down ticks; gh and rh how many ticks
            /// the price rose above and fell below the open; v the number of ticks.
            /// </summary>
            public string NextBar()
            {
                drift = Math.Clamp(drift + (random.NextDouble() - 0.5) * 0.3, -0.4, 0.4);
                var count = random.Next(0, 15);
                double open = price, high = price, low = price;
                int up = 0, down = 0;
                for (int i = 0; i < count; i++)
                {
                    if (random.NextDouble() < 0.5 + drift)
                    {
                        up++;
                        price += tick;
                    }
                    else
                    {
                        down++;
                        price -= tick;
                    }
                    high = Math.Max(high, price);
                    low = Math.Min(low, price);
                }
                return JsonSerializer.Serialize(new
                {
                    o = open,
                    h = high,
                    l = low,
                    c = price,
                    t = DateTime.UtcNow,
                    i = code,
                    r = down,
                    g = up,
                    rh = (int)Math.Round((open - low) / tick),
                    gh = (int)Math.Round((high - open) / tick),
                    v = (double)count
                });
            }
        }
    }
}
