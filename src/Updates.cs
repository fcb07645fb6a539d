/*
 * Fetches, validates and downloads signed update manifests. Check requests a JSON manifest from
 * one allowed host and path prefix, caps it at 64 KiB, checks its version and hash format, and
 * verifies its ECDSA signature against an embedded public key. If the manifest contains a nested
 * Executable entry, Check validates and returns that entry instead. Download verifies the
 * signature again, streams the file to a temporary partial file capped at 512 MB, checks its
 * SHA-256 and only then moves it into place. The shared client does not follow redirects, and each
 * response URI is rechecked against the allowed location.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PublisherToPDF;

/// <summary>
/// Signature holds base64 ECDSA data. Executable has the same shape and carries its own version,
/// URL, hash and signature.
/// </summary>
internal sealed record UpdateManifest(
 string Version,
 string DownloadUrl,
 string Sha256,
 string Notes,
 string? Signature=null,
 UpdateManifest? Executable=null);

internal static class Updates
{
    public const string DefaultAddress="https://mironix.com/downloads/publisher-to-pdf/latest.json";
    public static readonly string SettingsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PublisherToPDF","update-server.txt");
    private const string PublicKey="""
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3B6dbrpDXu3mO2hlqqklHeiMam7D
KQRYonDFEdDu+pnWxNoTwcHwqJANVnWGKlxhpoeezTo4SDIe6ZK3snRdEA==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// With redirects turned off, a response cannot silently come from another host. The ten-minute
    /// timeout is long enough for large downloads.
    /// </summary>
    private static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};
    private static Version Normalize(string value) { var v=Version.Parse(value); return new(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)); }
    public static bool IsNewer(UpdateManifest manifest,string installedVersion) => Normalize(manifest.Version)>Normalize(installedVersion);

    /// <summary>
    /// The signed bytes are a JSON array of exactly these four strings in this order. The hash is
    /// uppercased, so its letter case does not change the signature. Signature and Executable are
    /// not covered.
    /// </summary>
    public static byte[] SignedData(UpdateManifest m)=>
        JsonSerializer.SerializeToUtf8Bytes(new[]{m.Version,m.DownloadUrl,m.Sha256.ToUpperInvariant(),m.Notes});

    public static void Verify(UpdateManifest m,string? testPublicKey=null)
    {
        try
        {
            using var ecdsa=ECDsa.Create();
            ecdsa.ImportFromPem(testPublicKey??PublicKey);
            // A missing signature counts as a failure. Malformed base64 raises FormatException,
            // which the filter below catches.
            if(m.Signature==null||!ecdsa.VerifyData(SignedData(m),Convert.FromBase64String(m.Signature),HashAlgorithmName.SHA256))
                throw new CryptographicException();
        }
        catch(Exception exception) when(exception is CryptographicException or FormatException or ArgumentException)
        {
            // Only cryptographic, format and argument errors become this message; any other
            // exception propagates unchanged.
            throw new IOException("Update information is unsigned or its signature is invalid. Contact support@mironix.com.",exception);
        }
    }

    private static Uri Trusted(string value)
    {
        Uri uri=Https(value);
        // The host must match exactly, the port must be 443, and the path prefix comparison is
        // case-sensitive.
        if(uri.Host!="mironix.com"||uri.Port!=443||!uri.AbsolutePath.StartsWith("/downloads/publisher-to-pdf/",StringComparison.Ordinal))
            throw new IOException("Updates must come from the Mironix download repository.");
        return uri;
    }

    /// <summary>
    /// Addresses carrying a username or password are rejected, as well as any non-HTTPS scheme.
    /// </summary>
    public static Uri Https(string address) { if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("Enter a valid HTTPS address without a username or password."); return uri; }

    public static async Task<UpdateManifest> Check(string address,HttpClient? client=null,string? testPublicKey=null)
    {
        // One 30-second token covers the request, the headers and the whole body read.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var request=new HttpRequestMessage(HttpMethod.Get,Trusted(address));
        // The no-cache headers keep an intermediate cache from serving a stale manifest.
        request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
        using var response=await (client??Client).SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        response.EnsureSuccessStatusCode();Trusted(response.RequestMessage!.RequestUri!.AbsoluteUri);
        using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
        using var buffer=new MemoryStream();
        var chunk=new byte[4096];int count;
        while((count=await stream.ReadAsync(chunk,timeout.Token))>0)
        {
            // The size is checked before each write, so a body over 65536 bytes fails without
            // buffering the excess.
            if(buffer.Length+count>65536) throw new IOException("Update information exceeds the supported size.");
            buffer.Write(chunk,0,count);
        }
        var manifest=JsonSerializer.Deserialize<UpdateManifest>(buffer.ToArray(),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??
            throw new IOException("Invalid update information.");
        if(!Version.TryParse(manifest.Version,out _) || string.IsNullOrEmpty(manifest.Sha256) ||
            manifest.Sha256.Length!=64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new IOException("Update information requires a version and a 64-character SHA-256 checksum.");
        // The download URL must pass the same host, port and path check as the manifest address.
        Trusted(manifest.DownloadUrl);
        Verify(manifest,testPublicKey);
        if(manifest.Executable is{} executable)
        {
            // The nested entry must repeat the outer version, have a valid 64-hex hash, and point
            // to an allowed URL ending in .exe.
            if(executable.Version!=manifest.Version || executable.Sha256==null || executable.Sha256.Length!=64 ||
               !executable.Sha256.All(Uri.IsHexDigit) || !Trusted(executable.DownloadUrl).AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid executable update information.");
            Verify(executable,testPublicKey);
            return executable;
        }
        return manifest;
    }

    public static async Task Download(UpdateManifest manifest,string destination,CancellationToken token,HttpClient? client=null,string? testPublicKey=null)
    {
        // A manifest that did not come through Check still needs a valid signature before anything
        // is fetched.
        Verify(manifest,testPublicKey);
        // The GUID keeps the partial file name unique, and FileMode.CreateNew fails rather than
        // reuse an existing file.
        string temp=destination+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            using(var response=await (client??Client).GetAsync(Trusted(manifest.DownloadUrl),HttpCompletionOption.ResponseHeadersRead,token))
            {
                response.EnsureSuccessStatusCode();
                Trusted(response.RequestMessage!.RequestUri!.AbsoluteUri);
                using var input=await response.Content.ReadAsStreamAsync(token);
                using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    var buffer=new byte[81920];long received=0;int count;
                    while((count=await input.ReadAsync(buffer,token))>0)
                    {
                        received+=count;
                        // 512 × 1024 × 1024 is 536,870,912 bytes; the running total is checked
                        // before each chunk is written.
                        if(received>512L*1024*1024) throw new IOException("Update ZIP exceeds the supported 512 MB size.");
                        await output.WriteAsync(buffer.AsMemory(0,count),token);
                    }
                }
                // The file is hashed from disk after the output stream has closed, so every
                // written byte is included.
                using(var hashInput=File.OpenRead(temp))
                {
                    if(!Convert.ToHexString(await SHA256.HashDataAsync(hashInput,token))
                       .Equals(manifest.Sha256,StringComparison.OrdinalIgnoreCase))
                        throw new IOException("The downloaded file failed its checksum check. It has not been installed.");
                }
                // The destination is replaced only after the checksum matches.
                File.Move(temp,destination,overwrite:true);
            }
        }
        finally
        {
            // After a failure or cancellation this removes the partial file; after a successful
            // move it no longer exists.
            if(File.Exists(temp)) File.Delete(temp);
        }
    }
}
