/*
 * Shared fixtures for the tests: per-test temporary folders, a builder for an empty encrypted Pk2
 * archive, a fake HTTP handler, a progress sink that records reports as they come, and factories
 * for signed manifests, patch zips and client zips. Make.Key is one random Ed25519 key per test
 * run. It signs manifest bodies, and its public half is what tests give the launcher to verify
 * them.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorveVo.Launcher.Core;
using LorveVo.Pk2;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LorveVo.Tests;

/// <summary>A temporary folder, removed with the test.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Creates a uniquely named folder at construction, so test instances running in parallel never
    /// share files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lorvevo-").FullName;

    /// <summary>
    /// Only combines paths and creates nothing. A name may include subfolders that do not exist
    /// yet.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Removes everything the test left behind, subfolders included.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class Pk2Files
{
    public const string Key = "169841";

    /// <summary>An empty encrypted archive: the header and a root block holding ".".</summary>
    public static void MakeEmpty(string path, string key = Key)
    {
        // A 256-byte header followed by one block of 20 entries of 128 bytes each.
        var bytes = new byte[256 + 20 * 128];
        Encoding.ASCII.GetBytes("JoyMax File Manager!\n").CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(30), 0x01000002);
        bytes[34] = 1;
        // Encrypting a known string with the key and storing its first three bytes at offset 35 is
        // what lets Open reject an archive made with another key.
        var cipher = SilkroadBlowfish.ForPk2(key);
        var checksum = Encoding.ASCII.GetBytes("Joymax Pak File\0");
        cipher.Encrypt(checksum);
        checksum.AsSpan(0, 3).CopyTo(bytes.AsSpan(35));
        for (var i = 0; i < 20; i++)
        {
            var entry = new byte[128];
            if (i == 0)
            {
                entry[0] = (byte)Pk2EntryType.Folder;
                entry[1] = (byte)'.';
                // Offset 106 of the "." entry holds the position of the block it names. 256 is the
                // root block itself.
                BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(106), 256);
            }
            // Every entry is encrypted, the empty ones too, since the whole block is stored
            // encrypted.
            cipher.Encrypt(entry);
            entry.CopyTo(bytes, 256 + i * 128);
        }
        File.WriteAllBytes(path, bytes);
    }
}

/// <summary>Answers each request as the test says, and keeps what was asked.</summary>
public sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Records each request, so tests can check headers such as Range afterwards.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Ok(byte[] body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new ByteArrayContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // If answer throws, the exception leaves SendAsync directly; the dead-link and offline
        // tests rely on this.
        return Task.FromResult(answer(request));
    }
}

/// <summary>Reports kept as they come, not posted elsewhere as Progress does.</summary>
public sealed class Seen<T> : IProgress<T>
{
    public List<T> Reports { get; } = [];

    public void Report(T value)
    {
        // Reports may arrive from other threads, so writers lock the list; readers in the tests
        // lock the same object.
        lock (Reports)
            Reports.Add(value);
    }
}

public static class Make
{
    public static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());

    public static string PublicKey(Ed25519PrivateKeyParameters key) =>
        Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());

    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>The body signed as the update server signs it.</summary>
    public static string Signed(string body, Ed25519PrivateKeyParameters? key = null)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key ?? Key);
        var bytes = Encoding.UTF8.GetBytes(body);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The signature covers the body exactly as passed. The final "}" is then cut off and the
        // signature appended as the last property, so the body must end in "}" with nothing after
        // it.
        return body[..^1] + ",\"signature\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}";
    }

    public static string Json(Manifest manifest) =>
        JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public static Manifest Manifest(int latest, int minimum, FullClient full, params PatchInfo[] patches) =>
        new("live", latest, minimum, full, patches, new LauncherInfo("1.0.0", "", ""),
            new GatewayInfo("localhost", 15880), false, DateTimeOffset.UnixEpoch);

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var buffer = new MemoryStream();
        // The inner using disposes the ZipArchive before ToArray, so the zip's central directory
        // is already written into the buffer.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    /// <summary>A patch zip: patch.json with the ops, and the payloads.</summary>
    public static byte[] Patch(int from, int to, object[] ops, params (string Name, byte[] Data)[] files) =>
        Zip([("patch.json", JsonSerializer.SerializeToUtf8Bytes(new { from, to, ops })), .. files]);

    /// <summary>A client as a zip: the executable, a text file and a Media.pk2 that names a gateway.</summary>
    public static byte[] ClientZip(TempDir dir, string top = "")
    {
        // The template archive is built in the test's folder. It gets a division and port so
        // gateway pointing has something to rewrite.
        var media = dir["media-template.pk2"];
        Pk2Files.MakeEmpty(media);
        using (var archive = Pk2Archive.Open(media, Pk2Files.Key, true))
        {
            archive.WriteFile(GatewayFiles.DivisionInfo, GatewayFiles.Division(22, "DIV01", "old.example"));
            archive.WriteFile(GatewayFiles.GatePort, "15779"u8.ToArray());
        }
        // top is prefixed to every entry name, so a test can nest the whole client under one
        // folder in the zip.
        return Zip((top + "sro_client.exe", [0x4D, 0x5A]), (top + "readme.txt", "v1"u8.ToArray()),
            (top + "Media.pk2", File.ReadAllBytes(media)));
    }
}
