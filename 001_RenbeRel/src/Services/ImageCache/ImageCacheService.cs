namespace RenbeRel.Services.ImageCache
{
    using System;
    using System.IO;
    using RenbeRel.Services.Logging;

    /// <summary>
    /// Keeps logos as &lt;folder&gt;\&lt;hash&gt;.png. With an empty path the folder is the Logo
    /// folder in the logged-on user's app data, looked up on each call because the user may log
    /// on later.
    /// </summary>
    public class ImageCacheService : IImageCacheService
    {
        private readonly string _path;
        private readonly ILogService _logService = LogService.GetInstance;

        public ImageCacheService(string path)
        {
            _path = path;
        }

        private string CacheFolder
        {
            get
            {
                if (!string.IsNullOrEmpty(_path))
                {
                    return _path;
                }
                var localAppDataPath = TamperProofingManager.GetInstance.GetLoginUserLocalAppDataPath();
                return string.IsNullOrEmpty(localAppDataPath) ? null : Path.Combine(localAppDataPath, "Logo");
            }
        }

        public bool IsLogoExistsInCache(string hash)
        {
            var folder = CacheFolder;
            return !string.IsNullOrEmpty(hash) && folder != null && File.Exists(Path.Combine(folder, hash + ".png"));
        }

        /// <summary>
        /// Writes the base64 logo under its hash. False when it cannot be written, such as when
        /// nobody is logged on.
        /// </summary>
        public bool SaveLogoInCache(string hash, string logo)
        {
            try
            {
                var folder = CacheFolder;
                if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(logo) || folder == null)
                {
                    _logService.LogWarning($"Logo {hash} not cached: no logo data or no logged-on user");
                    return false;
                }
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, hash + ".png"), Convert.FromBase64String(logo));
                return true;
            }
            catch (Exception ex)
            {
                _logService.LogError($"Save logo {hash} failed: {ex.Message}");
                return false;
            }
        }
    }
}
