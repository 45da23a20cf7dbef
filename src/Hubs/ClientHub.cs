/*
 * Runs the server side of an authenticated real-time session: clients call these methods to manage
 * projects, membership and join requests, a path-based asset tree, releases and game client
 * tokens. Most calls that read or change a project first await EnsureHasPermissionAsync with a
 * minimum role, work through the shared EF Core context, and then push the result to the SignalR
 * group named by the project ID in decimal, to the caller, or to one mapped connection. Assets
 * form a tree held only in strings: CreateProject seeds a root collection "/", and each asset
 * stores its own LogicalPath and its parent's LogicalParentPath, which listing and deletion match
 * against. A join request is created as Pending by RequestToJoinProject and then moved on by
 * ApproveJoinRequest or RejectJoinRequest. Both of those also notify the requester through the
 * first connection the base-class connection mapper holds for that user.
 */
using F4P4SignalIRLib;
using F4P4SignalIRLib.DTOs;
using F4P4SignalIRLib.Entities;
using F4P4SignalIRLib.Models.DTO;
using F4P4StoryLib.StoryLibExternal.Action.Interfaces;
using F4P4StoryLib.StoryLibExternal.Asset;
using F4P4StoryLib.StoryLibExternal.Asset.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;
using StorySyncServer.Managers.Storage;


namespace StorySyncServer.Hubs
{
    /// <summary>
    /// The attribute makes SignalR require an authenticated user on every connection, and the user
    /// ID read by base.GetUserID is taken as the caller's identity throughout.
    /// </summary>
    [Authorize]
    public class ClientHub : UserHubBase<ISignalIRClient>, ISignalIRServer
    {
        /// <summary>
        /// Storage for uploaded asset files. It is used here only to delete a file by its FileURI
        /// when the asset is removed.
        /// </summary>
        private readonly IFileStorageManager _storage;
        /// <summary>
        /// The context, logger and user-to-connection map go to the base hub, which exposes them as
        /// _dbContext and _connectionMapper. The storage manager is kept here.
        /// </summary>
        public ClientHub(AppDbContext DbContext, ILogger<ClientHub> Logger, HubConnectionMapper<int> UserHubConMap, IFileStorageManager Storage) : base(DbContext, Logger, UserHubConMap)
        {
            _storage = Storage;
        }

        public async Task<int> AddStoryAction(int projectID, string actionPath = "root")
        {
            throw new NotSupportedException();
        }

        public async Task<int> AddStoryAsset(int projectID, AssetCreationRequestDto storyAssetInfo)
        {
            // The minimum role is Editor. The returned role is not used further.
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Editor, _dbContext);

            // Paths are compared as exact strings within one project, so "/a" and "/a/" count as
            // different paths.
            var exists = await _dbContext.StoryAssets
                .AnyAsync(x => x.ProjectId == projectID && x.LogicalPath == storyAssetInfo.LogicalAssetPath);

            if (exists)
                throw new HubException("A story asset with the same path already exists in this project.");

            // Derives the parent from the requested path. For example, "/chars/hero" gives
            // "/chars", "/hero" gives "/" (on Windows "\" is turned back into "/" by the next
            // line), and a null result, as for "/", falls back to "/".
            string parentPath = System.IO.Path.GetDirectoryName(storyAssetInfo.LogicalAssetPath) ?? "/";
            parentPath = parentPath.Replace("\\", "/");

            // The parent must be an existing asset whose type has the Collection flag. Putting an
            // asset under a plain asset therefore fails with the same message as a missing path.
            var parentExists = await _dbContext.StoryAssets
                .AnyAsync(x => x.ProjectId == projectID && x.LogicalPath == parentPath && x.Type.HasFlag(StoryAssetType.Collection));

            if (!parentExists)
                throw new HubException("The specified path does not exist.");

            // The computed parent path is stored so GetAssetsInPath can later list direct children
            // by equality on LogicalParentPath.
            var storyAssetEntity = new StoryAssetEntity
            {
                LogicalPath = storyAssetInfo.LogicalAssetPath,
                ProjectId = projectID,
                Type = storyAssetInfo.AssetType,
                LogicalParentPath = parentPath
            };
            await _dbContext.StoryAssets.AddAsync(storyAssetEntity);
            await _dbContext.SaveChangesAsync();

            // The save must come first so the DTO carries the generated Id. The acting member's
            // project DTO is looked up again for the broadcast.
            await Clients.Groups(projectID.ToString()).StoryAssetAdded(await GetProjectUserDto(projectID, base.GetUserID()), projectID, GetAssetInfoDtoFromEntity(storyAssetEntity));

            return storyAssetEntity.Id;
        }

