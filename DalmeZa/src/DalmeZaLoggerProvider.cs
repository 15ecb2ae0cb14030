using System;

namespace DalmeZa
{
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// ILoggerProvider bridging Microsoft.Extensions.Logging to DortaRex, so
    /// code using the standard ILogger abstraction writes to the same .md file
    /// destination as direct DortaRex calls. Each message is prefixed with
    /// its logger category.
    /// </summary>
    public sealed class DalmeZaLoggerProvider : ILoggerProvider
    {
        private readonly IDortaRex _ash;

        /// <summary>
        /// The provider only holds a reference and never calls Shutdown. The DortaRex owner must
        /// close the file.
        /// </summary>
        public DalmeZaLoggerProvider(IDortaRex ash)
        {
            _ash = ash;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new DalmeZaMelLogger(_ash, categoryName);
        }

        public void Dispose()
        {
            // nothing to release here - DortaRex owns lifetime
        }
    }

    internal sealed class DalmeZaMelLogger : ILogger
    {
        private readonly IDortaRex _ash;
        private readonly string _category;

        public DalmeZaMelLogger(IDortaRex ash, string category)
        {
            _ash = ash;
            _category = category;
        }

        // No per-scope decoration needed.
        public IDisposable BeginScope<TState>(TState state)
        {
            return NullScope.Instance;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // Every level except None reports enabled. The real filtering happens in DortaRex's
            // minimum level, so enabled here does not mean written.
            return logLevel != Microsoft.Extensions.Logging.LogLevel.None;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel,
                                EventId eventId,
                                TState state,
                                Exception exception,
                                Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // The formatter runs before DortaRex filters by level, so suppressed messages are
            // still formatted.
            string message = formatter(state, exception);
            // For example, category "MyApp.Worker" with message "Started" becomes "[MyApp.Worker]
            // Started".
            string tagged = "[" + _category + "] " + message;

            // Trace through Warning drop the exception, because those IDortaRex methods take
            // none. None and unknown levels write nothing.
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                    _ash.Trace(tagged);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    _ash.Debug(tagged);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    _ash.Info(tagged);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    _ash.Warn(tagged);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    _ash.Error(tagged, exception);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    _ash.Fatal(tagged, exception);
                    break;
            }
        }

        private sealed class NullScope : IDisposable
        {
            /// <summary>
            /// One shared instance serves every scope, since scopes carry no state here.
            /// </summary>
            public static readonly NullScope Instance = new NullScope();
            public void Dispose()
            {
            }
        }
    }

    public static class DalmeZaLoggingBuilderExtensions
    {
        /// <summary>
        /// Register DortaRex as the destination for Microsoft.Extensions.Logging.
        /// Usage:
        ///
        ///   builder.Services.AddLogging(b =&gt; b.AddDalmeZa());
        ///
        /// Or in ASP.NET Core:
        ///   builder.Logging.AddDalmeZa();
        ///
        /// The provider wraps the DortaRex.Instance singleton.
        /// </summary>
        public static ILoggingBuilder AddDalmeZa(this ILoggingBuilder builder)
        {
            // Entries reach a file only after Init has been called on DortaRex.Instance. Before
            // that, they appear only on the console.
            builder.AddProvider(new DalmeZaLoggerProvider(DortaRex.Instance));
            return builder;
        }
    }
}
