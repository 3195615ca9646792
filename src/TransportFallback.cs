/*
 * Chooses a connection profile by probing candidates in order and stops at the first success or at
 * the first failure not worth retrying. The candidates are the given profile if it has an
 * XrayPool, an HTTPS-pool variant if it has an XrayHttpsPool, and then a copy without pools. The
 * access check runs before and after every probe, so revoked access aborts with
 * AccessRevokedException. LegacyCandidate and LiveProfile build the profile copies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra;

internal sealed class TransportSelection
{
    internal DeviceProfile Profile;
    internal InternetProbeResult Proof;
    internal bool UsesHttpsFallback;
}

internal static class TransportFallback
{
    /// <summary>
    /// The production overload probes each candidate through TransportProbe.Check, comparing egress
    /// against the candidate's expected IPs.
    /// </summary>
    internal static Task<TransportSelection> Select(
        DeviceProfile profile,
        CancellationToken token,
        string sourceIpv4,
        Func<bool> accessCurrent)
    {
        return Select(profile, (candidate, cancellation) =>
            TransportProbe.Check(
                candidate,
                (proxy, stop) => VpnDiagnostics.ProbeExpectedEgress(
                    XrayPoolPolicy.ExpectedIps(candidate), proxy, stop),
                cancellation,
                sourceIpv4), token, accessCurrent);
    }

    internal static async Task<TransportSelection> Select(
        DeviceProfile profile,
        Func<DeviceProfile, CancellationToken, Task<InternetProbeResult>> check,
        CancellationToken token,
        Func<bool> accessCurrent = null)
    {
        // The token is checked before the null check, so a cancelled token throws even when check
        // is null.
        token.ThrowIfCancellationRequested();
        if (check == null) throw new ArgumentNullException("check");
        XrayTunnel.ValidateProfile(profile);
        // Without a caller-supplied access check, a PoolAccessLease on the profile is read on
        // every call.
        if (accessCurrent == null)
        {
            var lease = new PoolAccessLease(profile, null, null);
            accessCurrent = () => lease.Current;
        }
        var candidates = new List<DeviceProfile>();
        if (profile.XrayPool != null) candidates.Add(profile);
        if (profile.XrayHttpsPool != null)
        {
            var https = LegacyCandidate(profile);
            https.XrayPool = profile.XrayPool;
            https.XrayHttpsPool = profile.XrayHttpsPool;
            https.UseHttpsPool = true;
            candidates.Add(https);
        }
        // With both pools the list is [profile, HTTPS variant, pool-less copy]; with only
        // XrayHttpsPool it is [HTTPS variant, copy]; with neither it is just [profile]. The list
        // is never empty, so last is always set.
        candidates.Add(candidates.Count == 0 ? profile : LegacyCandidate(profile));
        TransportSelection last = null;
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            RequireAccess(accessCurrent);
            var proof = await check(candidate, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            RequireAccess(accessCurrent);
            // The raw probe result passes through CheckedResult with the candidate's expected IPs
            // before it decides whether the loop continues.
            proof = TransportProbe.CheckedResult(proof, XrayPoolPolicy.ExpectedIps(candidate));
            last = new TransportSelection
            {
                Profile = candidate,
                Proof = proof,
                UsesHttpsFallback = !ReferenceEquals(candidate, profile)
            };
            // Only the four failures listed in Retryable move on to the next candidate. If every
            // candidate fails that way, the last candidate's result is returned.
            if (proof.Success || !Retryable(proof.Failure)) return last;
        }
        return last;
    }

    private static bool Retryable(string failure)
    {
        // The comparison is exact and case-sensitive; a null or any other string counts as final.
        return failure == "timeout" || failure == "network" || failure == "dns" || failure == "response";
    }

    private static void RequireAccess(Func<bool> current)
    {
        if (!current()) throw new AccessRevokedException();
    }

    internal static DeviceProfile LiveProfile(DeviceProfile source, DeviceProfile selected)
    {
        XrayTunnel.ValidateProfile(source);
        XrayTunnel.ValidateProfile(selected);
        // The selected profile is returned unchanged unless the source has both pools and the
        // selection is a pool candidate. A pool-less copy, for instance, comes back as it is.
        if (source.XrayPool == null || source.XrayHttpsPool == null ||
            (selected.XrayPool == null && !selected.UseHttpsPool)) return selected;
        var combined = LegacyCandidate(source);
        combined.XrayPool = source.XrayPool;
        combined.XrayHttpsPool = source.XrayHttpsPool;
        combined.UseCombinedPool = true;
        XrayTunnel.ValidateProfile(combined);
        return combined;
    }

    internal static DeviceProfile LegacyCandidate(DeviceProfile source)
    {
        XrayTunnel.ValidateProfile(source);
        // Only these fields are copied; pool fields and pool flags are not, so Select and
        // LiveProfile set them afterwards.
        var result = new DeviceProfile
        {
            ServerUrl = source.ServerUrl,
            DeviceId = source.DeviceId,
            AccessToken = source.AccessToken,
            PrivateKey = source.PrivateKey,
            PublicKey = source.PublicKey,
            Tunnel = source.Tunnel,
            Xray = source.Xray,
            ExpiresAt = source.ExpiresAt,
            FilterAds = source.FilterAds
        };
        XrayTunnel.ValidateProfile(result);
        return result;
    }
}
