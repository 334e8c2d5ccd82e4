// A stand-in for LorveVo's update server, which can't be had here: it serves one folder (--root)
// so that the launcher can run against it. /manifest/{channel}.json is the folder's
// manifest/{channel}.json signed with a key of its own (made on the first start, kept in the
// folder, its public key printed at every start); /news is the folder's news.json for one locale;
// every other path is a file of the folder, with range requests for resumed downloads.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

var builder = WebApplication.CreateBuilder(args);
var root = Path.GetFullPath(builder.Configuration["root"]
    ?? throw new ArgumentException("Give the folder to serve: --root <folder>."));
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://localhost:5080");
}

var key = LoadKey(Path.Combine(root, ".manifest-key"));
Console.WriteLine("Manifest public key: " + Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()));

var app = builder.Build();

app.MapGet("/manifest/{channel}.json", (string channel) =>
{
    var path = Path.Combine(root, "manifest", channel + ".json");
    if (!File.Exists(path))
    {
        return Results.NotFound();
    }

    // What ManifestVerifier checks: the body, then its signature as the last member.
    var body = File.ReadAllText(path).Trim();
    var signer = new Ed25519Signer();
    signer.Init(true, key);
    var bytes = Encoding.UTF8.GetBytes(body);
    signer.BlockUpdate(bytes, 0, bytes.Length);
    var signature = Convert.ToBase64String(signer.GenerateSignature());
    return Results.Text(body[..^1] + ",\"signature\":\"" + signature + "\"}", "application/json");
});

app.MapGet("/news", (string? locale, int? limit) =>
{
    var path = Path.Combine(root, "news.json");
    var news = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null;
    var served = locale is not null && news?[locale] is JsonArray { Count: > 0 } ? locale : "en";
    var posts = (news?[served] as JsonArray ?? []).Take(limit ?? 8).Select(p => p?.DeepClone()).ToArray();
    return Results.Json(new JsonObject { ["locale"] = served, ["posts"] = new JsonArray(posts) });
});

// Dot-files, the signing key among them, are never served.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    ServeUnknownFileTypes = true,
});

app.Run();

static Ed25519PrivateKeyParameters LoadKey(string path)
{
    if (!File.Exists(path))
    {
        File.WriteAllText(path, Convert.ToBase64String(new Ed25519PrivateKeyParameters(new SecureRandom()).GetEncoded()));
    }
    return new Ed25519PrivateKeyParameters(Convert.FromBase64String(File.ReadAllText(path).Trim()));
}
