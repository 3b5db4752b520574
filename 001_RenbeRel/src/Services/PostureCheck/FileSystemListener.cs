using RenbeRel.Services.Logging;
using System;
using System.IO;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// Raises FileSystemChanged when a file matching the filter is created, changed, renamed or
    /// deleted in a folder. A folder that does not exist yet is waited for: its nearest existing
    /// parent is watched until the folder appears, which also counts as a change.
    /// </summary>
    public class FileSystemListener
    {
        private readonly ILogService _logService = LogService.GetInstance;
        private readonly object _watcherLock = new object();
        private readonly string _path;
        private readonly string _filter;
        private FileSystemWatcher _watcher;

        public event EventHandler FileSystemChanged;

        public FileSystemListener(string path, string filter)
        {
            _path = path;
            _filter = filter;
            Watch();
        }

        private void Watch()
        {
            lock (_watcherLock)
            {
                _watcher?.Dispose();
                _watcher = null;
                try
                {
                    if (Directory.Exists(_path))
                    {
                        _watcher = new FileSystemWatcher(_path, _filter);
                        _watcher.Created += OnChanged;
                        _watcher.Changed += OnChanged;
                        _watcher.Deleted += OnChanged;
                        _watcher.Renamed += OnChanged;
                    }
                    else
                    {
                        // Climb to the nearest folder that exists and wait for the next level to appear.
                        string parent = Path.GetDirectoryName(_path);
                        while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                        {
                            parent = Path.GetDirectoryName(parent);
                        }

                        if (string.IsNullOrEmpty(parent))
                        {
                            _logService.LogError($"No existing parent folder to watch for {_path}");
                            return;
                        }

                        _logService.LogInfo($"Folder {_path} does not exist, watching {parent}");
                        _watcher = new FileSystemWatcher(parent) { NotifyFilter = NotifyFilters.DirectoryName };
                        _watcher.Created += OnFolderCreated;
                        _watcher.Renamed += OnFolderCreated;
                    }

                    // A watched folder that is deleted ends its watcher with an error.
                    _watcher.Error += (sender, e) => Watch();
                    _watcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    _logService.LogError($"An error occurred while watching {_path}: {e.Message}");
                }
            }
        }

        private void OnFolderCreated(object sender, FileSystemEventArgs e)
        {
            if (_path.StartsWith(e.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                Watch();
                if (Directory.Exists(_path))
                {
                    // Files may already be inside the new folder.
                    FileSystemChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            FileSystemChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
