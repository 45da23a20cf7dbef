/*
 * Holds the asset storage root folder, with a default path and a name constant.
 */
namespace StorySyncServer.Managers.Storage
{
    public class InServerStorageOptions
    {
        public const string InServerStorage = "InServerStorage";

        public string RootFolder { get; set; } = "/DefaultStorage";
    }
}
