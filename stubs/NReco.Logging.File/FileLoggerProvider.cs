// Stand-in for the NReco.Logging.File package (not served by any registry): a rolling file
// logger provider with the members the service uses. Each entry is one line
// "<timestamp>\t<level>\t[<category>]\t<message>"; when the file reaches FileSizeLimitBytes the
// next file of the set is started (app.log, app1.log, ... up to MaxRollingFiles, then app.log again).
using Microsoft.Extensions.Logging;

namespace NReco.Logging.File
{
    public class FileLoggerOptions
    {
        /// <summary>
        /// Continue the most recent file of the set rather than overwrite it.
        /// </summary>
        public bool Append { get; set; } = true;

        /// <summary>
        /// Zero for no limit.
        /// </summary>
        public long FileSizeLimitBytes { get; set; }

        /// <summary>
        /// Number of files in the set; zero keeps writing to one file.
        /// </summary>
        public int MaxRollingFiles { get; set; }

        public bool UseUtcTimestamp { get; set; }
    }

    public class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _fileName;
        private readonly FileLoggerOptions _options;
        private readonly object _lock = new object();
        private StreamWriter _writer;
        private int _fileIndex;

        public FileLoggerProvider(string fileName, FileLoggerOptions options)
        {
            _fileName = fileName;
            _options = options;
            if (_options.Append && _options.MaxRollingFiles > 0)
            {
                _fileIndex = Enumerable.Range(0, _options.MaxRollingFiles)
                    .Where(i => System.IO.File.Exists(RollingFileName(i)))
                    .OrderByDescending(i => System.IO.File.GetLastWriteTimeUtc(RollingFileName(i)))
                    .FirstOrDefault();
            }
            Open(_options.Append);
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(this, categoryName);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        private string RollingFileName(int index)
        {
            return index == 0 ? _fileName : Path.Combine(Path.GetDirectoryName(_fileName), Path.GetFileNameWithoutExtension(_fileName) + index + Path.GetExtension(_fileName));
        }

        private void Open(bool append)
        {
            FileStream stream = new FileStream(RollingFileName(_fileIndex), append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream) { AutoFlush = true };
        }

        /// <summary>
        /// Each entry is written and flushed on the caller's thread while the lock is held, whereas
        /// NReco.Logging.File queues entries and writes them from a background task, so here a slow
        /// disk delays the logging call itself.
        /// </summary>
        private void Write(string line)
        {
            lock (_lock)
            {
                if (_writer == null)
                {
                    return;
                }
                _writer.WriteLine(line);
                if (_options.FileSizeLimitBytes > 0 && _writer.BaseStream.Length >= _options.FileSizeLimitBytes)
                {
                    _writer.Dispose();
                    _fileIndex = _options.MaxRollingFiles > 0 ? (_fileIndex + 1) % _options.MaxRollingFiles : 0;
                    Open(false);
                }
            }
        }

        private class FileLogger : ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _category;

            public FileLogger(FileLoggerProvider provider, string category)
            {
                _provider = provider;
                _category = category;
            }

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Every level but None is enabled, because this stub has no minimum-level option or
            /// entry filter, both of which NReco.Logging.File's FileLoggerOptions offers.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }
                DateTime time = _provider._options.UseUtcTimestamp ? DateTime.UtcNow : DateTime.Now;
                string message = formatter(state, exception);
                if (exception != null)
                {
                    message += Environment.NewLine + exception;
                }
                _provider.Write($"{time:yyyy-MM-ddTHH:mm:ss.fff}\t{logLevel.ToString().ToUpperInvariant()}\t[{_category}]\t{message}");
            }
        }
    }
}
