/*
 * Width and height pair, defaulting to 512 by 512, printed as "WxH".
 */
namespace StorySyncServer.Managers.Storage
{
    public record struct ImageSize(int Width = 512, int Height = 512)
    {
        public override string ToString() => $"{Width}x{Height}";
    }
}
