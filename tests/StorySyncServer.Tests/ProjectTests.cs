/*
 * Tests the client hub's project features end to end against the shared running server: creating
 * projects, reading them as members or strangers, renaming, join requests with their approval or
 * rejection, role changes and profile fields. Each test signs in its own users through
 * ServerFixture rather than reusing another test's. A server push is awaited by calling
 * ServerFixture.Next before the hub call that triggers it, so the message cannot arrive before
 * anyone listens. Refusals are checked as HubException, and where the message matters, by a
 * substring of it.
 */
using F4P4SignalIRLib;
using F4P4SignalIRLib.Models.DTO;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace StorySyncServer.Tests
{
    /// <summary>ClientHub: projects, membership and profile.</summary>
    [Collection("Server")]
    public class ProjectTests(ServerFixture server)
    {
        /// <summary>
        /// Awaits the call, requires a HubException, and checks that its message contains the
        /// fragment, so a refusal for an unrelated reason fails the test instead of passing it.
        /// </summary>
        private static async Task Refused(Task call, string message)
            => Assert.Contains(message, (await Assert.ThrowsAsync<HubException>(() => call)).Message);

        [Fact]
        public async Task ConnectingJoinsTheUsersProjectGroupsAndAnonymousIsRefused()
        {
            // The token is kept so that two connections can belong to the same user.
            var (id, token) = server.SignIn("owner");
            var first = await server.Connect("/hubs/client", token);
            // The project exists before the second connection opens, so only joining groups at
            // connect time can put that connection in the project's group.
            var project = await ServerFixture.CreateProject(first, "groups");

            var second = await server.Connect("/hubs/client", token);
            await second.InvokeAsync<int>("GetUserID"); // returns once OnConnectedAsync has run
            // Subscribed before the rename so the broadcast cannot be missed; receiving it proves
            // the second connection is in the group, as it never calls JoinProjectGroup.
            var update = ServerFixture.Next(second, "ReceiveProjectUpdates", typeof(ProjectDto));
            await first.InvokeAsync("UpdateProject", project.ProjectId, "renamed", "new text");
            Assert.Equal("renamed", ((ProjectDto)(await update)[0]!).ProjectName);

            // With no token the connection attempt fails at the HTTP level before any hub call.
            await Assert.ThrowsAsync<HttpRequestException>(() => server.Connect("/hubs/client", null));
        }

        [Fact]
        public async Task CreateProjectMakesTheOwnerAndRootAndRefusesEmptyOrDuplicateNames()
        {
            var (id, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, "story");

            Assert.Equal(ProjectRole.Owner, project.MyRole);
            // The join date comes back marked as UTC after travelling through the hub.
            Assert.Equal(DateTimeKind.Utc, project.JoinedDate.Kind);
            // The creator is the only member of a new project.
            Assert.Equal(id, Assert.Single(project.ProjectUsers).user.userId);
            // Assets are read as raw JSON; a new project holds exactly one asset, the root, whose
            // logical path is "/".
            var root = Assert.Single(await owner.InvokeAsync<List<System.Text.Json.JsonElement>>("GetAssetsPaged", project.ProjectId, 0, 10));
            Assert.Equal("/", root.GetProperty("logicalPath").GetString());

            // A whitespace-only name is refused, and so is a second project named "story" by the
            // same owner.
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("CreateProject", " ", null));
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("CreateProject", "story", null));
        }

        [Fact]
        public async Task MembersReadProjectsAndNonMembersAreRefused()
        {
            var (ownerId, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, "read");
            // The viewer joins through a request the owner approves, which is why the project
            // later shows two members and one approved request.
            var (viewerId, viewer) = await server.Member(owner, project.ProjectId, ProjectRole.Viewer);

            var all = await viewer.InvokeAsync<List<ProjectDto>>("GetAllProjects");
            Assert.Equal(ProjectRole.Viewer, Assert.Single(all).MyRole);
            var read = await viewer.InvokeAsync<ProjectDto>("GetProject", project.ProjectId);
            Assert.Equal(2, read.MembersCount);
            Assert.Equal(ProjectMembershipRequestStatus.Approved, Assert.Single(read.MembershipRequests).Status);
            await viewer.InvokeAsync("JoinProjectGroup", project.ProjectId);
            var ownerDto = await viewer.InvokeAsync<ProjectUserDto>("GetProjectUserDto", project.ProjectId, ownerId);
            Assert.Equal(ProjectRole.Owner, ownerDto.role);

            var (_, stranger) = await server.User("stranger");
            // A user with no projects gets an empty list, not an error.
            Assert.Empty(await stranger.InvokeAsync<List<ProjectDto>>("GetAllProjects"));
            await Refused(stranger.InvokeAsync<ProjectDto>("GetProject", project.ProjectId), "permission");
            await Refused(stranger.InvokeAsync("JoinProjectGroup", project.ProjectId), "permission");
            // Only the exception type is checked here, not its message.
            await Assert.ThrowsAsync<HubException>(() => stranger.InvokeAsync<ProjectUserDto>("GetProjectUserDto", project.ProjectId, ownerId));
        }

        [Fact]
        public async Task UpdateProjectNeedsAdminAndReachesTheGroup()
        {
            var (_, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, "update");
            var (_, viewer) = await server.Member(owner, project.ProjectId, ProjectRole.Viewer);

            // Subscribed on the viewer before the owner renames, so the group broadcast reaches
            // this listener.
            var update = ServerFixture.Next(viewer, "ReceiveProjectUpdates", typeof(ProjectDto));
            await owner.InvokeAsync("UpdateProject", project.ProjectId, "updated", "described");
            var dto = (ProjectDto)(await update)[0]!;
            Assert.Equal(("updated", "described"), (dto.ProjectName, dto.Description));

            // The viewer received the broadcast but may not rename the project.
            await Refused(viewer.InvokeAsync("UpdateProject", project.ProjectId, "mine", null), "permission");
        }

        [Fact]
        public async Task JoinRequestsAreApprovedOrRejectedWithTheirCallbacks()
        {
            var (_, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, "join");
            var (requesterId, requester) = await server.User("requester");

            // The owner is in the project group and so sees the new request while it is still
            // pending.
            var groupSees = ServerFixture.Next(owner, "ReceiveOrUpdateProjectJoinRequest", typeof(MembershipRequestDto));
            var request = await ServerFixture.Request(requester, requesterId, project.ProjectId, ProjectRole.Editor);
            Assert.Equal(ProjectMembershipRequestStatus.Pending, ((MembershipRequestDto)(await groupSees)[0]!).Status);
            // A second request while one is pending is refused whatever role it asks for.
            await Refused(ServerFixture.Request(requester, requesterId, project.ProjectId, ProjectRole.Viewer), "another request");
            // Asking for the Owner role is refused outright.
            await Refused(ServerFixture.Request(requester, requesterId, project.ProjectId, ProjectRole.Owner), "not allowed");

            // All three listeners are registered before approval, since the approval call sends
            // each of these callbacks.
            var approved = ServerFixture.Next(requester, "MyJoinRequestUpdated", typeof(MembershipRequestDto));
            var newUser = ServerFixture.Next(owner, "ReceiveNewUserJoinedProject", typeof(int), typeof(ProjectUserDto));
            var joined = ServerFixture.Next(requester, "JoinedProject", typeof(ProjectDto));
            // Taken before approval, so the join date must come from the approval rather than from
            // the earlier request.
            DateTime beforeApproval = DateTime.UtcNow;
            await owner.InvokeAsync("ApproveJoinRequest", request.RequestID);
            Assert.Equal(ProjectMembershipRequestStatus.Approved, ((MembershipRequestDto)(await approved)[0]!).Status);
            Assert.Equal(requesterId, ((ProjectUserDto)(await newUser)[1]!).user.userId);
            var joinedDto = (ProjectDto)(await joined)[0]!;
            Assert.Equal(ProjectRole.Editor, joinedDto.MyRole);
            Assert.True(joinedDto.JoinedDate >= beforeApproval);

            // The requester's connection opened before approval and never called JoinProjectGroup,
            // so this broadcast shows approval added it to the group.
            var broadcast = ServerFixture.Next(requester, "ReceiveProjectUpdates", typeof(ProjectDto));
            await owner.InvokeAsync("UpdateProject", project.ProjectId, "join", "after approval");
            await broadcast;

            var (rejectedId, rejected) = await server.User("rejected");
            var second = await ServerFixture.Request(rejected, rejectedId, project.ProjectId, ProjectRole.Viewer);
            // Registered only after Request has consumed the pending notification, so it catches
            // the rejection rather than that earlier message.
            var rejection = ServerFixture.Next(rejected, "MyJoinRequestUpdated", typeof(MembershipRequestDto));
            await owner.InvokeAsync("RejectJoinRequest", second.RequestID, "full");
            var rejectedDto = (MembershipRequestDto)(await rejection)[0]!;
            Assert.Equal((ProjectMembershipRequestStatus.Rejected, "full"), (rejectedDto.Status, rejectedDto.StatusMessage));
            // A rejected requester gains no access to the project.
            await Refused(rejected.InvokeAsync<ProjectDto>("GetProject", project.ProjectId), "permission");
        }

        [Fact]
        public async Task AdminsCannotApproveOrAssignAdminRoles()
        {
            var (ownerId, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, "roles");
            var (_, admin) = await server.Member(owner, project.ProjectId, ProjectRole.Admin);
            var (editorId, editor) = await server.Member(owner, project.ProjectId, ProjectRole.Editor);

            var (wantsAdminId, wantsAdmin) = await server.User("wantsadmin");
            var request = await ServerFixture.Request(wantsAdmin, wantsAdminId, project.ProjectId, ProjectRole.Admin);
            // An admin can neither approve nor reject a request for the Admin role.
            await Assert.ThrowsAsync<HubException>(() => admin.InvokeAsync("ApproveJoinRequest", request.RequestID));
            await Assert.ThrowsAsync<HubException>(() => admin.InvokeAsync("RejectJoinRequest", request.RequestID, "no"));

            // An admin cannot promote to Owner or change the owner's role, and an editor cannot
            // change roles, not even its own.
            await Refused(admin.InvokeAsync("UpdateMemberRole", project.ProjectId, editorId, ProjectRole.Owner), "permission");
            await Refused(admin.InvokeAsync("UpdateMemberRole", project.ProjectId, ownerId, ProjectRole.Viewer), "permission");
            await Refused(editor.InvokeAsync("UpdateMemberRole", project.ProjectId, editorId, ProjectRole.Admin), "permission");
            // An admin may raise an editor to Admin, as the owner's read-back confirms.
            await admin.InvokeAsync("UpdateMemberRole", project.ProjectId, editorId, ProjectRole.Admin);
            Assert.Equal(ProjectRole.Admin, (await owner.InvokeAsync<ProjectUserDto>("GetProjectUserDto", project.ProjectId, editorId)).role);
            // The user with a pending request is not a member, so changing its role fails with
            // "does not exist".
            await Refused(owner.InvokeAsync("UpdateMemberRole", project.ProjectId, wantsAdminId, ProjectRole.Viewer), "does not exist");
        }

        [Fact]
        public async Task UsersReadAndSetTheirProfile()
        {
            var (id, user) = await server.User("profile");
            Assert.Equal(id, await user.InvokeAsync<int>("GetUserID"));
            string name = await user.InvokeAsync<string>("GetUsername");
            // SignIn appends a random suffix to the name, so only the prefix is known.
            Assert.StartsWith("profile", name);

            Assert.True(await user.InvokeAsync<bool>("SetBio", "writes stories"));
            Assert.Equal("writes stories", await user.InvokeAsync<string?>("GetBio"));
            var me = await user.InvokeAsync<UserInfoDto>("GetCurrentUserInfo");
            Assert.Equal((id, name, "writes stories"), (me.userId, me.username, me.bio));

            var (_, other) = await server.User("other");
            Assert.Equal(name, (await other.InvokeAsync<UserInfoDto>("GetUser", id)).username);
            // A negative id matches no user.
            await Refused(other.InvokeAsync<UserInfoDto>("GetUser", -5), "does not exist");
        }
    }
}