        public async Task ApproveJoinRequest(int requestID)
        {
            // RequestedByUser is included because both the DTO sent back and the new membership's
            // user data come from it.
            var entity = await _dbContext.ProjectMembershipRequests.Where(x => x.RequestID == requestID).Include(x => x.RequestedByUser).FirstOrDefaultAsync();
            if (entity is null)
                throw new HubException("The requested membership request does not exist.");

            // The project comes from the request row, not from the client, so the permission check
            // covers the project the request really belongs to.
            var userRole = await EnsureHasPermissionAsync(entity.RequestProjectID, ProjectRole.Admin, _dbContext);

            // A caller whose role is exactly Admin cannot approve a request for Admin or any
            // higher role. Higher-ranked callers skip this check.
            if (userRole == ProjectRole.Admin && entity.RequestedRole >= ProjectRole.Admin)
                throw new UnauthorizedAccessException("You do not have the required permission to assign this role.");
            if (entity.Status != ProjectMembershipRequestStatus.Pending)
                throw new HubException("The requested membership request is no longer pending.");

            ProjectUserEntity ProjectUserToAdd = new ProjectUserEntity
            {
                JoinedDate = DateTime.UtcNow,
                ProjectId = entity.RequestProjectID,
                Role = entity.RequestedRole,
                UserId = entity.RequestedByUserID
            };
            // The status change is made on the tracked request and is saved together with the new
            // membership by the single SaveChangesAsync below.
            entity.Status = ProjectMembershipRequestStatus.Approved;
            MembershipRequestDto UpdatedDto = new MembershipRequestDto()
            {
                ProjectID = entity.RequestProjectID,
                RequestDescription = entity.RequestDescription,
                RequestedDate = entity.RequestedDate,
                RequestedRole = entity.RequestedRole,
                RequesterUser = new UserInfoDto() { userId = entity.RequestedByUserID, profilePictureUri = entity.RequestedByUser.AvatarUri, username = entity.RequestedByUser.Username, bio = entity.RequestedByUser.Bio },
                RequesterUserID = entity.RequestedByUserID,
                RequestID = entity.RequestID,
                Status = entity.Status,
                StatusMessage = entity.StatusMessage
            };

            // Adding the membership while the requester's UserEntity is already tracked lets EF
            // Core fix up ProjectUserToAdd.User. GetDtoFromProjectUser reads that navigation for
            // the broadcast.
            await _dbContext.ProjectUsers.AddAsync(ProjectUserToAdd);
            await _dbContext.SaveChangesAsync();

            // The project group is told first: the request is updated and a member has joined. The
            // requester is not yet in that group at this point.
            ISignalIRClient currgroup = Clients.Groups(entity.RequestProjectID.ToString());
            await currgroup.ReceiveOrUpdateProjectJoinRequest(UpdatedDto);
            await currgroup.ReceiveNewUserJoinedProject(entity.RequestProjectID, GetDtoFromProjectUser(ProjectUserToAdd));

            // The requester gets personal updates only if the connection map holds an entry for
            // them. Only the first connection key listed is used.
            if (_connectionMapper.MainDictionary.TryGetValue(entity.RequestedByUserID, out var Values))
            {
                string? ConKey = Values.FirstOrDefault();
                if (ConKey is not null)
                {
                    await Clients.Client(ConKey).MyJoinRequestUpdated(UpdatedDto);

                    // The full project DTO is filled in with the new member's own role and join
                    // date before it is sent as JoinedProject.
                    ProjectDto projectDto = await GetProjectDtoFromDb(entity.RequestProjectID);
                    projectDto.MyRole = ProjectUserToAdd.Role;
                    projectDto.JoinedDate = ProjectUserToAdd.JoinedDate;
                    await Clients.Client(ConKey).JoinedProject(projectDto);

                    // This runs last, after the personal messages, and puts the requester into the
                    // project group so later group broadcasts reach them.
                    await JoinUserToProjectGroup(ProjectUserToAdd.UserId, entity.RequestProjectID);
                }
            }
        }

        public async Task CreateProject(string projectName, string? ProjectDescription = null)
        {
            // One UTC timestamp is reused for the project's creation date and the owner's join
            // date, so the two are equal.
            var userId = base.GetUserID();

            var dateTimeUtc = DateTime.UtcNow;

            UserEntity user = await _dbContext.Users.FindAsync(userId) ?? throw new Exception("User not found!");
            
            if (string.IsNullOrWhiteSpace(projectName))
                throw new ArgumentException("Project name cannot be empty or whitespace.", nameof(projectName));

            // The name has to be unique only among projects the caller already belongs to. Two
            // different users may each own a project with the same name.
            bool exists = await _dbContext.Projects.AnyAsync(p => p.Name == projectName && p.ProjectUsers.Any(u => u.UserId == user.UserId));

            if (exists)
                throw new InvalidOperationException("A project with this name already exists for the user.");

            // The owner membership and the root collection "/" (with an empty parent path) are
            // inserted together with the project in one SaveChangesAsync. Every project therefore
            // starts with a root that AddStoryAsset can attach children to.
            ProjectEntity newProject = new ProjectEntity
            {
                Name = projectName,
                CreatedDate = dateTimeUtc,
                Description = ProjectDescription ?? "No description.",
                ProjectUsers = new List<ProjectUserEntity>
                {
                    new ProjectUserEntity
                    {
                        UserId = user.UserId,
                        Role = ProjectRole.Owner,
                        JoinedDate = dateTimeUtc
                    }
                },
                StoryAssets = new List<StoryAssetEntity>
                {
                    new StoryAssetEntity
                    {
                        LogicalPath = "/",
                        LogicalParentPath = "",
                        Type = StoryAssetType.Collection
                    }
                }
            };
            await _dbContext.Projects.AddAsync(newProject);
            await _dbContext.SaveChangesAsync();

            // The new project is queried back into a DTO so the caller gets server-side values and
            // a member list. For a new project the member list holds only the owner, and the
            // requests list is empty.
            ProjectDto? ProjectInfo = await _dbContext.Projects
                .Where(p => p.ProjectId == newProject.ProjectId)
                .Include(p => p.ProjectUsers)
                    .ThenInclude(pu => pu.User)
                .Select(p => new ProjectDto
                {
                    ProjectId = p.ProjectId,
                    ProjectName = p.Name,
                    Description = p.Description,
                    CreatedDate = p.CreatedDate,
                    JoinedDate = p.ProjectUsers.First(pu => pu.UserId == user.UserId).JoinedDate,
                    MembersCount = p.ProjectUsers.Count(),
                    MyRole = p.ProjectUsers.First(u => u.UserId == user.UserId).Role,
                    ProjectUsers = p.ProjectUsers.Select(pu => new ProjectUserDto
                    {
                        user = new UserInfoDto
                        {
                            bio = pu.User.Bio,
                            userId = pu.User.UserId,
                            username = pu.User.Username,
                            profilePictureUri = pu.User.AvatarUri
                        },
                        role = pu.Role,
                        joinedDate = pu.JoinedDate,
                        projectId = pu.ProjectId
                    }).ToList(),
                    MembershipRequests = new List<MembershipRequestDto>()
                }).FirstAsync();
            if (ProjectInfo is null)
                throw new InvalidOperationException("Project not found or you do not have permission to view it.");

            // The caller's connection joins the project's group before JoinedProject is sent, so
            // group broadcasts that follow reach it.
            await JoinProjectGroup(ProjectInfo.ProjectId);
            await Clients.Caller.JoinedProject(ProjectInfo);
        }

