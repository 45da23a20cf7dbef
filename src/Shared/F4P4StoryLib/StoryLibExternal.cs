namespace F4P4StoryLib.StoryLibExternal.Asset
{
    [Flags]
    public enum StoryAssetType
    {
        Collection = 1,
    }
}

namespace F4P4StoryLib.StoryLibExternal.Asset.Interfaces
{
    /// <summary>
    /// The data a client reads of an asset; lists of this type are sent with these members only.
    /// </summary>
    public interface IStoryAsset
    {
        int Id { get; }
        string LogicalPath { get; }
        StoryAssetType Type { get; }
    }
}

namespace F4P4StoryLib.StoryLibExternal.Action.Interfaces
{
    public interface IStoryAction
    {
    }
}
