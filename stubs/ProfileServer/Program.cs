// Stands in for the profile server: keeps the drivers' profiles and pictures it is sent in memory
// and answers the requests of the window. Starts on http://localhost:5000; --urls moves it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var profiles = new ConcurrentDictionary<string, JsonObject>();
var pictures = new ConcurrentDictionary<string, (byte[] Bytes, string ContentType)>();

var app = WebApplication.Create(args);

// Profiles: the JSON as last stored.
app.MapGet("/profiles/{id}", (string id) =>
    profiles.TryGetValue(id, out var profile) ? Results.Text(profile.ToJsonString(), "application/json") : Results.NotFound());

app.MapPut("/profiles/{id}", async (string id, HttpRequest request) =>
{
    profiles[id] = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    return Results.Ok();
});

app.MapDelete("/profiles/{id}", (string id) => profiles.TryRemove(id, out _) ? Results.Ok() : Results.NotFound());

// Pictures: the file sent as driverPicture, which the profile's pictureUrl then points at.
app.MapGet("/pictures/{id}", (string id) =>
    pictures.TryGetValue(id, out var picture) ? Results.Bytes(picture.Bytes, picture.ContentType) : Results.NotFound());

app.MapPost("/pictures/{id}", async (string id, HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["driverPicture"];
    if (file == null) return Results.BadRequest();
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    pictures[id] = (stream.ToArray(), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
    if (profiles.TryGetValue(id, out var profile)) profile["pictureUrl"] = "/pictures/" + id;
    return Results.Ok();
});

app.MapDelete("/pictures/{id}", (string id) =>
{
    if (!pictures.TryRemove(id, out _)) return Results.NotFound();
    if (profiles.TryGetValue(id, out var profile)) profile["pictureUrl"] = "";
    return Results.Ok();
});

app.Run();
