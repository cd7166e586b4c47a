namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Resizes image bytes to a float width and height.
    /// </summary>
    public interface IMediaService
    {
        byte[] ResizeImage(byte[] imageData, float width, float height);
    }
}
