/*
 * Wire shapes for users, memberships, projects, assets, game client tokens and releases, as the
 * hub methods and controllers send and receive them. They are property bags without logic. String
 * members default to empty and lists to new lists, so a freshly built DTO never carries null in
 * them. Several names differ from the matching entity members: ReleaseDto.DisplayName and
 * ManifestPath sit beside ReleaseEntity.Label and ManifestAssetPath, and profilePictureUri sits
 * beside AvatarUri. Renaming a member changes its JSON name, and hub clients that read JSON by
 * hand, as the tests do with "id" and "logicalPath", depend on those names.
 */
using F4P4StoryLib.StoryLibExternal.Asset;

namespace F4P4SignalIRLib.Models.DTO
{
    public class UserInfoDto
    {
        public int userId { get; set; }
        public string username { get; set; } = string.Empty;
        public string? bio { get; set; }
        public string? profilePictureUri { get; set; }
    }

    public class ProjectUserDto
    {
        public UserInfoDto user { get; set; } = new();
        public ProjectRole role { get; set; }
        public DateTime joinedDate { get; set; }
        public int projectId { get; set; }
    }

    public class MembershipRequestDto
    {
        public int RequestID { get; set; }
        public int ProjectID { get; set; }
        public int RequesterUserID { get; set; }
        /// <summary>
        /// Nullable even though RequesterUserID is always a value, so the id can be present without
        /// the user's details.
        /// </summary>
        public UserInfoDto? RequesterUser { get; set; }
        public string? RequestDescription { get; set; }
        public DateTime RequestedDate { get; set; }
        public ProjectRole RequestedRole { get; set; }
        public ProjectMembershipRequestStatus Status { get; set; }
        public string? StatusMessage { get; set; }
    }

    public class ProjectDto
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime JoinedDate { get; set; }
        public int MembersCount { get; set; }
        public ProjectRole MyRole { get; set; }
        public List<ProjectUserDto> ProjectUsers { get; set; } = new();
        public List<MembershipRequestDto> MembershipRequests { get; set; } = new();
    }
}

namespace F4P4SignalIRLib.DTOs
{
    /// <summary>
    /// The request carries only a path and a type, so an asset made through it starts without a
    /// stored file.
    /// </summary>
    public class AssetCreationRequestDto
    {
        public string LogicalAssetPath { get; set; } = string.Empty;
        public StoryAssetType AssetType { get; set; }
    }

    public class AssetInformationDto
    {
        public int AssetId { get; set; }
        public int ProjectId { get; set; }
        public string LogicalPath { get; set; } = string.Empty;
        public StoryAssetType Type { get; set; }
        public string? Uri { get; set; }
        public string? ThumbnailUri { get; set; }
        public string? ContentType { get; set; }
    }

    public class GameClientTokenCreationRequestDto
    {
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// A span counted from creation rather than a date; the tests send one day and expect an
        /// ExpiryTime more than 23 hours ahead.
        /// </summary>
        public TimeSpan ExpiresIn { get; set; }
    }

    public class GameClientTokenDto
    {
        /// <summary>
        /// The tests expect the issued token to be 256 characters long.
        /// </summary>
        public string Token { get; set; } = string.Empty;
        public string? Type { get; set; }
        public int ProjectId { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ExpiryTime { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    public class CreateReleaseRequestDto
    {
        public string DisplayName { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// The tests expect CreateRelease to refuse a request unless this names an existing
        /// collection and ManifestPath names an existing asset.
        /// </summary>
        public string AssetsRootPath { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        public string ReleaseVersion { get; set; } = string.Empty;
    }

    public class ReleaseDto
    {
        public int ReleaseId { get; set; }
        public int ProjectId { get; set; }
        /// <summary>
        /// Sent together with ProjectId; the tests expect it to equal the name of the release's
        /// project.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string RootPath { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}
