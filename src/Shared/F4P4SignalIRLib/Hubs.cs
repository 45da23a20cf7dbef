/*
 * Contracts shared by the server and its clients: role and request-status enums, and the typed
 * SignalR client interfaces whose method names are the events the server raises. ISignalIRClient
 * joins the project and asset events, and the server and game interfaces declare no members.
 */
using F4P4SignalIRLib.DTOs;
using F4P4SignalIRLib.Models.DTO;

namespace F4P4SignalIRLib
{
    /// <summary>
    /// Ordered: a higher value carries more rights.
    /// </summary>
    public enum ProjectRole
    {
        /// <summary>
        /// Blocked is 0, the lowest value, so a check of the form role &gt;= Viewer leaves it out.
        /// </summary>
        Blocked,
        Guest,
        Viewer,
        Editor,
        Admin,
        Owner,
    }

    public enum ProjectMembershipRequestStatus
    {
        Pending,
        Approved,
        Rejected,
    }

    /// <summary>
    /// Method names are event names on the wire; the tests listen by these strings, such as
    /// "GameClientTokenCreated", so renaming a method changes what clients must subscribe to.
    /// </summary>
    public interface ISignalIRProjectClient
    {
        Task JoinedProject(ProjectDto project);
        Task ReceiveProjectUpdates(ProjectDto project);
        Task MyJoinRequestUpdated(MembershipRequestDto request);
        Task ReceiveOrUpdateProjectJoinRequest(MembershipRequestDto request);
        Task ReceiveNewUserJoinedProject(int projectID, ProjectUserDto projectUser);
        Task GameClientTokenCreated(int projectID, GameClientTokenDto token);
        Task GameClientTokenRemoved(int projectID, string token);
        Task ProjectReleaseAddedOrUpdated(int projectID, ReleaseDto release);
        Task ReleaseRemoved(int projectID, int releaseID);
    }

    public interface ISignalIRStoryAssetClient
    {
        Task StoryAssetAdded(ProjectUserDto by, int projectID, AssetInformationDto asset);
        Task StoryAssetDeleted(ProjectUserDto by, int projectID, AssetInformationDto asset);
    }

    public interface ISignalIRClient : ISignalIRProjectClient, ISignalIRStoryAssetClient
    {
    }

    public interface ISignalIRServer
    {
    }

    public interface ISignalIRGameClient
    {
    }

    public interface ISignalIRGameServer
    {
    }
}