        public Task DeleteProject(int projectID)
        {
            throw new NotSupportedException();
        }

        public Task DeleteStoryAction(int projectID, int actionId)
        {
            throw new NotSupportedException();
        }

        public async Task DeleteStoryAsset(int projectID, int assetId)
        {
            // Deleting needs at least Editor. The asset is looked up by both project and ID, so an
            // ID from another project is treated as not found.
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Editor, _dbContext);

            var asset = await _dbContext.StoryAssets.Where(x => x.ProjectId == projectID && x.Id == assetId).FirstOrDefaultAsync();
            if (asset is null)
                throw new HubException("The requested asset was not found.");

            if (asset.Deleted)
                throw new HubException("The requested asset is already deleted.");

            // Both paths get a trailing slash so that prefix matching stays within the folder. For
            // example, "/chars" becomes "/chars/", which matches "/chars/hero" but not
            // "/characters".
            if (!asset.LogicalParentPath.EndsWith("/"))
                asset.LogicalParentPath += "/";
            if (!asset.LogicalPath.EndsWith("/"))
                asset.LogicalPath += "/";

            // Root is "/" both before and after normalising, so this rejects deleting the project
            // root.
            if (asset.LogicalPath.Equals("/"))
                throw new HubException("Cannot delete root directory");

            // The sweep runs only when Type equals Collection. Every asset whose stored path
            // starts with the slash-ended prefix is removed. The collection's own row, stored
            // without the slash, does not match and is removed separately below.
            if (asset.Type == StoryAssetType.Collection)
            {
                var assetsInsideCollection = await _dbContext.StoryAssets.Where(x => x.ProjectId == projectID && x.LogicalPath.StartsWith(asset.LogicalPath)).ToListAsync();
                foreach (var item in assetsInsideCollection)
                {
                    if (!string.IsNullOrWhiteSpace(item.FileURI))
                    {
                        // Stored files are deleted one by one before the database save, and only
                        // for rows whose FileURI is not blank.
                        await _storage.Delete(item.FileURI);
                    }
                }
                _dbContext.StoryAssets.RemoveRange(assetsInsideCollection);
            }

            if (!string.IsNullOrWhiteSpace(asset.FileURI))
            {
                await _storage.Delete(asset.FileURI);
            }

            // The tracked entity's paths were changed above, but it is marked for deletion, so
            // SaveChangesAsync issues a delete and not an update.
            _dbContext.StoryAssets.Remove(asset);

            await _dbContext.SaveChangesAsync();

