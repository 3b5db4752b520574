namespace RenbeRel.Services.ImageCache
{
    /// <summary>
    /// Cache of app logos, one PNG per logo hash, where the UI loads them.
    /// </summary>
    public interface IImageCacheService
    {
        bool IsLogoExistsInCache(string hash);

        bool SaveLogoInCache(string hash, string logo);
    }
}
