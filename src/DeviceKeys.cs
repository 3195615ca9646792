/*
 * Produces a device key pair by running the bundled tunnel component's x25519 command and
 * accepting its output only as exactly three labelled lines. Create hash-checks the component
 * file, then Generate runs the process through Run, and Parse validates the text. Run reads
 * bounded stdout, drains stderr and enforces a timeout. Generate turns every failure into an
 * InvalidOperationException with a fixed message, so process output never travels inside an
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Quaratra;

internal static class DeviceKeys
{
    const string Failure = "Не удалось создать ключ устройства. Повторите попытку или переустановите Поток.";

    internal static Task<string[]> Create()
    {
        return Generate(delegate { return XrayTunnel.ValidFile(XrayTunnel.BinaryPath, XrayTunnel.BinarySha256); }, Run);
    }

    internal static async Task<string[]> Generate(Func<bool> componentValid, Func<Task<CommandResult>> run)
    {
        bool valid;
        try { valid = componentValid(); }
        catch { valid = false; }
        if (!valid) throw new InvalidOperationException("Компонент активации отсутствует или повреждён. Переустановите Поток.");
        try
        {
            var result = await run().ConfigureAwait(false);
            // Thrown only to reach the generic catch below, which replaces it with the fixed
            // Failure message.
            if (result == null || result.Code != 0) throw new InvalidOperationException();
            return Parse(result.Output);
        }
        catch (TimeoutException) { throw new InvalidOperationException("Компонент активации не ответил вовремя. Повторите попытку."); }
        catch { throw new InvalidOperationException(Failure); }
    }

    internal static string[] Parse(string output)
    {
        // Run keeps at most 513 characters, so longer output arrives here as exactly 513 and is
        // rejected.
        if (output == null || output.Length > 512) throw new ArgumentException("Некорректный ответ компонента активации.");
        // With CRLF normalised and trailing newlines trimmed, "a\nb\nc\n" yields three lines, and
        // any extra line fails the count.
        var lines = output.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        if (lines.Length != 3) throw new ArgumentException("Некорректный ответ компонента активации.");
        var privateKey = Field(lines[0], "PrivateKey: ");
        var publicKey = Field(lines[1], "Password (PublicKey): ");
        // The Hash32 line is validated, but its value is discarded.
        Field(lines[2], "Hash32: ");
        var decoded = Convert.FromBase64String(privateKey);
        try
        {
            // Requires a clamped X25519 scalar: byte 0 has its low three bits clear, and byte 31
            // has its top bit clear and bit 6 set. For example, a key of all 9 bytes fails because
            // 9 & 7 is 1.
            if ((decoded[0] & 7) != 0 || (decoded[31] & 128) != 0 || (decoded[31] & 64) != 64 || privateKey == publicKey)
                throw new ArgumentException("Некорректная пара ключей устройства.");
        }
        finally { Array.Clear(decoded, 0, decoded.Length); }
        return new[] { privateKey, publicKey };
    }

    static string Field(string line, string label)
    {
        if (!line.StartsWith(label, StringComparison.Ordinal)) throw new ArgumentException("Некорректный ответ компонента активации.");
        var value = line.Substring(label.Length);
        Validation.Key(value);
        var decoded = Convert.FromBase64String(value);
        // Re-encoding must reproduce the input exactly. Text with its unused trailing bits set
        // decodes to the same bytes but encodes differently, so it is rejected.
        try { if (Convert.ToBase64String(decoded) != value) throw new ArgumentException("Некорректный ключ устройства."); }
        finally { Array.Clear(decoded, 0, decoded.Length); }
        return value;
    }

    internal static ProcessStartInfo StartInfo()
    {
        var startInfo = new ProcessStartInfo(XrayTunnel.BinaryPath, "x25519 --std-encoding")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = XrayTunnel.ComponentFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        // The key list is copied first because entries are removed while looping.
        foreach (string name in startInfo.EnvironmentVariables.Keys.Cast<string>().ToArray())
            if (name.IndexOf("proxy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.StartsWith("XRAY_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("V2RAY_", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("SSL_CERT_FILE", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("SSL_CERT_DIR", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("GODEBUG", StringComparison.OrdinalIgnoreCase))
                startInfo.EnvironmentVariables.Remove(name);
        return startInfo;
    }

    async static Task<CommandResult> Run()
    {
        using (var process = new Process { StartInfo = StartInfo() })
        {
            process.Start();
            // Both streams are read concurrently before waiting, so a filled stderr pipe cannot
            // stall the child. A maximum of 0 drains stderr but keeps nothing.
            var output = ReadBounded(process.StandardOutput, 513);
            var error = ReadBounded(process.StandardError, 0);
            process.StandardInput.Close();
            // WaitForExit blocks, so it runs on a pool thread. After 12 seconds the process is
            // killed and given one second to exit.
            if (!await Task.Run(delegate { return process.WaitForExit(12000); }).ConfigureAwait(false))
            {
                try { process.Kill(); process.WaitForExit(1000); } catch { }
                throw new TimeoutException();
            }
            await error.ConfigureAwait(false);
            return new CommandResult { Code = process.ExitCode, Output = await output.ConfigureAwait(false) };
        }
    }

    static async Task<string> ReadBounded(StreamReader reader, int maximum)
    {
        var builder = new StringBuilder();
        var buffer = new char[256];
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
                if (builder.Length < maximum) builder.Append(buffer, 0, Math.Min(read, maximum - builder.Length));
            return builder.ToString();
        }
        finally { Array.Clear(buffer, 0, buffer.Length); }
    }
}
