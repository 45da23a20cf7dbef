/*
 * EF Core entity classes for the tables that AppDbContext maps: users, projects and their
 * memberships, story assets, membership requests, game client tokens and releases. Keys not named
 * Id or the class name plus Id, and relationships without an inverse navigation, are configured in
 * AppDbContext.OnModelCreating. Single navigations initialised to null! are filled only when EF
 * loads them, for example through Include, and list navigations start empty. Every DateTime here
 * is stored as UTC through the context's converter.
 */
using F4P4StoryLib.StoryLibExternal.Asset;
using F4P4StoryLib.StoryLibExternal.Asset.Interfaces;

namespace F4P4SignalIRLib.Entities
{
    public class UserEntity
    {
        public int UserId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string? Bio { get; set; }
        public string? AvatarUri { get; set; }
    }

    public class ProjectEntity
    {
        public int ProjectId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// No configuration in OnModelCreating; EF pairs this list with ProjectUserEntity.Project
        /// and ProjectId by convention.
        /// </summary>
        public List<ProjectUserEntity> ProjectUsers { get; set; } = new();
        public List<StoryAssetEntity> StoryAssets { get; set; } = new();
        public List<ProjectMembershipRequestEntity> MembershipRequests { get; set; } = new();
    }

    public class ProjectUserEntity
    {
        public int ProjectId { get; set; }
        /// <summary>
        /// null! only satisfies nullable checks, and the reference stays unset unless the query
        /// loads it.
        /// </summary>
        public ProjectEntity Project { get; set; } = null!;
        public int UserId { get; set; }
        public UserEntity User { get; set; } = null!;
        public ProjectRole Role { get; set; }
        public DateTime JoinedDate { get; set; }
    }

    public class StoryAssetEntity : IStoryAsset
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string LogicalPath { get; set; } = string.Empty;
        /// <summary>
        /// Stored as its own column beside LogicalPath rather than worked out from it, so any code
        /// that moves or renames an asset has to keep the two consistent.
        /// </summary>
        public string LogicalParentPath { get; set; } = string.Empty;
        public StoryAssetType Type { get; set; }
        public string? FileURI { get; set; }
        public string? ContentType { get; set; }
        /// <summary>
        /// Marks the asset deleted while the row itself is kept.
        /// </summary>
        public bool Deleted { get; set; }
    }

    public class ProjectMembershipRequestEntity
    {
        public int RequestID { get; set; }
        public int RequestProjectID { get; set; }
        public int RequestedByUserID { get; set; }
        public UserEntity RequestedByUser { get; set; } = null!;
        public string? RequestDescription { get; set; }
        public DateTime RequestedDate { get; set; }
        public ProjectRole RequestedRole { get; set; }
        public ProjectMembershipRequestStatus Status { get; set; }
        public string? StatusMessage { get; set; }
    }

    public class GameClientTokenEntity
    {
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// A plain int with no navigation on either side, so the model defines no foreign key to
        /// the project; a test inserts a token with ProjectId left at 0.
        /// </summary>
        public int ProjectId { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ExpiryTime { get; set; }
        public string Label { get; set; } = string.Empty;
        public string? TokenType { get; set; }
    }

    public class ReleaseEntity
    {
        public int Id { get; set; }
        public int ProjectID { get; set; }
        /// <summary>
        /// Nullable, unlike the null! navigations elsewhere; the relationship to ProjectID is set
        /// in AppDbContext.
        /// </summary>
        public ProjectEntity? Project { get; set; }
        /// <summary>
        /// The tests send this value as CreateReleaseRequestDto.DisplayName and read it back as
        /// ReleaseDto.DisplayName.
        /// </summary>
        public string Label { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string AssetsRootPath { get; set; } = string.Empty;
        public string ManifestAssetPath { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}
