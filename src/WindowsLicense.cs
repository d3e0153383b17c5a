/*
 * Keeps a per-user licence seat in the registry, encrypted with DPAPI. The first read starts a
 * trial, and the seat becomes licensed once a server supplies a signed receipt and a short-lived
 * lease. Every read and write goes through WithSeat, which holds a named mutex, decrypts the seat,
 * applies an update and writes it back only if something changed. Valid checks tokens against the
 * embedded ECDSA public key and binds them to a hashed machine ID. Activate stores the receipt
 * that Refresh later needs, and Current turns the stored seat into a State.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace AgentGate;

internal static class WindowsLicense
{
    internal const string Product = "agentgate-windows";
    internal const string BuyUrl = "https://vendor.example/licensing/checkout.php?product=" + Product;
    /// <summary>
    /// Endpoint names are appended directly, so an override needs a trailing slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("AGENTGATE_LICENSE_URL") ?? "https://vendor.example/agentgate-windows/";
    private const string RegistryPath = @"Software\Syvalix Software\AgentGate Windows";
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMLpJF8gy8oy9z0mJ3F+h9AoeisxTB9QjpgEkn6g0/cZUCLX2ktU7WhTdaAxhNUWodbJoJwk7xkbxIj/YUufpwA==";
    /// <summary>
    /// Redirects are not followed, a call fails after 12 seconds, and responses larger than 32 KiB
    /// are rejected.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 32 * 1024
    };
    /// <summary>
    /// Computed on first use only; if the registry lookup throws, Lazy keeps rethrowing that same
    /// exception.
    /// </summary>
    private static readonly Lazy<string> Device = new(GetDevice);
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private const long Day = 86400;

    private static string GetDevice()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var machine))
            throw new IOException("Windows device ID unavailable.");
        // Only the first 16 bytes of the SHA-256 hash are kept, giving 32 lowercase hex
        // characters, so the raw MachineGuid is never sent.
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("agentgate-windows/" + machine.ToString("D"))).AsSpan(0, 16));
    }

    /// <summary>
    /// Started marks the trial start. LastSeen lets Status detect a clock set backwards. LastCheck
    /// throttles online lease checks.
    /// </summary>
    private sealed record Seat(long Started, long LastSeen, string Receipt = "", string Lease = "",
        long LastCheck = 0, bool Revoked = false);

    private static Seat WithSeat(Func<Seat, Seat> update)
    {
        using var mutex = new Mutex(false, @"Local\Syvalix.AgentGate.WindowsLicense");
        // An AbandonedMutexException still grants ownership, so it counts as acquiring the lock.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("License storage is busy."); }
        catch (AbandonedMutexException) { }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            var protectedValue = key.GetValue("Seat") as byte[];
            // With no stored value, a new trial starts now and is saved because protectedValue is
            // null.
            var seat = protectedValue == null
                ? new Seat(Now, Now)
                : JsonSerializer.Deserialize<Seat>(ProtectedData.Unprotect(protectedValue, null, DataProtectionScope.CurrentUser))
                  ?? throw new IOException("License state unavailable.");
            var before = seat;
            seat = update(seat);
            // LastSeen moves forward only once it is more than 60 seconds stale, so frequent reads
            // do not rewrite the registry.
            if (Now > seat.LastSeen + 60)
                seat = seat with { LastSeen = Now };
            // Record equality compares every field, so an unchanged seat is not written again.
            if (protectedValue == null || seat != before)
                key.SetValue("Seat", ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(seat), null, DataProtectionScope.CurrentUser),
                    RegistryValueKind.Binary);
            return seat;
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding, e.g. a 6-character value gets (4
    /// - 2) % 4 = 2 '=' signs and an 8-character value gets none.
    /// </summary>
    private static byte[] Decode(string value) => Convert.FromBase64String(
        value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));

    private static bool Valid(string token, bool lease)
    {
        if (token.Length is > 4096 or 0) return false;
        try
        {
            var parts = token.Split('.');
            // A token has exactly three dot-separated parts, and the first part selects receipt or
            // lease.
            if (parts.Length != 3 || parts[0] != (lease ? "AGWL1" : "AGW1")) return false;
            var payload = Decode(parts[1]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature covers the decoded payload bytes and is DER-encoded.
            if (!key.VerifyData(payload, Decode(parts[2]), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence)) return false;
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Any missing or mistyped property throws and is caught below as invalid.
            if (root.GetProperty("v").GetInt32() != 1
                || root.GetProperty("purpose").GetString() != (lease ? "lease" : "perpetual-seat")
                || root.GetProperty("product").GetString() != Product
                || root.GetProperty("device").GetString() != Device.Value)
                return false;
            if (!lease) return true;
            long issued = root.GetProperty("issued").GetInt64();
            long expires = root.GetProperty("expires").GetInt64();
            // An issue time up to 300 seconds in the future is tolerated, and a lease may last at
            // most 259500 seconds.
            return issued <= Now + 300 && expires >= Now && expires > issued && expires - issued <= 259500;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentException) { return false; }
    }

    internal record State(bool Allowed, string Label);

    private static State Status(Seat s)
    {
        // A LastSeen more than five minutes ahead of the clock means the clock was moved back.
        if (s.LastSeen > Now + 300)
            return new State(false, "Check the Windows clock");
        if (s.Revoked) return new State(false, "License inactive");
        // Once a receipt is stored, the trial no longer applies, and both the receipt and an
        // unexpired lease must validate.
        if (s.Receipt.Length > 0)
            return Valid(s.Receipt, false) && Valid(s.Lease, true)
                ? new State(true, "Licensed")
                : new State(false, "Online license check required");
        // The trial lasts 259200 seconds, and days are rounded up: 90000 seconds left gives (90000
        // + 86399) / 86400 = 2.
        long left = s.Started + 259200 - Now;
        return left <= 0
            ? new State(false, "Trial ended · activate AgentGate")
            : new State(true, "Trial · " + ((left + Day - 1) / Day) + " days left");
    }

    /// <summary>
    /// The identity update still goes through WithSeat, so LastSeen is refreshed.
    /// </summary>
    internal static State Current() => Status(WithSeat(s => s));

    private static async Task<JsonElement> Post(string endpoint, Dictionary<string, string> fields)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + endpoint)
        {
            Content = new FormUrlEncodedContent(fields)
        };
        req.Headers.UserAgent.ParseAdd("AgentGate-Windows/1.0.0");
        using var response = await Client.SendAsync(req).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        using var document = JsonDocument.Parse(bytes);
        // Clone keeps the element usable after the document is disposed.
        return document.RootElement.Clone();
    }

    private static Task<JsonElement> Lease(string receipt) =>
        Post("check.php", new() {
            ["receipt"] = receipt,
            ["device"] = Device.Value,
            ["version"] = "Windows 1.0.0"
        });

    internal static async Task Activate(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 64)
            throw new ArgumentException("Enter the Windows purchase key from your Syvalix email.");
        var result = await Post("activate.php", new() {
            ["key"] = key.Trim(), ["device"] = Device.Value, ["format"] = "json" })
            .ConfigureAwait(false);
        if (!result.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException(result.GetProperty("message").GetString());
        var receipt = result.GetProperty("receipt").GetString() ?? "";
        if (!Valid(receipt, false)) throw new InvalidDataException("Syvalix could not verify this PC’s activation receipt.");
        var lease = await Lease(receipt).ConfigureAwait(false);
        if (!lease.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException(lease.GetProperty("message").GetString());
        var token = lease.GetProperty("lease").GetString() ?? "";
        if (!Valid(token, true)) throw new InvalidDataException("The signed license check failed. Check your PC’s date and time.");
        // Nothing is stored until both the receipt and the lease have validated.
        WithSeat(s => s with { Receipt = receipt, Lease = token, LastCheck = Now, Revoked = false });
    }

    internal static async Task<State> Refresh(bool force = false)
    {
        bool due = false;
        // The decision is made inside the lock, and LastCheck is stamped before any network call,
        // so concurrent refreshes do not both fetch.
        Seat seat = WithSeat(s =>
        {
            // && binds tighter than ||. The check is skipped with no receipt, or when not forced
            // and the interval has not elapsed: 21600 seconds with a valid lease, 60 seconds
            // without.
            if (s.Receipt.Length == 0 || !force
                && Now < s.LastCheck + (Valid(s.Lease, true) ? 21600 : 60))
                return s;
            due = true;
            return s with { LastCheck = Now };
        });
        if (due)
        {
            try
            {
                var result = await Lease(seat.Receipt).ConfigureAwait(false);
                if (result.GetProperty("ok").GetBoolean())
                {
                    var token = result.GetProperty("lease").GetString() ?? "";
                    if (Valid(token, true))
                        WithSeat(s => s.Receipt == seat.Receipt
                            ? s with { Lease = token, Revoked = false }
                            : s);
                }
                else if (result.GetProperty("revoked").GetBoolean())
                    WithSeat(s => s.Receipt == seat.Receipt ? s with { Lease = "", Revoked = true } : s);
            }
            catch (HttpRequestException) { } // Offline grace
        }
        return Current();
    }
}