            // The trailing slash added earlier is removed again, so the broadcast shows the path
            // as it was stored, for example "/chars/" back to "/chars".
            if (asset.LogicalPath.EndsWith('/'))
                asset.LogicalPath = asset.LogicalPath[..^1];
            await Clients.Groups(projectID.ToString()).StoryAssetDeleted(await GetProjectUserDto(projectID, base.GetUserID()), projectID, GetAssetInfoDtoFromEntity(asset));
        }

        public Task<IStoryAction> GetActionByID(int projectID, int actionId)
        {
            throw new NotSupportedException();
        }

        public Task<List<IStoryAction>> GetActions(int projectID, int startActionId, int count)
        {
            throw new NotSupportedException();
        }

        public Task<List<IStoryAction>> GetActionsAfter(int projectID, int lastSeenActionId, int count)
        {
            throw new NotSupportedException();
        }

        public Task<List<IStoryAction>> GetActionsPaged(int projectID, int pageNumber, int countPerPage)
        {
            throw new NotSupportedException();
        }

        public Task<List<IStoryAction>> GetAllActions(int projectID)
        {
            throw new NotSupportedException();
        }

        public Task<IList<IStoryAsset>> GetAllAssets(int projectID)
        {
            throw new NotSupportedException();
        }

        public Task<IList<IStoryAsset>> GetAllAssetsSince(int projectID, DateTime Since)
        {
            throw new NotSupportedException();
        }

        public async Task<List<ProjectDto>> GetAllProjects()
        {
            var userID = base.GetUserID();

            // Produces one DTO per membership row of the caller, so MyRole and JoinedDate are the
            // caller's own. Member lists and all membership requests of every status are included
            // for each project.
            var projects = await _dbContext.ProjectUsers.Where( pu => pu.UserId == userID)
                .Include(pu => pu.Project)
                    .ThenInclude(p => p.ProjectUsers)
                        .ThenInclude(pu => pu.User)
                .Select(pu => new ProjectDto
                {
                    ProjectId = pu.ProjectId,
                    ProjectName = pu.Project.Name,
                    Description = pu.Project.Description,
                    CreatedDate = pu.Project.CreatedDate,
                    JoinedDate = pu.JoinedDate,
                    MembersCount = pu.Project.ProjectUsers.Count(),
                    MyRole = pu.Role,
                    ProjectUsers = pu.Project.ProjectUsers.Select(pu => new ProjectUserDto
                    {
                        user = new UserInfoDto
                        {
                            bio = pu.User.Bio,
                            userId = pu.User.UserId,
                            username = pu.User.Username,
                            profilePictureUri = pu.User.AvatarUri
                        },
                        role = pu.Role,
                        joinedDate = pu.JoinedDate,
                        projectId = pu.ProjectId
                    }).ToList(),

                    MembershipRequests = pu.Project.MembershipRequests
                        .Select(mr => new MembershipRequestDto
                        {
                            RequesterUserID = mr.RequestedByUserID,
                            RequestID = mr.RequestID,
                            RequesterUser = new UserInfoDto
                            {
                                bio = mr.RequestedByUser.Bio,
                                userId = mr.RequestedByUser.UserId,
                                username = mr.RequestedByUser.Username,
                                profilePictureUri = mr.RequestedByUser.AvatarUri
                            },
                            ProjectID = mr.RequestProjectID,
                            RequestDescription = mr.RequestDescription,
                            RequestedDate = mr.RequestedDate,
                            RequestedRole = mr.RequestedRole,
                            Status = mr.Status,
                            StatusMessage = mr.StatusMessage
                        })
                        .ToList()
                })
                .ToListAsync();

            return projects;
        }

        public Task<IList<IStoryAsset>> GetAssetsAfter(int projectID, int lastSeenAssetId, int count)
        {
            throw new NotSupportedException();
        }
        public async Task<IList<IStoryAsset>> GetAssetsPaged(int projectID, int pageNumber, int assetsPerPage)
        {
            // Viewer is the minimum role. Paging is zero-based: page 2 with 10 per page skips 20
            // rows and returns up to the next 10.
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);

            var assets = await _dbContext.StoryAssets
                .Where(x => x.ProjectId == projectID)
                .Skip(pageNumber * assetsPerPage)
                .Take(assetsPerPage)
                .Select(x => (IStoryAsset)x)
                .ToListAsync();

            return assets;
        }

        public async Task<string?> GetBio()
        {
            var user = await _dbContext.Users.FindAsync(base.GetUserID());
            if (user is null)
                throw new Exception("User is null?!");
            return user.Bio;
        }

        /// <summary>
        /// Maps a membership to its DTO. It needs pu.User to be loaded, because bio, avatar and
        /// username are read from that navigation.
        /// </summary>
        public ProjectUserDto GetDtoFromProjectUser(ProjectUserEntity pu)
        {
            var ret = new ProjectUserDto
            {
                joinedDate = pu.JoinedDate,
                projectId = pu.ProjectId,
                role = pu.Role,
                user = new UserInfoDto
                {
                    bio = pu.User.Bio,
                    profilePictureUri = pu.User.AvatarUri,
                    userId = pu.UserId,
                    username = pu.User.Username
                },
            };

            return ret;
        }

        /// <summary>
        /// The caller must be a member of the project before any member's details are returned.
        /// RequestedUserId may be a different member of the same project.
        /// </summary>
        public async Task<ProjectUserDto> GetProjectUserDto(int projectID, int RequestedUserId)
        {
            var userId = base.GetUserID();

            if (await _dbContext.ProjectUsers.AnyAsync(x => x.UserId == userId && x.ProjectId == projectID))
            {
                var userEntity = await _dbContext.ProjectUsers
                .Where(x => x.UserId == RequestedUserId && x.ProjectId == projectID)
                .Include(pu => pu.User)
                .FirstAsync();
                if (userEntity is null)
                    throw new InvalidOperationException("User not found or is not a member of this project.");
                return GetDtoFromProjectUser(userEntity);
            }
            throw new InvalidOperationException("Project not found or you do not have permission to view it.");
        }

        /// <summary>
        /// Builds the asset DTO without a database call. The thumbnail is always an empty string,
        /// and ContentType is not set here.
        /// </summary>
        public AssetInformationDto GetAssetInfoDtoFromEntity(StoryAssetEntity assetEntity)
        {

            AssetInformationDto assetInfoDto = new AssetInformationDto()
            {
                AssetId = assetEntity.Id,
                LogicalPath = assetEntity.LogicalPath,
                ThumbnailUri = string.Empty,
                Type = assetEntity.Type,
                Uri = assetEntity.FileURI,
                ProjectId = assetEntity.ProjectId
            };

            return assetInfoDto;
        }


        /// <summary>
        /// Same result as the mapper above, after a Viewer check and a lookup limited to the given
        /// project.
        /// </summary>
        public async Task<AssetInformationDto> GetAssetInfoDto(int projectID, int AssetId)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);

            var assetEntity = await _dbContext.StoryAssets.Where(x => x.ProjectId == projectID && x.Id == AssetId).FirstOrDefaultAsync();
            if (assetEntity is null)
                throw new HubException("The requested asset was not found.");

            return GetAssetInfoDtoFromEntity(assetEntity);
        }

        public async Task<ProjectDto> GetProject(int projectID)
        {
            var userId = base.GetUserID();

            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);

            // Loads the project through the base-class helper once the caller has at least the
            // Viewer role.
            var ProjectInfo = await GetProjectDtoFromDb(projectID);

            if (ProjectInfo is null)
                throw new InvalidOperationException("Project not found or you do not have permission to view it.");

            return ProjectInfo;
        }

        public Task<List<ProjectUserDto>> GetProjectMembers(int projectID, int Page, int CountPerPage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Wraps the synchronous base-class user ID in a completed task to fit the asynchronous hub
        /// interface.
        /// </summary>
        public Task<int> GetUserID()
        {
            return Task.FromResult(base.GetUserID());
        }

        public async Task<string> GetUsername()
        {
            var user = await _dbContext.Users.FindAsync(base.GetUserID());
            if (user is null)
                throw new Exception("User is null?!");
            return user.Username;
        }

        public async Task RequestToJoinProject(MembershipRequestDto request)
        {
            int UserID = base.GetUserID();

            // The requester ID in the DTO must equal the authenticated user, so a client cannot
            // file requests for someone else.
            if (request.RequesterUserID != UserID)
                throw new HubException("You can only submit requests on your own behalf.");

            // Blocked and Owner cannot be requested. All other roles can be asked for, and the
            // role limits are checked later by whoever approves.
            if (request.RequestedRole == ProjectRole.Blocked || request.RequestedRole == ProjectRole.Owner)
                throw new HubException("Requests for roles None or Owner are not allowed.");

            bool Exists = await _dbContext.Projects.AnyAsync(x => x.ProjectId == request.ProjectID);
            if (!Exists)
                throw new HubException("The requested project does not exist.");

            bool AlreadyMember = await _dbContext.ProjectUsers.AnyAsync(x => x.ProjectId == request.ProjectID && x.UserId == UserID);
            if (AlreadyMember)
                throw new HubException("You are already a member of this project.");
            
            // Any earlier request from this user for this project whose status sorts at or below
            // Approved blocks a new one. Only statuses ordered after Approved let the user ask
            // again.
            if (await _dbContext.ProjectMembershipRequests.AnyAsync(x => x.RequestProjectID == request.ProjectID && x.RequestedByUserID == UserID && x.Status <= ProjectMembershipRequestStatus.Approved))
                throw new HubException("You cannot submit another request for this project for now.");

            UserEntity RequesterUserEntity = await _dbContext.Users.FindAsync(UserID);
            UserInfoDto RequesterUserInfo = new UserInfoDto()
            {
                userId = RequesterUserEntity.UserId,
                bio = RequesterUserEntity.Bio,
                profilePictureUri = RequesterUserEntity.AvatarUri,
                username = RequesterUserEntity.Username
            };
            // The server sets the requester, the UTC date and Pending status itself. From the
            // incoming DTO, only the project, description and requested role are taken.
            ProjectMembershipRequestEntity entity = new ProjectMembershipRequestEntity()
            {
                RequestProjectID = request.ProjectID,
                RequestDescription = request.RequestDescription,
                RequestedByUserID = UserID,
                RequestedDate = DateTime.UtcNow,
                RequestedRole = request.RequestedRole,
                Status = ProjectMembershipRequestStatus.Pending
            };
            await _dbContext.ProjectMembershipRequests.AddAsync(entity);
            await _dbContext.SaveChangesAsync();

            // Built after the save so it carries the generated RequestID.
            MembershipRequestDto req = new MembershipRequestDto()
            {
                ProjectID = request.ProjectID,
                RequestDescription = request.RequestDescription,
                RequestedDate = entity.RequestedDate,
                RequestedRole = request.RequestedRole,
                Status = entity.Status,
                RequesterUserID = entity.RequestedByUserID,
                RequestID = entity.RequestID,
                StatusMessage = entity.StatusMessage,
                RequesterUser = RequesterUserInfo
            };

            // The requester sees their own request, and the project group, which includes the
            // admins, receives it for review.
            await Clients.Caller.MyJoinRequestUpdated(req);
            await Clients.Group(request.ProjectID.ToString()).ReceiveOrUpdateProjectJoinRequest(req);
        }

        public async Task JoinProjectGroup(int projectID)
        {
            await base.JoinProjectGroup(projectID);
        }

        public async Task RejectJoinRequest(int requestID, string reason)
        {
            var entity = await _dbContext.ProjectMembershipRequests.Where(x => x.RequestID == requestID).Include(x => x.RequestedByUser).FirstOrDefaultAsync();
            if (entity is null)
                throw new HubException("The requested membership request does not exist.");

            // Same role rule as approval: a plain Admin cannot decide requests for Admin or higher
            // roles.
            var userRole = await EnsureHasPermissionAsync(entity.RequestProjectID, ProjectRole.Admin, _dbContext);

            if (userRole == ProjectRole.Admin && entity.RequestedRole >= ProjectRole.Admin)
                throw new UnauthorizedAccessException("You do not have the required permission to assign this role.");

            entity.Status = ProjectMembershipRequestStatus.Rejected;
            // The reason text is stored as the status message and travels to both the group and
            // the requester in the DTO below.
            entity.StatusMessage = reason;
            await _dbContext.SaveChangesAsync();

            MembershipRequestDto UpdatedDto = new MembershipRequestDto()
            {
                ProjectID = entity.RequestProjectID,
                RequestDescription = entity.RequestDescription,
                RequestedDate = entity.RequestedDate,
                RequestedRole = entity.RequestedRole,
                RequesterUser = new UserInfoDto() { userId = entity.RequestedByUserID, profilePictureUri = entity.RequestedByUser.AvatarUri, username = entity.RequestedByUser.Username, bio = entity.RequestedByUser.Bio },
                RequesterUserID = entity.RequestedByUserID,
                RequestID = entity.RequestID,
                Status = entity.Status,
                StatusMessage = entity.StatusMessage
            };

            await Clients.Groups(entity.RequestProjectID.ToString()).ReceiveOrUpdateProjectJoinRequest(UpdatedDto);

            // As in ApproveJoinRequest, only the requester's first mapped connection is notified,
            // and only if the map holds an entry for them.
            if (_connectionMapper.MainDictionary.TryGetValue(entity.RequestedByUserID, out var Values))
            {
                string? ConKey = Values.FirstOrDefault();
                if (ConKey is not null)
                    await Clients.Client(ConKey).MyJoinRequestUpdated(UpdatedDto);
            }
        }

        public async Task<bool> SetBio(string bio)
        {
            var user = await _dbContext.Users.FindAsync(base.GetUserID());
            if (user is null)
                throw new Exception("User is null?!");
            // The entity is tracked from FindAsync. The result is always true once the save
            // succeeds, and a failure surfaces as an exception instead.
            user.Bio = bio;
            _dbContext.Users.Update(user);
            await _dbContext.SaveChangesAsync();
            return true;
        }

        public Task StoryActionEditBegin(int projectID, int actionId)
        {
            throw new NotSupportedException();
        }

        public Task StoryActionEditEnd(int projectID, int actionId)
        {
            throw new NotSupportedException();
        }
        public Task TransferOwnership(int projectID, int newOwnerUserID)
        {
            throw new NotSupportedException();
        }
        public async Task UpdateMemberRole(int projectID, int userID, ProjectRole newRole)
        {
            // The caller's own role decides what they may change. Owners and any roles above Admin
            // are not limited by the Admin rule below.
            var myrole = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            var userToModify = await _dbContext.ProjectUsers.Where(x => x.UserId == userID && x.ProjectId == projectID).FirstOrDefaultAsync();
            if (userToModify is null)
                throw new HubException("The requested user does not exist.");

            // Setting the role a member already has returns early without a write.
            if (newRole == userToModify.Role) return;

            // An admin may not assign a role above Admin, nor change the owner's or another admin's role.
            if (myrole == ProjectRole.Admin && (newRole > ProjectRole.Admin || (userToModify.Role >= ProjectRole.Admin && userID != base.GetUserID())))
                throw new HubException("You do not have permission to assign this role.");

            userToModify.Role = newRole;
            // No notification is sent for a role change.
            await _dbContext.SaveChangesAsync();
        }

        public Task<bool> UpdatePassword(string currentPassword, string newPassword, bool LogOutAll = false)
        {
            throw new NotSupportedException();
        }

        public Task UpdateStoryAction(int projectID, byte[] action)
        {
            throw new NotSupportedException();
        }

        public Task UpdateStoryAsset(int projectID, AssetCreationRequestDto storyAssetInfo)
        {
            throw new NotSupportedException();
        }

        public Task<string> UpdateUsername(string currentPassword)
        {
            throw new NotSupportedException();
        }

        public Task<List<MembershipRequestDto>> GetJoinRequests(int projectID)
        {
            throw new NotSupportedException();
        }

        public async Task<UserInfoDto> GetCurrentUserInfo()
        {
            // Returns the caller's own public profile fields. There is no project context.
            var user = await _dbContext.Users.FindAsync(base.GetUserID());
            if (user is null)
                throw new Exception("User is null?!");

            UserInfoDto Current = new UserInfoDto()
            {
                userId = user.UserId,
                username = user.Username,
                bio = user.Bio,
                profilePictureUri = user.AvatarUri
            };
            return Current;

        }

        /// <summary>
        /// Path must be the exact stored LogicalPath of a collection, with no trailing slash except
        /// for root "/".
        /// </summary>
        public async Task<IList<AssetInformationDto>> GetAssetsInPath(int projectID, string Path)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);

            var pathExists = await _dbContext.StoryAssets
                .AnyAsync(x => x.ProjectId == projectID && x.LogicalPath == Path && x.Type.HasFlag(StoryAssetType.Collection));
            if (!pathExists)
                throw new HubException("The specified path does not exist.");

            // Lists direct children only, by equality on the stored parent path. For example,
            // "/chars" returns "/chars/hero" but not "/chars/hero/portrait", and root's children
            // are those with parent "/".
            var assets = await _dbContext.StoryAssets
                .Where(x => x.ProjectId == projectID && x.LogicalParentPath == Path)
                .Select(x => new AssetInformationDto()
                {
                    AssetId = x.Id,
                    LogicalPath = x.LogicalPath,
                    ThumbnailUri = null,
                    Type = x.Type,
                    Uri = x.FileURI,
                    ContentType = x.ContentType,
                    ProjectId = x.ProjectId
                })
                .ToListAsync();

            return assets;
        }

        #region  Releases

        /// <summary>
        /// Loads the release with its project for one project and release ID. FirstAsync throws if
        /// no such release exists in that project.
        /// </summary>
        private async Task<ReleaseDto> CreateReleaseDtoAsync(int projectID, int ReleaseID)
        {
            return await CreateReleaseDtoAsync(await _dbContext.ProjectReleases.Where(x => x.ProjectID == projectID && x.Id == ReleaseID).Include(x => x.Project).FirstAsync());
        }
        /// <summary>
        /// Builds a release DTO that includes the project name. If the Project navigation is not
        /// loaded, it first checks Viewer access to the release's project and then loads the
        /// project.
        /// </summary>
        private async Task<ReleaseDto> CreateReleaseDtoAsync(ReleaseEntity Source)
        {
            if (Source.Project is null)
            {
                await EnsureHasPermissionAsync(Source.ProjectID, ProjectRole.Viewer, _dbContext);
                Source.Project = await _dbContext.Projects.Where(x => x.ProjectId == Source.ProjectID).FirstAsync();
            }
            

            return new ReleaseDto()
            {
                Description = Source.Description,
                DisplayName = Source.Label,
                ManifestPath = Source.ManifestAssetPath,
                ProjectId = Source.ProjectID,
                ProjectName = Source.Project.Name,
                ReleaseId = Source.Id,
                RootPath = Source.AssetsRootPath,
                Version = Source.Version
            };
        }

        public async Task CreateGameClientToken(int projectID, GameClientTokenCreationRequestDto gameClientTokenCreationRequest)
        {
            ProjectRole CurrentRole = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            int userID = base.GetUserID();
            // The token is 256 characters drawn from a 62-character alphanumeric alphabet by the
            // cryptographic random generator.
            var Token = System.Security.Cryptography.RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 256);

            GameClientTokenEntity newEntity = new GameClientTokenEntity()
            {
                CreatedByUserId = userID,
                CreatedTime = DateTime.UtcNow,
                ExpiryTime = DateTime.UtcNow.Add(gameClientTokenCreationRequest.ExpiresIn),
                Label = gameClientTokenCreationRequest.Label,
                ProjectId = projectID,
                Token = Token
            };

            await _dbContext.GameClientTokens.AddAsync(newEntity);
            await _dbContext.SaveChangesAsync();

            // Only admins may list tokens, so only their connections get the new one.
            List<string> adminIds = await _dbContext.ProjectUsers.Where(x => x.ProjectId == projectID && x.Role >= ProjectRole.Admin).Select(x => x.UserId.ToString()).ToListAsync();
            await Clients.Users(adminIds).GameClientTokenCreated(projectID, CreateDtoFromEntity(newEntity));
        }

        public async Task CreateRelease(int projectID, CreateReleaseRequestDto request)
        {
            ProjectRole CurrentRole = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);


            // The release root must be an existing collection, and the manifest must be an
            // existing non-collection asset in the same project.
            if (!await _dbContext.StoryAssets.AnyAsync(x => x.ProjectId == projectID && x.LogicalPath == request.AssetsRootPath && x.Type.HasFlag(StoryAssetType.Collection)))
                throw new HubException("The specified Assets Root Path does not exist. create an asset collection for your release first.");
            if (!await _dbContext.StoryAssets.AnyAsync(x => x.ProjectId == projectID && x.LogicalPath == request.ManifestPath && !x.Type.HasFlag(StoryAssetType.Collection)))
                throw new HubException("The specified Manifest Path does not exist. create an asset for your manifest first. (Encoding: UTF-8 Or ASCII)");

            ReleaseEntity newEntity = new ReleaseEntity()
            {
                Label = request.DisplayName,
                AssetsRootPath = request.AssetsRootPath,
                ManifestAssetPath = request.ManifestPath,
                Description = request.Description,
                ProjectID = projectID,
                Version = request.ReleaseVersion
            };
            await _dbContext.ProjectReleases.AddAsync(newEntity);
            await _dbContext.SaveChangesAsync();

            // The release is read back with its project so the DTO includes the project name. The
            // result goes to the caller only.
            ReleaseDto releaseInfo = await CreateReleaseDtoAsync(projectID, newEntity.Id);
            await Clients.Caller.ProjectReleaseAddedOrUpdated(projectID, releaseInfo);
        }

        public async Task<IList<AssetInformationDto>> GetAssetsInPathFilterBy(int projectID, string RootPath, string Query)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);

            // Matches every asset below RootPath by string prefix, leaving out RootPath itself,
            // whose path contains Query anywhere. Query is placed inside a SQL LIKE pattern
            // between % signs, so any % or _ in it act as wildcards.
            var assets = await _dbContext.StoryAssets
                .Where(x => x.ProjectId == projectID && x.LogicalPath != RootPath && x.LogicalPath.StartsWith(RootPath) && EF.Functions.Like(x.LogicalPath, $"%{Query}%"))
                .Select(x => new AssetInformationDto()
                {
                    AssetId = x.Id,
                    LogicalPath = x.LogicalPath,
                    ThumbnailUri = null,
                    Type = x.Type,
                    Uri = x.FileURI,
                    ContentType = x.ContentType,
                    ProjectId = x.ProjectId
                })
                .ToListAsync();

            return assets;
        }

        public async Task UpdateProject(int projectID, string newName, string? newDescription = null)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            // The project is fetched with a synchronous query, after the Admin check.
            var Project = _dbContext.Projects.Where(x => x.ProjectId == projectID).FirstOrDefault();
            if (Project is null)
                throw new HubException("The requested project does not exist.");

            // A blank name keeps the current name. A null description is replaced by "*Empty*", so
            // the description is always overwritten.
            if (!string.IsNullOrWhiteSpace(newName))
                Project.Name = newName;
            Project.Description = newDescription ?? "*Empty*";

            await _dbContext.SaveChangesAsync();

            // The broadcast DTO carries only ID, name and description. Other fields keep their
            // default values.
            await Clients.Groups(projectID.ToString()).ReceiveProjectUpdates(new ProjectDto()
            {
                ProjectId = projectID,
                ProjectName = Project.Name,
                Description = Project.Description
            });
        }

        public async Task<List<GameClientTokenDto>> GetGameClientTokens(int projectID)
        {
            ProjectRole role = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            // The static mapper sits in the final Select, so EF Core runs it in memory for each
            // row it loads.
            return await _dbContext.GameClientTokens.Where(x => x.ProjectId == projectID).Select(x => CreateDtoFromEntity(x)).ToListAsync();
        }

        /// <summary>
        /// Maps a token row to its DTO, copying the token string itself together with its
        /// TokenType.
        /// </summary>
        private static GameClientTokenDto CreateDtoFromEntity(GameClientTokenEntity entity)
        {
            return new GameClientTokenDto()
            {
                CreatedByUserId = entity.CreatedByUserId,
                CreatedTime = entity.CreatedTime,
                ExpiryTime = entity.ExpiryTime,
                Label = entity.Label,
                ProjectId = entity.ProjectId,
                Token = entity.Token,
                Type = entity.TokenType
            };
        }

        /// <summary>
        /// Unlike CreateReleaseDtoAsync, this mapper leaves ProjectName unset and needs no loaded
        /// Project.
        /// </summary>
        public static ReleaseDto CreateDtoFromEntity(ReleaseEntity entity)
        {
            return new ReleaseDto()
            {
                Description = entity.Description,
                DisplayName = entity.Label,
                ManifestPath = entity.ManifestAssetPath,
                ProjectId = entity.ProjectID,
                ReleaseId = entity.Id,
                RootPath = entity.AssetsRootPath,
                Version = entity.Version
            };
        }
        public async Task<List<ReleaseDto>> GetReleases(int projectID)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Viewer, _dbContext);
            // The mapper is applied in memory to each row, as in GetGameClientTokens.
            return await _dbContext.ProjectReleases
                .Where(x => x.ProjectID == projectID)
                .Select(x => CreateDtoFromEntity(x))
                .ToListAsync();
        }

        public async Task RemoveGameClientToken(int projectID, string token)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            // ExecuteDeleteAsync deletes in the database directly, without the change tracker. A
            // token that does not match removes nothing and raises no error.
            await _dbContext.GameClientTokens.Where(x => x.ProjectId == projectID && x.Token == token).ExecuteDeleteAsync();

            // Unlike creation, the removal is announced to the whole project group.
            await Clients.Groups(projectID.ToString()).GameClientTokenRemoved(projectID, token);
        }

        public async Task DeleteRelease(int projectID, int releaseID)
        {
            var role = await EnsureHasPermissionAsync(projectID, ProjectRole.Admin, _dbContext);

            // Works like token removal: a direct delete limited to the project, followed by a
            // group broadcast of the release ID.
            await _dbContext.ProjectReleases.Where(x => x.ProjectID == projectID && x.Id == releaseID).ExecuteDeleteAsync();

            await Clients.Groups(projectID.ToString()).ReleaseRemoved(projectID, releaseID);
        }

        #endregion

        public async Task<UserInfoDto> GetUser(int userId)
        {
            // The user is looked up by ID alone, and only the public profile fields are returned.
            var UserEntity = await _dbContext.Users.FindAsync(userId);
            if (UserEntity is null)
                throw new HubException("The requested user does not exist.");
            UserInfoDto ret = new UserInfoDto()
            {
                userId = UserEntity.UserId,
                bio = UserEntity.Bio,
                profilePictureUri = UserEntity.AvatarUri,
                username = UserEntity.Username
            };
            return ret;
        }
    }
}
