using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Pricing
{
    /// <summary>
    /// Desktop currency preference, shared by every window. Prices are recorded by
    /// suppliers against a European catalogue and internally live in EUR, but the
    /// user may prefer to read them in another currency. This is purely a display
    /// conversion: the application never converts or stores values in anything
    /// other than EUR, and exports remain EUR.
    ///
    /// Rates come from Frankfurter (https://frankfurter.dev, European Central Bank
    /// reference rates). They are cached to disc for 24 hours
    /// and a built-in table is kept as a fallback, so the window always has something
    /// to show even on first run with no network. An unknown code is shown one-to-one
    /// rather than pretend to be an exchange rate we do not have.
    /// </summary>
    public sealed class CurrencyProvider : INotifyPropertyChanged
    {
        public const string BaseCurrency = "EUR";

        /// <summary>
        /// Index 0 is the start-up currency (EUR, matching the initial rate of 1.0). FindCurrency
        /// searches only this list.
        /// </summary>
        public static readonly IReadOnlyList<CurrencyInfo> DefaultCurrencies =
            new[]
            {
                new CurrencyInfo("EUR", "€",  "Euro"),
                new CurrencyInfo("USD", "$",  "US Dollar"),
                new CurrencyInfo("ISK", "kr", "Icelandic Króna"),
                new CurrencyInfo("EGP", "ج.م", "Egyptian Pound"),
            };

        /// <summary>
        /// ExecutionAndPublication runs the constructor, with its disk read, exactly once, even
        /// when several threads ask for Instance first.
        /// </summary>
        private static readonly Lazy<CurrencyProvider> _instance =
            new Lazy<CurrencyProvider>(() => new CurrencyProvider(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static CurrencyProvider Instance => _instance.Value;

        // Spot rates used when no network and no cache is
        // available. Anything not in this table is shown one-to-one.
        private static readonly Dictionary<string, double> FallbackRates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["EUR"] = 1.0,
            ["USD"] = 1.16,   // 1 EUR = 1.16 USD  (USD → EUR = 1/1.16 ≈ 0.862)
            ["ISK"] = 143.42, // 1 EUR = 143.42 ISK
            ["EGP"] = 61.43,  // 1 EUR = 61.43 EGP
        };

        /// <summary>
        /// Both feeds share this client, so a refresh where both fail can take about 20 seconds
        /// before the held rates are kept.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

        private CurrencyInfo _current = DefaultCurrencies[0];
        private double _exchangeRate = 1.0;
        /// <summary>
        /// MinValue marks the rates as stale, so the first EnsureRatesAsync fetches unless a cache
        /// file supplied a newer time.
        /// </summary>
        private DateTime _ratesAsOfUtc = DateTime.MinValue;

        /// <summary>
        /// Keys are case-insensitive, so "usd" and "USD" find the same rate.
        /// </summary>
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Async lock: at most one refresh runs at a time, and waiting does not block a thread.
        /// </summary>
        private readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);

        private CurrencyProvider()
        {
            // The fallback table goes in first and the cache second, so cached positive rates
            // replace the built-in ones.
            foreach (var kv in FallbackRates) _rates[kv.Key] = kv.Value;
            TryLoadCache();
        }

        /// <summary>The currency the UI should show.</summary>
        public CurrencyInfo Current
        {
            get => _current;
            private set
            {
                // Compared by code, not by instance. Symbol and Format derive from Current, so
                // they are announced too.
                if (_current?.Code == value?.Code) return;
                _current = value;
                Raise();
                Raise(nameof(Symbol));
                Raise(nameof(Format));
            }
        }

        /// <summary>Conversion factor from EUR to <see cref="Current"/>.</summary>
        public double ExchangeRate
        {
            get => _exchangeRate;
            private set
            {
                // The tolerance keeps a recomputed but equal rate from raising a change.
                if (Math.Abs(_exchangeRate - value) > 1e-9)
                {
                    _exchangeRate = value;
                    Raise();
                }
            }
        }

        /// <summary>Display symbol of the current currency, e.g. "€", "$", "kr".</summary>
        public string Symbol => _current?.Symbol ?? "€";

        /// <summary>Display format for the current currency, e.g. "€ {0:N2}".</summary>
        public string Format => Symbol + " {0:N2}";

        /// <summary>
        /// When the cached rates were last refreshed (UTC). Kept as a
        /// <see cref="DateTime"/> for UI binding and simple checks.
        /// </summary>
        public DateTime RatesAsOfUtc
        {
            get => _ratesAsOfUtc;
            private set
            {
                if (_ratesAsOfUtc != value) { _ratesAsOfUtc = value; Raise(); }
            }
        }

        /// <summary>User selects the currency from the combobox.</summary>
        public async Task SetCurrencyAsync(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            // A code outside DefaultCurrencies uses its upper-cased code as Code, Symbol and Name;
            // "gbp" becomes "GBP" for all three.
            var match = FindCurrency(code) ?? new CurrencyInfo(code.ToUpperInvariant(), code.ToUpperInvariant(), code.ToUpperInvariant());

            // Refresh what we can, but never block the UI thread. A rate that simply
            // is not in the feed falls back to something sensible rather than wrong.
            await EnsureRatesAsync().ConfigureAwait(false);
            // After the await this may run on a thread-pool thread, so the setters below can raise
            // PropertyChanged off the UI thread. A missing or non-positive rate falls back to the
            // table, then to 1.0, so an unlisted code shows the EUR amount unchanged.
            if (_rates.TryGetValue(match.Code, out var r) && r > 0)
                ExchangeRate = r;
            else
                ExchangeRate = FallbackRates.TryGetValue(match.Code, out var fb) ? fb : 1.0;

            // The rate is set before Current, so a listener reacting to the currency change
            // already reads the matching rate.
            Current = match;
        }

        /// <summary>Converts an amount from EUR into <see cref="Current"/>.</summary>
        public double ConvertFromBase(double eurValue) => eurValue * ExchangeRate;

        /// <summary>Formats an amount stored in EUR using the current currency's symbol.</summary>
        public string FormatFromBase(double eurValue) =>
            string.Format(CultureInfo.CurrentCulture, Format, ConvertFromBase(eurValue));

        /// <summary>The rate for an arbitrary currency code, or 1 if unknown.</summary>
        public double GetRate(string code)
        {
            // Reads only rates already held: it never fetches and never changes Current. It uses
            // the same order as SetCurrencyAsync: feed or cache, then table, then 1.
            if (string.IsNullOrEmpty(code)) return 1;
            return _rates.TryGetValue(code, out var r) && r > 0 ? r
                : (FallbackRates.TryGetValue(code, out var fb) ? fb : 1.0);
        }

        // -----------------------------------------------------------------------
        // Rate loading
        // -----------------------------------------------------------------------

        private async Task EnsureRatesAsync()
        {
            // Fast path that skips the lock while the rates are under a day old.
            if (DateTime.UtcNow - RatesAsOfUtc < CacheLifetime && _rates.Count > 1) return;

            await _fetchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Someone else may have refreshed while we waited.
                if (DateTime.UtcNow - RatesAsOfUtc < CacheLifetime && _rates.Count > 1) return;

                // The second feed is asked only if the first fails or returns no rates.
                var ok = await TryFetchFrankfurter().ConfigureAwait(false);
                if (!ok) ok = await TryFetchOpenErApi().ConfigureAwait(false);

                // The timestamp moves only on success, so after a failed refresh every later call
                // tries again.
                if (ok)
                {
                    RatesAsOfUtc = DateTime.UtcNow;
                    TrySaveCache();
                }
            }
            finally
            {
                _fetchLock.Release();
            }
        }

        private async Task<bool> TryFetchFrankfurter()
        {
            // Any network, timeout or JSON error returns false, so the next source is tried.
            try
            {
                // With base=EUR each value is units of that currency per 1 EUR, which is what
                // ExchangeRate expects.
                var json = await _http.GetStringAsync(Integrations.ServiceUrls.Resolve("https://api.frankfurter.dev/v1/latest?base=EUR")).ConfigureAwait(false);
                var parsed = JsonConvert.DeserializeObject<FrankfurterResponse>(json);
                // A missing or empty rate list counts as failure and leaves _rates untouched.
                if (parsed?.Rates == null || parsed.Rates.Count == 0) return false;

                // Merges rather than replaces: codes absent from the feed keep their earlier
                // values, and EUR stays at 1 whether or not the feed lists it.
                _rates[BaseCurrency] = 1.0;
                foreach (var kv in parsed.Rates) _rates[kv.Key] = kv.Value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> TryFetchOpenErApi()
        {
            try
            {
                var json = await _http.GetStringAsync(Integrations.ServiceUrls.Resolve("https://open.er-api.com/v6/latest/EUR")).ConfigureAwait(false);
                var parsed = JsonConvert.DeserializeObject<OpenErResponse>(json);
                if (parsed?.Rates == null || parsed.Rates.Count == 0) return false;

                _rates[BaseCurrency] = 1.0;
                // This feed only adds codes not already held at a positive rate; it never replaces
                // an existing positive one.
                foreach (var kv in parsed.Rates)
                    if (!_rates.ContainsKey(kv.Key) || _rates[kv.Key] <= 0)
                        _rates[kv.Key] = kv.Value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string CachePath
        {
            // Per-user application data folder; one file serves every window through the
            // singleton.
            get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "BrasaVan", "fx_rates.json");
        }

        private void TryLoadCache()
        {
            // A corrupt or unreadable cache is ignored and the fallback table remains.
            try
            {
                // With no file the fallback rates stay, and the MinValue time forces a fetch on
                // first use.
                if (!File.Exists(CachePath)) return;
                var json = File.ReadAllText(CachePath);
                var parsed = JsonConvert.DeserializeObject<RateSnapshot>(json);
                if (parsed?.Rates == null) return;

                // Non-positive entries are skipped so they cannot shadow the fallback table.
                foreach (var kv in parsed.Rates) if (kv.Value > 0) _rates[kv.Key] = kv.Value;
                // The stored time, not the load time, decides staleness, so a cache over a day old
                // is refreshed on first use.
                RatesAsOfUtc = parsed.AsOfUtc;
            }
            catch
            {
            }
        }

        private void TrySaveCache()
        {
            // Save failures are swallowed; the fetched rates still apply for this session.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                // Copies every held rate, fallback entries included, keeping the case-insensitive
                // comparer.
                var snapshot = new RateSnapshot { AsOfUtc = RatesAsOfUtc, Rates = new Dictionary<string, double>(_rates, StringComparer.OrdinalIgnoreCase) };
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(snapshot));
            }
            catch
            {
            }
        }

        private static CurrencyInfo FindCurrency(string code)
        {
            foreach (var c in DefaultCurrencies)
                if (string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling member's name, so Raise() inside a setter
        /// announces that property.
        /// </summary>
        private void Raise([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private class FrankfurterResponse
        {
            [JsonProperty("base")] public string Base { get; set; }
            [JsonProperty("date")] public string Date { get; set; }
            [JsonProperty("rates")] public Dictionary<string, double> Rates { get; set; }
        }

        private class OpenErResponse
        {
            [JsonProperty("base_code")] public string BaseCode { get; set; }
            [JsonProperty("rates")] public Dictionary<string, double> Rates { get; set; }
        }

        private class RateSnapshot
        {
            public DateTime AsOfUtc { get; set; }
            public Dictionary<string, double> Rates { get; set; }
        }
    }

    /// <summary>A currency the user can pick from the catalogue.</summary>
    public sealed class CurrencyInfo
    {
        public string Code { get; }
        public string Symbol { get; }
        public string Name { get; }
        public CurrencyInfo(string code, string symbol, string name)
        {
            Code = code; Symbol = symbol; Name = name;
        }
        public override string ToString() => Code + " (" + Symbol + ") — " + Name;
    }
}
