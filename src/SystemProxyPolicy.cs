/*
 * Turns a device profile into three things for a local HTTP proxy: an Xray configuration, a hash
 * of the settings that shape it, and a PAC script that points browsers at it. BuildConfig takes
 * the tunnel configuration, swaps its inbounds for one loopback HTTP listener, rebinds its routing
 * rules and removes the DNS outbound. SystemProxyDependencies holds replaceable delegates, most
 * with defaults, for starting the transport and PAC server, taking a proxy settings lease,
 * refreshing pools and probing egress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
    internal static class SystemProxyPolicy {
        internal const string InboundTag="quaratra-system-proxy";
        internal static string BuildConfig(DeviceProfile profile,int port) {
            // Both bounds are inclusive, so ports below 1024 are rejected.
            if(port<1024||port>65535) throw new ArgumentException("Некорректный порт локального прокси.");
            var serializer=new JavaScriptSerializer{MaxJsonLength=4194304};
            // The tunnel configuration is parsed into dictionaries so that its inbounds, rules and
            // outbounds can be edited in place.
            var config=serializer.Deserialize<Dictionary<string,object>>(XrayTunnel.BuildConfig(profile,"Quaratra-Xray-00000000","auto",null));
            // All tunnel inbounds are replaced by a single HTTP listener bound only to 127.0.0.1.
            config["inbounds"]=new[]{new Dictionary<string,object> {
                {"tag",InboundTag},{"listen","127.0.0.1"},{"port",port},{"protocol","http"},{"sniffing",RussianRoutingPolicy.Sniffing()},{"settings",new Dictionary<string,object> {{"allowTransparent",false}}}
            }};
            var routing=(Dictionary<string,object>)config["routing"];
            var rules=new List<object>();
            if(profile.FilterAds)rules.Add(new Dictionary<string,object> {
                {"type","field"},{"inboundTag",new[]{InboundTag}},{"ip",new[]{"0.0.0.0/32","127.0.0.0/8"}},{"outboundTag","quaratra-system-block"}
            });
            foreach(var rule in ((System.Collections.IEnumerable)routing["rules"]).Cast<Dictionary<string,object>>()) {
                object tunnel;
                // Rules aimed at quaratra-dns are dropped, because that outbound is removed below.
                if(rule.TryGetValue("outboundTag",out tunnel)&&(string)tunnel=="quaratra-dns")continue;
                object inbounds;
                // A rule bound to quaratra-tun is rebound to the proxy inbound. Other tags pass
                // through unchanged.
                if(rule.TryGetValue("inboundTag",out inbounds))rule["inboundTag"]=((System.Collections.IEnumerable)inbounds).Cast<string>().Select(tag=>tag=="quaratra-tun"?InboundTag:tag).ToArray();
                rules.Add(rule);
            }
            routing["rules"]=rules;
            var outbounds=((System.Collections.IEnumerable)config["outbounds"]).Cast<Dictionary<string,object>>().Where(value=>(string)value["tag"]!="quaratra-dns").ToList();
            if(profile.FilterAds) {
                // VLESS outbounds get ForceIPv4 only when ad filtering is on.
                foreach(var value in outbounds.Where(value=>(string)value["protocol"]=="vless"))
                    value["targetStrategy"]="ForceIPv4";
                outbounds.Add(new Dictionary<string,object> {{"tag","quaratra-system-block"},{"protocol","blackhole"},{"settings",new object()}});
            }
            config["outbounds"]=outbounds;
            return serializer.Serialize(config);
        }
        internal static string Identity(DeviceProfile profile) {
            // With UseCombinedPool, both pools count. With only UseHttpsPool, https is true and
            // reality is false. With neither flag and XrayPool non-null, only reality is true.
            return Identity(profile,profile.UseHttpsPool||profile.UseCombinedPool,
                profile.UseCombinedPool||(!profile.UseHttpsPool&&profile.XrayPool!=null));
        }
        internal static string Identity(DeviceProfile profile,bool https,bool reality) {
            // An excluded pool serializes as null, so switching a pool on or off changes the hash.
            var value=new JavaScriptSerializer().Serialize(new {
                profile.Xray,
                Pool=reality?profile.XrayPool:null,
                Https=https?profile.XrayHttpsPool:null,
                Ads=profile.FilterAds
            });
            using(var digest=SHA256.Create()) {
                // The result is a Base64 SHA-256 of the JSON, and equal settings give equal
                // strings.
                return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
        internal static string Pac(int proxyPort) {
            if(proxyPort<1024||proxyPort>65535) throw new ArgumentException("Некорректный порт локального прокси.");
            return "function FindProxyForURL(url, host) { host=host.toLowerCase().replace(/\\.$/,'');"
                +"if(host==='localhost'||host==='[::1]'||host==='::1'||(host.indexOf(':')<0&&isPlainHostName(host))"
                +"||dnsDomainIs(host,'.local')) return 'DIRECT';"
                +"if(/^[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+$/.test(host)&&(isInNet(host,'127.0.0.0','255.0.0.0')"
                +"||isInNet(host,'10.0.0.0','255.0.0.0')||isInNet(host,'172.16.0.0','255.240.0.0')"
                +"||isInNet(host,'192.168.0.0','255.255.0.0')||isInNet(host,'169.254.0.0','255.255.0.0'))) return 'DIRECT';"
                +"return 'PROXY 127.0.0.1:"+proxyPort+"';}";
        }
    }
    internal sealed class SystemProxyDependencies {
        internal Func<DeviceProfile,CancellationToken,Func<bool>,Task<TransportSelection>> SelectTransport;
        internal Func<double> Clock;
        internal Func<DateTime> Utc;
        internal Func<DeviceProfile,CancellationToken,Task<ISystemProxyTransport>> StartTransport=SystemProxyTransport.Start;
        internal Func<int,ISystemProxyPac> StartPac=port=>new SystemProxyPacServer(port);
        /// <summary>
        /// Recovery runs before each lease is created.
        /// </summary>
        internal Func<ProxySettingsLease> Lease=()=>{ProxyRecovery.Recover();return ProxyRecovery.CreateLease();};
        internal Func<DeviceProfile,Func<Action,bool>,CancellationToken,Task> Refresh=
            (profile,guard,token)=>XrayPoolPolicy.RefreshForConnection(profile,guard,token);
        internal Func<string[],IWebProxy,CancellationToken,Task<InternetProbeResult>> Probe=VpnDiagnostics.ProbeExpectedEgress;
        internal bool Automatic=true;
    }
}
