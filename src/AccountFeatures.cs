/*
 * Turns the account server's loosely typed JSON maps into checked plans, device-upgrade quotes, a
 * purchase policy, payment methods and payment links, and reads the current device's access status
 * over HTTP. Nearly every reader funnels numbers through Number and arrays through Items, so
 * malformed data either throws InvalidOperationException with a user-facing message or is skipped
 * item by item. PurchasePolicy is the shared base: RenewalPlans and OrderAllowed rebuild it from
 * the summary on every call. Payment checks layer in a fixed order: PaymentMethods picks the
 * usable method ids, ValidatePaymentAmount checks one method's limits, and ValidateOrderAmount
 * accepts an amount if any method allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Quaratra
{
    /// <summary>
    /// Property names mirror the fields of the device access response; ReadAccess fills it by
    /// deserializing JSON and then passes it through ValidateInfo.
    /// </summary>
    public sealed class DeviceAccessInfo
    {
        public bool active { get; set; }
        public string expiresAt { get; set; }
        public int maxDevices { get; set; }
        public int usedDevices { get; set; }
        public int remainingDevices { get; set; }
        public bool trial { get; set; }
        public bool accountLinked { get; set; }
    }

    public sealed class AccountPlan
    {
        public string Id;
        public string Name;
        public int Months;
        public int Devices;
        public int PriceRub;

        /// <summary>
        /// Price uses Russian grouping, e.g. 3 devices at 12990 shows as "3 устр. · 12 990 ₽".
        /// </summary>
        public override string ToString()
        {
            return Devices + " устр. · " + PriceRub.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
        }
    }

    /// <summary>
    /// A quote for growing the device count on the current subscription; Devices is the new total,
    /// not the number added.
    /// </summary>
    public sealed class AccountDeviceUpgrade
    {
        public int Devices;
        public int FromDevices;
        public int PriceRub;
        public string ExpiresAt;
        /// <summary>
        /// For example, Devices 5, FromDevices 3 and PriceRub 1500 give "+2 мест · всего 5 · 1 500
        /// ₽".
        /// </summary>
        public override string ToString()
        {
            return "+" + (Devices - FromDevices) + " мест · всего " + Devices + " · " +
                PriceRub.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
        }
    }

    /// <summary>
    /// Defaults apply when the summary has neither a subscription nor a purchase policy.
    /// </summary>
    public sealed class AccountPurchasePolicy
    {
        public int MinimumDevices = 1;
        public int CurrentDevices = 1;
        public int RenewalMonths = 1;
        public bool RenewalDevicesOnly;
        public List<AccountDeviceUpgrade> Upgrades = new List<AccountDeviceUpgrade>();
    }

    public static class AccountFeatures
    {

        /// <summary>
        /// Starts from the subscription's maxDevices for both the minimum and the current count,
        /// then lets a purchasePolicy block replace them. Upgrade entries are all-or-nothing: any
        /// quote that does not raise the count, falls below the minimum, starts from a count other
        /// than the current one, or lacks a parseable expiry throws for the whole policy. Quotes
        /// are returned sorted by target device count.
        /// </summary>
        public static AccountPurchasePolicy PurchasePolicy(IDictionary<string, object> summary)
        {
            var policy = new AccountPurchasePolicy();
            var sub = AccountApi.Map(summary, "subscription");
            if (sub != null)
                policy.MinimumDevices = policy.CurrentDevices = Number(sub, "maxDevices", 1, 100);
            var value = AccountApi.Map(summary, "purchasePolicy");
            if (value == null) return policy;
            policy.MinimumDevices = Number(value, "minimumDevices", 1, 100);
            policy.CurrentDevices = Number(value, "currentDevices", 1, 100);
            policy.RenewalMonths = Number(value, "renewalMonths", 1, 36);
            policy.RenewalDevicesOnly = AccountApi.Flag(value, "renewalDevicesOnly");
            foreach (var item in Items(value, "deviceUpgrades"))
            {
                int devices = Number(item, "devices", 1, 100);
                int fromDevices = Number(item, "fromDevices", 1, 100);
                int price = Number(item, "priceRub", 1, 10000000);
                string expiresAt = AccountApi.Text(item, "expiresAt");
                DateTime ignored;
                if (devices <= fromDevices || devices < policy.MinimumDevices || fromDevices != policy.CurrentDevices || !DateTime.TryParse(expiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out ignored))
                    throw new InvalidOperationException("Не удалось проверить условия добавления устройств. Обновите данные аккаунта.");
                policy.Upgrades.Add(new AccountDeviceUpgrade { Devices = devices, FromDevices = fromDevices, PriceRub = price, ExpiresAt = expiresAt });
            }
            policy.Upgrades = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(policy.Upgrades, q => q.Devices));
            return policy;
        }

        /// <summary>
        /// Keeps enabled plans with at least the minimum device count; when renewal is
        /// device-locked only plans with exactly the current count survive, e.g. current 3 removes
        /// 2- and 5-device plans.
        /// </summary>
        public static List<AccountPlan> RenewalPlans(IDictionary<string, object> config, IDictionary<string, object> summary)
        {
            var policy = PurchasePolicy(summary);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Plans(config),
                p => p.Devices >= policy.MinimumDevices && (!policy.RenewalDevicesOnly || p.Devices == policy.CurrentDevices)));
        }

        /// <summary>
        /// A device upgrade order must carry months equal to 0 and repeat the quote's total, price,
        /// starting count and expiry text exactly; Number throws rather than returning false when a
        /// field is missing or out of range.
        /// </summary>
        public static bool UpgradeMatches(AccountDeviceUpgrade quote, IDictionary<string, object> order)
        {
            return quote != null && AccountApi.Text(order, "kind") == "devices" &&
                Number(order, "months", 0, 0) == 0 && Number(order, "devices", 1, 100) == quote.Devices &&
                Number(order, "priceRub", 1, 10000000) == quote.PriceRub && AccountApi.Text(order, "upgradeExpiresAt") == quote.ExpiresAt &&
                Number(order, "upgradeFromDevices", 1, 100) == quote.FromDevices;
        }

        /// <summary>
        /// A missing canPay is treated as allowed; only an explicit false blocks the order.
        /// </summary>
        public static bool OrderAllowed(IDictionary<string, object> order, IDictionary<string, object> summary)
        {
            if (order.ContainsKey("canPay") && !AccountApi.Flag(order, "canPay")) return false;
            var policy = PurchasePolicy(summary);
            int devices = Number(order, "devices", 1, 100);
            if (devices < policy.MinimumDevices) return false;
            // Non-upgrade orders only need to meet the minimum device count.
            if (AccountApi.Text(order, "kind") != "devices") return true;
            var sub = AccountApi.Map(summary, "subscription");
            // An upgrade requires an active paid subscription, a real increase, and the same
            // starting count and expiry string the client currently knows, so stale orders are
            // refused.
            return sub != null && AccountApi.Flag(sub, "active") && !AccountApi.Flag(sub, "trial") && devices > policy.CurrentDevices &&
                Number(order, "upgradeFromDevices", 1, 100) == policy.CurrentDevices && AccountApi.Text(order, "upgradeExpiresAt") == AccountApi.Text(sub, "expiresAt");
        }


        /// <summary>
        /// Returns an empty list when the key is absent or not enumerable, and drops elements that
        /// are not JSON objects; a string value yields no items because its characters are not
        /// maps.
        /// </summary>
        public static List<IDictionary<string, object>> Items(IDictionary<string, object> data, string key)
        {
            object raw;
            var result = new List<IDictionary<string, object>>();
            if (data == null || !data.TryGetValue(key, out raw) || !(raw is System.Collections.IEnumerable)) return result;
            foreach (var item in (System.Collections.IEnumerable)raw)
            {
                var map = item as IDictionary<string, object>;
                if (map != null) result.Add(map);
            }
            return result;
        }

        /// <summary>
        /// Accepts int, long, decimal or double holding a whole number in [min, max]; a missing
        /// key, a bool, 2.5 or a value outside the range throws, so callers test ContainsKey first
        /// for optional fields. A double 3.0 returns 3.
        /// </summary>
        public static int Number(IDictionary<string, object> data, string key, int min, int max)
        {
            object raw;
            if (data == null || !data.TryGetValue(key, out raw) || raw is bool || !(raw is int || raw is long || raw is decimal || raw is double))
                throw new InvalidOperationException("Сервер прислал некорректные данные тарифа.");
            decimal value = Convert.ToDecimal(raw, System.Globalization.CultureInfo.InvariantCulture);
            if (value != decimal.Truncate(value) || value < min || value > max)
                throw new InvalidOperationException("Сервер прислал некорректные данные тарифа.");
            return (int)value;
        }

        /// <summary>
        /// Entries with a bad GUID, enabled not set, or any invalid number are skipped individually
        /// instead of failing the list. The id is rewritten in lowercase hyphenated form, and
        /// results sort by months, then devices, then price.
        /// </summary>
        public static List<AccountPlan> Plans(IDictionary<string, object> config)
        {
            var result = new List<AccountPlan>();
            foreach (var item in Items(config, "plans"))
            {
                try
                {
                    Guid id;
                    if (!Guid.TryParseExact(AccountApi.Text(item, "id"), "D", out id) || !AccountApi.Flag(item, "enabled")) continue;
                    result.Add(new AccountPlan
                    {
                        Id = id.ToString(), Name = AccountApi.Text(item, "name"),
                        Months = Number(item, "months", 1, 36), Devices = Number(item, "devices", 1, 100),
                        PriceRub = Number(item, "priceRub", 1, 10000000)
                    });
                }
                catch (InvalidOperationException) {}
            }
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(result, p => p.Months), p => p.Devices), p => p.PriceRub));
        }

        /// <summary>
        /// The first check accepts a link on the dedicated host with a path and query; otherwise
        /// only a whitelisted host, a fixed path shape, the default HTTPS port and no credentials,
        /// query or fragment pass. Both the pattern and the parsed Uri must agree on the host, and
        /// anything else throws.
        /// </summary>
        public static string PaymentUrl(string value)
        {
            string platega = PlategaPaymentUrl(value);
            if (platega != null) return platega;
            Uri uri;
            if (value == null || value.Length > 4096 || !Regex.IsMatch(value, @"\Ahttps://(?:pay\.freekassa\.net/form/[1-9][0-9]{0,19}/[a-fA-F0-9]{24,128}|fkwallet\.io/payment/[1-9][0-9]{0,19}/[a-fA-F0-9]{32}|fmt\.me/form/[1-9][0-9]{0,19}/[a-fA-F0-9]{32}|(?:pally\.info|pal24\.pro)/transfer/[A-Za-z0-9]{1,64})\z") ||
                !Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !new[] { "pay.freekassa.net", "fkwallet.io", "fmt.me", "pally.info", "pal24.pro" }.Contains(uri.IdnHost) || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Fragment != "" || uri.Query != "")
                throw new InvalidOperationException("Сервер прислал непроверенный адрес оплаты.");
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Returns null rather than throwing so PaymentUrl can fall through to the other hosts.
        /// </summary>
        private static string PlategaPaymentUrl(string value)
        {
            if (value == null || value.Length > 2048 || !Regex.IsMatch(value, @"\Ahttps://pay\.platega\.io(?:/[A-Za-z0-9._~%+/-]*)?(?:\?[A-Za-z0-9._~%+=&-]+)?\z") || Regex.IsMatch(value, "%(?![a-fA-F0-9]{2})")) return null;
            // Every percent escape must decode to a letter, digit or one of _~+&=-, so encoded
            // slashes, dots or other characters are refused.
            foreach (Match match in Regex.Matches(value, "%[a-fA-F0-9]{2}"))
                if (!Regex.IsMatch(((char)Convert.ToInt32(match.Value.Substring(1), 16)).ToString(), @"\A[A-Za-z0-9_~+&=-]\z")) return null;
            // Only the path part is checked for empty or dot segments, which could change the
            // resolved path.
            string raw = value.Substring("https://pay.platega.io".Length).Split('?')[0];
            if (raw.Contains("//")) return null;
            string[] parts = raw.Split('/');
            if (parts.Any(part => part == "." || part == "..")) return null;
            string canonical = value.StartsWith("https://pay.platega.io/", StringComparison.Ordinal) ? value : "https://pay.platega.io/" + value.Substring("https://pay.platega.io".Length);
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IdnHost == "pay.platega.io" && uri.IsDefaultPort && uri.UserInfo == "" && uri.Fragment == "" ? canonical : null;
        }

        /// <summary>
        /// Both the user id and the token must match exactly and be non-empty, so a payment started
        /// under one login is not resumed under another.
        /// </summary>
        public static bool SamePaymentAccount(AccountSession current, string ownerId, string ownerToken)
        {
            return current != null && !String.IsNullOrEmpty(ownerId) && !String.IsNullOrEmpty(ownerToken) && current.UserId == ownerId && current.Token == ownerToken;
        }

        public static void ValidatePaymentAmount(IDictionary<string, object> config, int method, int amount)
        {
            var payments = AccountApi.Map(config, "payments");
            // Only entries whose id is stored as an int match here, and the method must also pass
            // PaymentMethods.
            var item = Items(payments, "methods").FirstOrDefault(value => value.ContainsKey("id") && value["id"] is int && (int)value["id"] == method);
            if (item == null || !PaymentMethods(config).Contains(method)) throw new InvalidOperationException("Этот способ оплаты пока недоступен.");
            // Missing limits default to 1 and to a provider-dependent cap; a maximum below the
            // minimum makes Number throw. With minimum 100 and maximum 10000, an amount of 50
            // throws the range message.
            int minimum = item.ContainsKey("minimumRub") ? Number(item, "minimumRub", 1, 10000000) : 1;
            int maximum = item.ContainsKey("maximumRub") ? Number(item, "maximumRub", minimum, 10000000) : AccountApi.Text(payments, "provider") == "platega" ? 10000 : 10000000;
            if (amount < minimum || amount > maximum)
                throw new InvalidOperationException("Для этого способа оплаты сумма должна быть от " + minimum + " до " + maximum + " ₽. Выберите другой срок или способ оплаты.");
        }

        /// <summary>
        /// Succeeds as soon as one method accepts the amount; otherwise rethrows the last method's
        /// message, or the generic one when no method is available.
        /// </summary>
        public static void ValidateOrderAmount(IDictionary<string, object> config, int amount)
        {
            string reason = "Способы оплаты временно недоступны.";
            foreach (int method in PaymentMethods(config))
            {
                try { ValidatePaymentAmount(config, method, amount); return; }
                catch (InvalidOperationException ex) { reason = ex.Message; }
            }
            throw new InvalidOperationException(reason);
        }


        /// <summary>
        /// Requires payments enabled with a known provider; only ids 44 and 36 are kept, duplicates
        /// and invalid entries are dropped, and 44 is put first.
        /// </summary>
        public static List<int> PaymentMethods(IDictionary<string, object> config)
        {
            var result = new List<int>();
            var payments = AccountApi.Map(config, "payments");
            if (!AccountApi.Flag(payments, "enabled") || !new[] { "freekassa", "pally", "platega" }.Contains(AccountApi.Text(payments, "provider"))) return result;
            foreach (var item in Items(payments, "methods"))
            {
                try
                {
                    int id = Number(item, "id", 1, 1000);
                    if ((id == 44 || id == 36) && !result.Contains(id)) result.Add(id);
                }
                catch (InvalidOperationException) { }
            }
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(result, id => id == 44 ? 0 : 1));
        }

        /// <summary>
        /// Normalizes the id to lowercase hyphenated form, or throws when it is not a GUID.
        /// </summary>
        public static string OrderId(IDictionary<string, object> order)
        {
            Guid id;
            if (!Guid.TryParseExact(AccountApi.Text(order, "id"), "D", out id))
                throw new InvalidOperationException("Сервер не подтвердил заказ.");
            return id.ToString();
        }

        /// <summary>
        /// Months must be 1 to 36 here, so a device upgrade order with months 0 throws instead of
        /// returning false.
        /// </summary>
        public static bool Matches(AccountPlan plan, IDictionary<string, object> order)
        {
            return plan != null && Number(order, "months", 1, 36) == plan.Months &&
                Number(order, "devices", 1, 100) == plan.Devices && Number(order, "priceRub", 1, 10000000) == plan.PriceRub;
        }

        /// <summary>
        /// The timestamp is read as UTC when it carries no offset and shown in local time;
        /// unparseable input shows a placeholder.
        /// </summary>
        public static string Expiry(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                return "уточняется";
            return parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }


        /// <summary>
        /// remainingDevices must equal max(0, maxDevices - usedDevices), e.g. max 3 and used 5
        /// require 0.
        /// </summary>
        public static void ValidateInfo(DeviceAccessInfo value)
        {
            DateTime parsed;
            if (value == null || value.maxDevices < 1 || value.maxDevices > 100 ||
                value.usedDevices < 0 || value.usedDevices > 100 ||
                value.remainingDevices != Math.Max(0, value.maxDevices - value.usedDevices) ||
                !DateTime.TryParse(value.expiresAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                throw new InvalidOperationException("Сервер прислал некорректные данные доступа.");
        }

        /// <summary>
        /// A 12-second token bounds both the send and the body reads; redirects, proxies and
        /// cookies are disabled and the device token is sent as a Bearer header.
        /// </summary>
        public static async Task<DeviceAccessInfo> ReadAccess(DeviceProfile profile)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) })
            using (var request = new HttpRequestMessage(HttpMethod.Get,
                Validation.ServerUrl(profile.ServerUrl) + "/api/v1/devices/current/access"))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", profile.AccessToken);
                using (var response = await ControlHttp.SendAsync(request, timeout.Token, 16 * 1024, true).ConfigureAwait(false))
                {
                    // The status code travels in AccountRequestException so callers can react to
                    // specific failures.
                    if (!response.IsSuccessStatusCode)
                        throw new AccountRequestException((int)response.StatusCode, "Не удалось обновить сведения о доступе.");
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var data = new MemoryStream())
                    {
                        var buffer = new byte[2048];
                        int count;
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                        {
                            // The body is read in 2 KB chunks and rejected as soon as it would
                            // pass 16 KB, before it is decoded.
                            if (data.Length + count > 16 * 1024) throw new InvalidOperationException("Слишком большой ответ сервера.");
                            data.Write(buffer, 0, count);
                        }
                        var value = new JavaScriptSerializer().Deserialize<DeviceAccessInfo>(
                            System.Text.Encoding.UTF8.GetString(data.ToArray()));
                        ValidateInfo(value);
                        return value;
                    }
                }
            }
        }
    }
}
