using System.Text;

namespace lanneren.Engine.Windows
{
    /// <summary>What the game config run (optimizeGames.GConfigAsync) reads and writes on its progress window.</summary>
    public sealed partial class OptimizeWindowProgress
    {
        private OptimizeProgressLog _progressLog;
        private readonly OptimizeDetectionLog _detectionLog = new();

        /// <summary>The status line and run log of this window.</summary>
        public OptimizeProgressLog progress => _progressLog ??= new OptimizeProgressLog(this);

        /// <summary>When set, a restore writes only the files the 400-series profile names.</summary>
        public bool Write400Only { get; set; }

        /// <summary>The config profile the run loaded last ("" before a run).</summary>
        public string LoadedGConfigProfile { get; private set; } = "";

        /// <summary>Starts a run: progress back to 0 and an empty log.</summary>
        public void Refresh()
        {
            progress.Clear();
            UpdateProgress(0, null);
        }

        /// <summary>Moves the bar on by <paramref name="step"/> percent.</summary>
        public void IncomprimentProgress(int step) => UpdateProgress(_percent + step, null);

        public void CacheGConfigProfileOnLoadedButton(string profileName)
        {
            LoadedGConfigProfile = profileName ?? "";
            _detectionLog.HasAnyGConfigRestoreButtons = LoadedGConfigProfile.Length > 0;
        }

        public OptimizeDetectionLog GetDetectionLog() => _detectionLog;
    }

    /// <summary>What the run found that the result page offers to restore.</summary>
    public sealed class OptimizeDetectionLog
    {
        public bool HasAnyGConfigRestoreButtons { get; set; }
    }

    /// <summary>
    /// The status line and the text log of one progress window; safe to call from any thread
    /// (the window's UpdateProgress moves the text to the UI thread).
    /// </summary>
    public sealed class OptimizeProgressLog
    {
        private readonly OptimizeWindowProgress _window;
        private readonly StringBuilder _log = new();
        private readonly object _sync = new();

        public OptimizeProgressLog(OptimizeWindowProgress window) => _window = window;

        public string Text { get { lock (_sync) return _log.ToString(); } }

        public void Clear() { lock (_sync) _log.Clear(); }

        public void ChangeStatus(string status) => _window?.UpdateProgress(_window?.CurrentPercent ?? 0, status);

        public void Log(string line)
        {
            if (line == null) return;
            lock (_sync) _log.AppendLine(line);
            ChangeStatus(line);
        }

        /// <summary>File copy steps report the file they copy as a log line.</summary>
        public IProgress<string> GetProgressReporter() => new Progress<string>(Log);
    }

    public sealed partial class OptimizeWindowProgress
    {
        internal int CurrentPercent => _percent;
    }
}
