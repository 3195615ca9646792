/*
 * Checks DeviceKeys and returns the number of checks that passed, throwing on the first one that
 * fails. It builds a well-formed three-line sample from fixed bytes, then mutates it to confirm
 * that Parse rejects each malformed variant with ArgumentException. It drives Generate with stub
 * validity checks and runners to test its error wrapping. Finally it runs the real component three
 * times: twice to generate keys and once with a fixed private key, so the bundled binary must be
 * present and valid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Quaratra;

internal static class DeviceKeysTests
{
    static byte[] Bytes(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(delegate(int i) { return Convert.ToByte(hex.Substring(i * 2, 2), 16); }).ToArray(); }
    public static int Run()
    {
        // expectReject passes only on ArgumentException, so any other exception type propagates
        // and ends the run.
        int count = 0; Action<bool,string> check = delegate(bool value, string message) { if (!value) throw new Exception(message); count++; }; Action<Action,string> expectReject = delegate(Action action, string message) { bool rejected = false; try { action(); } catch (ArgumentException) { rejected = true; } check(rejected, message); };
        // Applies the clamping Parse requires: &= 248 clears the low three bits, &= 127 clears the
        // top bit and |= 64 sets bit 6.
        var privateBytes = Bytes("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a"); privateBytes[0] &= 248; privateBytes[31] &= 127; privateBytes[31] |= 64;
        var privateKey = Convert.ToBase64String(privateBytes); var publicKey = Convert.ToBase64String(Bytes("85246a0b99c34da2b6b585877100b65115e365d9c514649fc1ad2a7dc19a9c0b"));
        string sample = "PrivateKey: " + privateKey + "\nPassword (PublicKey): " + publicKey + "\nHash32: " + Convert.ToBase64String(Enumerable.Repeat((byte)3, 32).ToArray()) + "\n";
        var pair = DeviceKeys.Parse(sample); check(pair[0] == privateKey && pair[1] == publicKey, "activation parses standard Curve25519 key pair instead of the Hash32 fingerprint");
        check(DeviceKeys.Parse(sample.Replace("\n", "\r\n"))[1] == publicKey, "activation accepts Windows line endings");
        // The second line now carries the Hash32 label, so Field's label check for the public key
        // fails.
        expectReject(delegate { DeviceKeys.Parse(sample.Replace("Password (PublicKey): ", "Hash32: ")); }, "activation refuses missing public key / duplicate field");
        expectReject(delegate { DeviceKeys.Parse(sample.Replace(publicKey, publicKey.TrimEnd('='))); }, "activation refuses URL/unpadded keys");
        // Thirty-two bytes encode as 43 characters plus one '='. Character 42 holds two unused
        // bits, which canonical text leaves zero, so its alphabet index is a multiple of 4.
        // Setting the lowest bit changes the character without changing the decoded bytes, which
        // breaks Field's round trip.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"; string nonCanonical = publicKey.Substring(0, 42) + alphabet[alphabet.IndexOf(publicKey[42]) | 1] + "=";
        expectReject(delegate { DeviceKeys.Parse(sample.Replace(publicKey, nonCanonical)); }, "activation refuses noncanonical base64 padding bits");
        expectReject(delegate { DeviceKeys.Parse(sample.Replace(publicKey, Convert.ToBase64String(new byte[32]))); }, "activation refuses zero public key");
        expectReject(delegate { DeviceKeys.Parse(sample.Replace(publicKey, privateKey)); }, "activation refuses identical private/public values");
        expectReject(delegate { DeviceKeys.Parse(sample.Replace(privateKey, Convert.ToBase64String(Enumerable.Repeat((byte)9, 32).ToArray()))); }, "activation refuses unclamped private key");
        expectReject(delegate { DeviceKeys.Parse(sample + "unexpected: extra\n"); }, "activation refuses additional output");
        // 513 characters exceed Parse's 512 limit.
        expectReject(delegate { DeviceKeys.Parse(new string('x', 513)); }, "activation limits process output size");

        int runs = 0;
        Func<Task<CommandResult>> run = delegate { runs++; return Task.FromResult(new CommandResult { Code = 0, Output = sample }); };
        // A false validity check must throw before the runner is called, which runs == 0 confirms.
        bool generated = false; try { DeviceKeys.Generate(() => false, run).GetAwaiter().GetResult(); } catch(InvalidOperationException) { generated = true; }
        check(generated && runs == 0, "untrusted or missing component cannot execute for enrollment");
        bool failedSafely = false; try { DeviceKeys.Generate(() => true, () => Task.FromResult(new CommandResult { Code = 1, Output = sample })).GetAwaiter().GetResult(); }
        catch(InvalidOperationException error) { failedSafely = !error.ToString().Contains(privateKey); }
        check(failedSafely, "key generation fails safely on vendor failure without exposing private output");
        bool timedOutSafely = false; try { DeviceKeys.Generate(() => true, () => { throw new TimeoutException(privateKey); }).GetAwaiter().GetResult(); }
        catch(InvalidOperationException error) { timedOutSafely = !error.ToString().Contains(privateKey) && error.Message.Contains("вовремя"); }
        check(timedOutSafely, "key-generation timeout has a safe actionable error");
        var start = DeviceKeys.StartInfo(); check(!start.UseShellExecute && start.CreateNoWindow && start.Arguments == "x25519 --std-encoding", "key generation has fixed arguments, no shell, no secret command-line arguments");

        // Two real generations must differ in both the private and public halves.
        var generatedPair = DeviceKeys.Create().GetAwaiter().GetResult(); var secondPair = DeviceKeys.Create().GetAwaiter().GetResult(); check(generatedPair[0] != secondPair[0] && generatedPair[1] != secondPair[1], "bundled key generation creates independent device identities");
        // Passes privateKey with -i, and the public key parsed from the output must equal the one
        // built from the fixed bytes.
        var official = Engine.Run(XrayTunnel.BinaryPath, "x25519 --std-encoding -i " + privateKey, null, 12000).GetAwaiter().GetResult();
        check(official.Code == 0 && DeviceKeys.Parse(official.Output)[1] == publicKey, "bundled X25519 matches RFC 7748 public-key vector");
        return count;
    }
}
