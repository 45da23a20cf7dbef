/*
 * A generic SignalR hub base that ties each connection to the authenticated user's numeric ID,
 * which it reads from the NameIdentifier claim and caches per hub instance. On connect it refuses
 * callers without a valid ID. It then adds the connection to one group per project the user
 * belongs to, named by the project ID as a string, and records the connection in the connection
 * mapper. On disconnect it drops that mapping. Derived hubs use the protected helpers to check
 * project roles against the ProjectUsers table, add connections to project groups and build a
 * ProjectDto for a project the caller can see.
 */
using F4P4SignalIRLib;
using F4P4SignalIRLib.Entities;
using F4P4SignalIRLib.Models.DTO;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NetVips;
using StorySyncServer.Managers;

namespace StorySyncServer.Hubs
{
    //Include this in any hub to include it's related methods.
    public class UserHubBase<T>(AppDbContext dbContext, ILogger logger, HubConnectionMapper<int> ConMap) : Hub<T> where T : class
    {
        protected readonly ILogger _logger = logger;
        protected readonly AppDbContext _dbContext = dbContext;
        /// <summary>
        /// -1 marks "not read yet" and is also the value returned for a caller with no ID claim.
        /// </summary>
        private int _userIdCache = -1;
        /// <summary>
        /// Maps a user ID to that user's open connection IDs, so one user can hold several
        /// connections at once.
        /// </summary>
        protected readonly HubConnectionMapper<int> _connectionMapper = ConMap;

        private protected int GetUserID()
        {
            if (_userIdCache == -1)
            {
                // A missing claim becomes "-1", so the cache stays unset and the claim is read
                // again on the next call. A non-numeric claim makes int.Parse throw a
                // FormatException.
                _userIdCache = int.Parse(Context.User!.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "-1");
            }

            // fallback for unauthenticated users
            return _userIdCache;
        }

        private protected async Task<UserEntity?> GetUser()
        {
            // FindAsync looks up by primary key and yields null when no user row has this ID.
            return await _dbContext.Users.FindAsync(GetUserID());
        }

        private protected async Task<ProjectUserEntity> GetProjectUserForUser(int projectID)
        {
            // FirstAsync throws an InvalidOperationException when the caller has no membership row
            // in this project, instead of returning null.
            ProjectUserEntity projectUser = await _dbContext.ProjectUsers.Where(pu => pu.ProjectId == projectID && pu.UserId == GetUserID()).FirstAsync();
            return projectUser;
        }

        protected async Task<ProjectRole> EnsureHasPermissionAsync(int projectID, ProjectRole minimumRole, AppDbContext dbContext)
        {
            int callerID = GetUserID();
            ProjectUserEntity? caller = await _dbContext.ProjectUsers.FirstOrDefaultAsync(pu => pu.ProjectId == projectID && pu.UserId == callerID);

            // Roles compare by their enum values. With minimumRole Guest, any member whose role
            // value is at least Guest's passes. A non-member and a member below the minimum get
            // the same message.
            if (caller == null || caller.Role < minimumRole)
                throw new HubException("You do not have permission to perform this action.");
            return caller.Role;
        }


        //Automatically add user to every group that user has acess to when conneting
        public override async Task OnConnectedAsync()
        {
            int userId = GetUserID();


            // The check runs before any group or mapper change, so a refused connection leaves no
            // state behind.
            if (userId < 0) throw new UnauthorizedAccessException("Authenticate yourself.");

            List<int> userProjects = await _dbContext.ProjectUsers
                .Where(pu => pu.UserId == userId)
                .Select(pu => pu.ProjectId)
                .ToListAsync();

            foreach (int projectId in userProjects)
            {
                // Project 42 becomes group "42". The join helpers below use the same naming, so
                // messages sent to that group reach every connection added here.
                await Groups.AddToGroupAsync(Context.ConnectionId, projectId.ToString());
            }

            // Add user connection to mapper
            _connectionMapper.Add(userId, Context.ConnectionId);

            await base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            int userID = GetUserID();

            // Only positive IDs are looked up in the mapper for removal.
            if (userID > 0)
            {
                // Remove user connection from mapper
                _connectionMapper.Remove(userID, Context.ConnectionId);
            }

            return base.OnDisconnectedAsync(exception);
        }

