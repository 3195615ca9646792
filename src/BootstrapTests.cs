/*
 * Runs a self-contained check of the bootstrap enrollment flow using in-memory fakes: a dictionary
 * keyed by LocalStore.PendingPath holds serialized pending activations, a generator counts
 * key-pair creations, and a saver counts writes. Successive PrepareActivation calls share this
 * state, so their order matters: the first bootstrap call creates and saves, and later calls are
 * checked for reuse. Each passing assertion increments a counter that Run returns, and the first
 * failing one throws with its message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
  internal static class BootstrapTests {
    public static Int32 Run() {
      Int32 count = 0;
      // Throws on the first false check, so the counter only reaches its full value when every
      // check passes; a complete run returns 11.
      Action<Boolean, String> assert = delegate(Boolean value, String message) {
        if (!value) throw new Exception(message);
        count++;
      };
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      Dictionary<String, String> persisted = new Dictionary<String, String>();
      Int32 generated = 0, saved = 0;
      // Returns the record saved under the flow's path, or null when nothing has been saved for
      // that flow yet.
      Func<Boolean, PendingActivation> load = delegate(Boolean flow) {
        String key = LocalStore.PendingPath(flow);
        return persisted.ContainsKey(key) ? serializer.Deserialize<PendingActivation>(persisted[key]) : null;
      };
      // Always yields the same fixed key pair, so matching keys alone cannot prove reuse; the
      // generated counter is what shows whether new keys were requested.
      Func<Task<String[]>> generate = delegate {
        generated++;
        return Task.FromResult(new String[] { "private-sentinel", "public-sentinel" });
      };
      Action<PendingActivation, Boolean> save = delegate(PendingActivation p, Boolean flow) {
        saved++;
        persisted[LocalStore.PendingPath(flow)] = serializer.Serialize(p);
      };
      PendingActivation first = Api.PrepareActivation(
        "https://control.example", "bootstrap:windows:v1", true,
        load, generate, save).GetAwaiter().GetResult();
      String body = Api.ActivationPayload(first, null, true);
      // Uses the same server and identity as the first call, so the payload must match byte for
      // byte while generated and saved stay at 1.
      PendingActivation second = Api.PrepareActivation(
        "https://control.example", "bootstrap:windows:v1", true,
        load, generate, save).GetAwaiter().GetResult();
      assert(generated == 1 && saved == 1 && Api.ActivationPayload(second, null, true) == body,
        "lost bootstrap response reuses persisted device keys and proof without allocating another identity");
      assert(second.PrivateKey == "private-sentinel" && second.PublicKey == "public-sentinel"
        && Api.ValidBootstrapToken(second.BootstrapToken),
        "retry preserves private/public key and bounded random proof");
      Dictionary<String, Object> bootstrap = serializer.Deserialize<Dictionary<String, Object>>(body);
      assert(!bootstrap.ContainsKey("code") && !bootstrap.ContainsKey("privateKey") && !body.Contains("private-sentinel"),
        "open access sends neither invitation nor private key");
      assert(((String)bootstrap["platform"]) == "windows" && ((String)bootstrap["bootstrapToken"]) == second.BootstrapToken,
        "bootstrap contract includes platform and secret retry proof");
      assert(first.Matches("https://control.example", "bootstrap:windows:v1")
        && !first.Matches("https://control.example", AccountPolicy.PendingIdentity("some-account")),
        "open enrollment is isolated from account activation identity");
      // The invitation flow uses a different pending path, so load finds nothing, and generate and
      // save each run once more. That leaves both counters at 2 for the next check.
      PendingActivation other = Api.PrepareActivation(
        "https://control.example", "PTK-OTHER-CODE", false,
        load, generate, save).GetAwaiter().GetResult();
      // This bootstrap retry comes after the invitation save. It must still rebuild the original
      // payload, which shows the invitation record did not replace the bootstrap one.
      PendingActivation retry = Api.PrepareActivation(
        "https://control.example", "bootstrap:windows:v1", true,
        load, generate, save).GetAwaiter().GetResult();
      assert(Api.ActivationPayload(retry, null, true) == body && generated == 2 && saved == 2,
        "failed invitation cannot overwrite lost bootstrap identity or proof");
      assert(LocalStore.PendingPath(true) != LocalStore.PendingPath(false) && other.BootstrapToken == null,
        "bootstrap pending storage is separate from invitation/account storage");
      Dictionary<String, Object> legacy = serializer.Deserialize<Dictionary<String, Object>>(
        Api.ActivationPayload(second, "PTK-TEST-CODE", false));
      assert(legacy.ContainsKey("code") && !legacy.ContainsKey("bootstrapToken"),
        "legacy invitation path never discloses bootstrap proof");
      // Relies on CreateBootstrapToken being random, so a fresh token should differ from the saved
      // one.
      assert(Api.CreateBootstrapToken() != second.BootstrapToken,
        "separate installations use independent random retry proofs");
      Boolean invalidSaved = false;
      // Only the in-memory record is altered. A token containing a newline must make
      // ActivationPayload throw InvalidOperationException rather than be sent.
      second.BootstrapToken = "known\ninvalid";
      try { Api.ActivationPayload(second, null, true); }
      catch (InvalidOperationException) { invalidSaved = true; }
      assert(invalidSaved, "corrupted saved proof cannot be sent or silently replaced");
      Boolean persistenceAbort = false;
      try {
        // The null load forces key generation, and the saver throws IOException. The check expects
        // that exception to propagate out of PrepareActivation.
        Api.PrepareActivation("https://control.example", "bootstrap:windows:v1", true,
            delegate { return null; }, generate, delegate { throw new System.IO.IOException("disk unavailable"); })
          .GetAwaiter().GetResult();
      } catch (System.IO.IOException) { persistenceAbort = true; }
      assert(persistenceAbort, "failure to persist enrollment proof aborts before any HTTP request");
      return count;
    }
  }
}
