// Part of the strike server stand-in: the routes under /fjapps/strike that the client posts JSON to.
// Sign-in and password reset are open; every other route wants a "token" header from a sign-in.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StrikeServer
{
    public static class Api
    {
        public static void Map(WebApplication app, Store store)
        {
            var open = app.MapGroup("/fjapps/strike");

            open.MapPost("/login", (JsonObject body, HttpContext ctx) =>
            {
                lock (store)
                {
                    var user = store.Users.FirstOrDefault(u => u.username == (string)body["username"] && u.password == (string)body["password"]);
                    if (user == null)
                    {
                        return Results.Text("Invalid username or password", statusCode: StatusCodes.Status401Unauthorized);
                    }
                    // A new token at each sign-in; the hub lives at this same address.
                    var token = Guid.NewGuid().ToString("N");
                    store.Tokens[token] = user.userid;
                    return Results.Json(new { user.userid, user.username, serverUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}", token });
                }
            });

            open.MapPost("/requestpasswordcode", (JsonObject body) =>
            {
                lock (store)
                {
                    var username = (string)body["username"];
                    if (!store.Users.Any(u => u.username == username))
                    {
                        return Results.NotFound("Unknown user");
                    }
                    // The console stands in for the mail that carries the code.
                    var code = Random.Shared.Next(100000, 1000000).ToString();
                    store.ResetCodes[username] = code;
                    Console.WriteLine($"Password reset code for {username}: {code}");
                    return Results.Ok();
                }
            });

            open.MapPost("/updatepassword", (JsonObject body) =>
            {
                lock (store)
                {
                    var username = (string)body["username"];
                    if (!store.ResetCodes.TryGetValue(username, out var code) || code != (string)body["code"])
                    {
                        return Results.Unauthorized();
                    }
                    store.ResetCodes.Remove(username);
                    store.Users.First(u => u.username == username).password = (string)body["password"];
                    return Results.Ok();
                }
            });

            var api = app.MapGroup("/fjapps/strike").AddEndpointFilter(async (context, next) =>
            {
                lock (store)
                {
                    if (!store.Tokens.ContainsKey(context.HttpContext.Request.Headers["token"].ToString()))
                    {
                        return Results.Unauthorized();
                    }
                }
                return await next(context);
            });

            api.MapPost("/getprofiles", (HttpContext ctx) =>
            {
                lock (store)
                {
                    return Results.Json(store.Profiles.Where(p => p.UserID == UserOf(store, ctx)).ToList());
                }
            });

            api.MapPost("/CreateDefaultWorkspaceAndMigrate", (HttpContext ctx) =>
            {
                lock (store)
                {
                    var user = UserOf(store, ctx);
                    if (!store.Profiles.Any(p => p.UserID == user))
                    {
                        store.Profiles.Add(new Profile { StrikeProfileID = store.NextId(), Name = "Default", IsDefault = true, UserID = user });
                    }
                    return Results.Json(true);
                }
            });

            // ID 0 adds a profile; any other ID renames that profile.
            api.MapPost("/SaveWorkspace", (Profile body, HttpContext ctx) =>
            {
                lock (store)
                {
                    var user = UserOf(store, ctx);
                    if (body.StrikeProfileID == 0)
                    {
                        store.Profiles.Add(new Profile { StrikeProfileID = store.NextId(), Name = body.Name, DeviceID = body.DeviceID, UserID = user });
                        return Results.Json(true);
                    }
                    var profile = store.Profiles.FirstOrDefault(p => p.StrikeProfileID == body.StrikeProfileID && p.UserID == user);
                    if (profile != null)
                    {
                        profile.Name = body.Name;
                    }
                    return Results.Json(profile != null);
                }
            });

            // A new profile holding copies of the source profile's selections and layouts; each copied
            // layout's XML names its panels ("Panel_{selection ID}") by the copies' IDs.
            api.MapPost("/SaveAsWorkspace", (Profile body, HttpContext ctx) =>
            {
                lock (store)
                {
                    var user = UserOf(store, ctx);
                    var source = store.Profiles.FirstOrDefault(p => p.StrikeProfileID == body.StrikeProfileID && p.UserID == user);
                    if (source == null)
                    {
                        return Results.Json(false);
                    }
                    var copy = new Profile { StrikeProfileID = store.NextId(), Name = body.Name, PositiveColor = source.PositiveColor, NegativeColor = source.NegativeColor, DeviceID = source.DeviceID, UserID = user };
                    store.Profiles.Add(copy);
                    var sourceLayouts = store.Layouts.Where(l => l.ProfileID == source.StrikeProfileID).ToList();
                    var layoutIds = sourceLayouts.ToDictionary(l => l.Id, l => store.NextId());
                    var selectionIds = new Dictionary<int, int>();
                    foreach (var selection in store.Selections.Where(s => s.ProfileID == source.StrikeProfileID).ToList())
                    {
                        var data = (JsonObject)selection.Data.DeepClone();
                        data["ID"] = selectionIds[selection.ID] = store.NextId();
                        data["LayoutId"] = layoutIds.GetValueOrDefault(selection.LayoutId);
                        store.Selections.Add(new Selection { ProfileID = copy.StrikeProfileID, Data = data });
                    }
                    foreach (var layout in sourceLayouts)
                    {
                        store.Layouts.Add(new Layout
                        {
                            Id = layoutIds[layout.Id],
                            ProfileID = copy.StrikeProfileID,
                            LayoutXML = layout.LayoutXML == null ? null : Regex.Replace(layout.LayoutXML, @"Panel_(\d+)",
                                m => selectionIds.TryGetValue(int.Parse(m.Groups[1].Value), out var id) ? $"Panel_{id}" : m.Value),
                            X = layout.X,
                            Y = layout.Y,
                            Height = layout.Height,
                            Width = layout.Width,
                            Active = layout.Active
                        });
                    }
                    return Results.Json(true);
                }
            });

            api.MapPost("/DeleteWorkspace", (Profile body, HttpContext ctx) =>
            {
                lock (store)
                {
                    var removed = store.Profiles.RemoveAll(p => p.StrikeProfileID == body.StrikeProfileID && p.UserID == UserOf(store, ctx)) > 0;
                    if (removed)
                    {
                        store.Selections.RemoveAll(s => s.ProfileID == body.StrikeProfileID);
                        store.Layouts.RemoveAll(l => l.ProfileID == body.StrikeProfileID);
                    }
                    return Results.Json(removed);
                }
            });

            api.MapPost("/SetDefaultProfile", (Profile body, HttpContext ctx) =>
            {
                lock (store)
                {
                    foreach (var profile in store.Profiles.Where(p => p.UserID == UserOf(store, ctx)))
                    {
                        profile.IsDefault = profile.StrikeProfileID == body.StrikeProfileID;
                    }
                    return Results.Ok();
                }
            });

            api.MapPost("/getcategories", () =>
            {
                lock (store)
                {
                    return Results.Json(store.Categories);
                }
            });

            // Each instrument of the category (0: all) with a placeholder selection first, then every
            // active selection of it saved in the profile, those in layouts too.
            api.MapPost("/getinstrumentsv3", (JsonObject body, HttpContext ctx) =>
            {
                lock (store)
                {
                    var catid = (int)body["catid"];
                    var profileId = ProfileOf(ctx);
                    return Results.Json(store.Instruments.Where(i => catid == 0 || i.CatID == catid).Select(i => new
                    {
                        i.ID,
                        i.Code,
                        i.Name,
                        i.CatID,
                        CatName = store.Categories.First(c => c.ID == i.CatID).Name,
                        UserSelections = new[] { new JsonObject { ["ID"] = 0, ["InstID"] = i.ID, ["CodeID"] = i.Code, ["Title"] = i.Code, ["active"] = false } }
                            .Concat(store.Selections.Where(s => s.ProfileID == profileId && s.InstID == i.ID && ((bool?)s.Data["active"] ?? false)).Select(s => s.Data))
                    }).ToList());
                }
            });

            // ID 0 stores a new selection under a new ID; any other ID replaces the stored one.
            api.MapPost("/AddUserInstrumentv3", (JsonObject body, HttpContext ctx) =>
            {
                lock (store)
                {
                    body.Remove("ScoreInfo");
                    if ((int)body["ID"] == 0)
                    {
                        body["ID"] = store.NextId();
                    }
                    store.Selections.RemoveAll(s => s.ID == (int)body["ID"]);
                    store.Selections.Add(new Selection { ProfileID = ProfileOf(ctx), Data = body });
                    return Results.Json((int)body["ID"]);
                }
            });

            api.MapPost("/GetUserLayoutv3", (HttpContext ctx) =>
            {
                lock (store)
                {
                    var profileId = ProfileOf(ctx);
                    return Results.Json(store.Layouts.Where(l => l.ProfileID == profileId).Select(l => new
                    {
                        l.Id,
                        l.LayoutXML,
                        l.X,
                        l.Y,
                        l.Height,
                        l.Width,
                        l.Active,
                        UserSelections = store.Selections.Where(s => s.ProfileID == profileId && s.LayoutId == l.Id).Select(s => s.Data).ToList()
                    }).ToList());
                }
            });

            api.MapPost("/AddUserInstrumentLayoutv3", (Layout body, HttpContext ctx) => SaveLayout(store, body, ProfileOf(ctx), false));
            api.MapPost("/AddUserInstrumentLayoutXMLv3", (Layout body, HttpContext ctx) => SaveLayout(store, body, ProfileOf(ctx), true));

            api.MapPost("/DeleteUserInstrumentLayoutXMLv3", (Layout body) =>
            {
                lock (store)
                {
                    store.Layouts.RemoveAll(l => l.Id == body.Id);
                    store.Selections.RemoveAll(s => s.LayoutId == body.Id);
                    return Results.Json(true);
                }
            });
        }

        /// <summary>
        /// ID 0 (or one not stored) adds the layout; else its size and place are updated, and its XML
        /// too when withXml is set. Answers the layout's ID.
        /// </summary>
        private static IResult SaveLayout(Store store, Layout body, int profileId, bool withXml)
        {
            lock (store)
            {
                var layout = store.Layouts.FirstOrDefault(l => l.Id == body.Id && body.Id != 0);
                if (layout == null)
                {
                    layout = new Layout { Id = store.NextId(), ProfileID = profileId, LayoutXML = body.LayoutXML, Active = true };
                    store.Layouts.Add(layout);
                }
                else if (withXml)
                {
                    layout.LayoutXML = body.LayoutXML;
                }
                layout.X = body.X;
                layout.Y = body.Y;
                layout.Height = body.Height;
                layout.Width = body.Width;
                return Results.Json(layout.Id);
            }
        }

        private static int UserOf(Store store, HttpContext ctx)
        {
            return store.Tokens[ctx.Request.Headers["token"].ToString()];
        }

        private static int ProfileOf(HttpContext ctx)
        {
            return int.TryParse(ctx.Request.Headers["profileID"], out var id) ? id : 0;
        }
    }
}