        protected async Task JoinUserToProjectGroup(int UserId, int projectID)
        {
            // This checks the target user's membership, not the caller's, so any hub method
            // calling this decides who may add whom.
            bool callerExists = _dbContext.ProjectUsers.Any(pu => pu.ProjectId == projectID && pu.UserId == UserId);
            // Every mapped connection of the target user joins the group. A member with none open
            // joins on their next connect.
            if (callerExists)
                foreach (string connectionId in _connectionMapper.GetConnections(UserId))
                    await Groups.AddToGroupAsync(connectionId, projectID.ToString());
            else
            {
                throw new HubException("You do not have permission to perform this action.");
            }
        }

        protected async Task JoinProjectGroup(int projectID)
        {
            int callerID = GetUserID();
            // Only the caller's current connection joins. Other open connections of the same user
            // are not touched.
            bool callerExists = _dbContext.ProjectUsers.Any(pu => pu.ProjectId == projectID && pu.UserId == callerID);
            if (callerExists)
                await Groups.AddToGroupAsync(Context.ConnectionId, projectID.ToString());
            else
            {
                throw new HubException("You do not have permission to perform this action.");
            }
        }

        protected async Task<ProjectDto> GetProjectDtoFromDb(int projectID)
        {
            int userId = GetUserID();
            // Non-members fail here before the project query runs. The returned role becomes
            // MyRole in the result.
            ProjectRole UserRole = await EnsureHasPermissionAsync(projectID, ProjectRole.Guest, _dbContext);

            // FirstAsync throws if no project has this ID.
            ProjectDto projectDto = await _dbContext.Projects.Where(p => p.ProjectId == projectID)
                .Include(p => p.ProjectUsers)
                .ThenInclude(pu => pu.User)
                .Select(p => new ProjectDto
                {
                    ProjectId = p.ProjectId,
                    ProjectName = p.Name,
                    Description = p.Description,
                    CreatedDate = p.CreatedDate,
                    JoinedDate = p.ProjectUsers.First(pu => pu.UserId == userId).JoinedDate,
                    ProjectUsers = p.ProjectUsers
                                    .Select(pu => new ProjectUserDto
                                    {
                                        user = new UserInfoDto
                                        {
                                            bio = pu.User.Bio,
                                            userId = pu.User.UserId,
                                            username = pu.User.Username,
                                            profilePictureUri = pu.User.AvatarUri,
                                        },
                                        role = pu.Role,
                                        joinedDate = pu.JoinedDate,
                                        projectId = pu.ProjectId,
                                    })
                                    .ToList(),

                    MembershipRequests = p.MembershipRequests.Select(mr => new MembershipRequestDto
                    {
                        RequesterUserID = mr.RequestedByUserID,
                        RequesterUser = new UserInfoDto
                        {
                            bio = mr.RequestedByUser.Bio,
                            userId = mr.RequestedByUser.UserId,
                            username = mr.RequestedByUser.Username,
                            profilePictureUri = mr.RequestedByUser.AvatarUri,
                        },
                        RequestID = mr.RequestID,
                        ProjectID = mr.RequestProjectID,
                        RequestDescription = mr.RequestDescription,
                        RequestedDate = mr.RequestedDate,
                        RequestedRole = mr.RequestedRole,
                        Status = mr.Status,
                        StatusMessage = mr.StatusMessage,
                    }).ToList(),
                    MembersCount = p.ProjectUsers.Count,
                    MyRole = UserRole,
                })
                .FirstAsync();

            return projectDto;
        }
    }
}
