/*
 * Integration tests for ClientHub's story asset, game client token and release methods, run over
 * real hub connections against the shared ServerFixture. Each test builds its own project with an
 * owner and a Viewer member, so tests that share the "Server" collection do not see each other's
 * data. Broadcast listeners from ServerFixture.Next are created before the invocation that raises
 * the event. Every refusal is expected to reach the client as a HubException.
 */
using System.Text.Json;
using F4P4SignalIRLib;
using F4P4SignalIRLib.DTOs;
using F4P4SignalIRLib.Models.DTO;
using F4P4StoryLib.StoryLibExternal.Asset;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Storage;

namespace StorySyncServer.Tests
{
    /// <summary>ClientHub: story assets, game client tokens and releases.</summary>
    [Collection("Server")]
    public class AssetTests(ServerFixture server)
    {
        /// <summary>
        /// default(StoryAssetType) is 0, a value the enum does not name; it stands for a plain file
        /// here, and the paging test expects type 0 for cat.png.
        /// </summary>
        private const StoryAssetType File = default;

        /// <summary>
        /// Returns the new asset's id from the hub; the type defaults to the plain-file value 0.
        /// </summary>
        private static Task<int> Add(HubConnection hub, int projectId, string path, StoryAssetType type = File)
            => hub.InvokeAsync<int>("AddStoryAsset", projectId, new AssetCreationRequestDto { LogicalAssetPath = path, AssetType = type });

        /// <summary>An owner's project, and a viewer in its group.</summary>
        private async Task<(HubConnection Owner, HubConnection Viewer, int ProjectId)> Project(string name)
        {
            var (_, owner) = await server.User("owner");
            var project = await ServerFixture.CreateProject(owner, name);
            // The viewer joins as a member with the Viewer role, so it receives the project's
            // broadcasts, which the tests use to check that other members are told.
            var (_, viewer) = await server.Member(owner, project.ProjectId, ProjectRole.Viewer);
            return (owner, viewer, project.ProjectId);
        }

        [Fact]
        public async Task AssetsAreAddedUnderAnExistingCollectionOnly()
        {
            var (owner, viewer, projectId) = await Project("add");
            // The arguments arrive as (by, projectId, asset); the listener is set up before Add so
            // that the broadcast is caught.
            var added = ServerFixture.Next(viewer, "StoryAssetAdded", typeof(ProjectUserDto), typeof(int), typeof(AssetInformationDto));
            int images = await Add(owner, projectId, "/images", StoryAssetType.Collection);
            var args = await added;
            // The "by" member is the caller, carried with their role in the project.
            Assert.Equal(ProjectRole.Owner, ((ProjectUserDto)args[0]!).role);
            Assert.Equal((images, "/images"), (((AssetInformationDto)args[2]!).AssetId, ((AssetInformationDto)args[2]!).LogicalPath));
            // Accepted because /images now exists as a collection.
            await Add(owner, projectId, "/images/cat.png");

            // Four refusals in order: a duplicate path, a parent that does not exist, a parent
            // that is a file rather than a collection, and a Viewer who may not add.
            await Assert.ThrowsAsync<HubException>(() => Add(owner, projectId, "/images/cat.png"));
            await Assert.ThrowsAsync<HubException>(() => Add(owner, projectId, "/missing/dog.png"));
            await Assert.ThrowsAsync<HubException>(() => Add(owner, projectId, "/images/cat.png/x"));
            await Assert.ThrowsAsync<HubException>(() => Add(viewer, projectId, "/viewer.png"));
        }

        [Fact]
        public async Task DeletingACollectionTakesItsContentsAndTheirFiles()
        {
            var (owner, viewer, projectId) = await Project("delete");
            int images = await Add(owner, projectId, "/images", StoryAssetType.Collection);
            int cat = await Add(owner, projectId, "/images/cat.png");
            await Add(owner, projectId, "/kept.txt");
            // Add takes no file, so a real stored file is created and attached to cat.png by
            // writing FileURI straight into the database.
            string fileUri = Guid.NewGuid().ToString();
            var storage = server.Get<IFileStorageManager>();
            // Opening a write stream and disposing it creates the stored file with no content,
            // which is enough for CheckExistsAsync later.
            await (await storage.AsStreamForWrite(fileUri)).DisposeAsync();
            // A new scope is needed because AppDbContext is scoped; ExecuteUpdateAsync writes to
            // the table without going through change tracking.
            using (var scope = server.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<AppDbContext>().StoryAssets.Where(a => a.Id == cat).ExecuteUpdateAsync(a => a.SetProperty(x => x.FileURI, fileUri));

            var deleted = ServerFixture.Next(viewer, "StoryAssetDeleted", typeof(ProjectUserDto), typeof(int), typeof(AssetInformationDto));
            // Deleting the collection /images also removes /images/cat.png and that asset's stored
            // file; the first StoryAssetDeleted event the viewer gets names the collection.
            await owner.InvokeAsync("DeleteStoryAsset", projectId, images);
            Assert.Equal("/images", ((AssetInformationDto)(await deleted)[2]!).LogicalPath);
            Assert.False(await storage.CheckExistsAsync(fileUri));
            var left = await owner.InvokeAsync<List<AssetInformationDto>>("GetAssetsInPath", projectId, "/");
            // Only /kept.txt is left at the root, because both /images and cat.png are gone.
            Assert.Equal("/kept.txt", Assert.Single(left).LogicalPath);

            // Paged lists come back as raw JSON holding only id, logicalPath and type. With page
            // size 1, page 0 is the first asset, which the test treats as the root.
            var root = await owner.InvokeAsync<List<JsonElement>>("GetAssetsPaged", projectId, 0, 1);
            // The root cannot be deleted.
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("DeleteStoryAsset", projectId, root[0].GetProperty("id").GetInt32()));
            // cat.png went with its collection, so deleting it a second time is refused.
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("DeleteStoryAsset", projectId, cat));
        }

        [Fact]
        public async Task AssetsAreBrowsedByPathFilterAndPage()
        {
            var (owner, viewer, projectId) = await Project("browse");
            await Add(owner, projectId, "/images", StoryAssetType.Collection);
            int cat = await Add(owner, projectId, "/images/cat.png");
            await Add(owner, projectId, "/images/dog.png");

            // Returns the collection's children but not the collection itself; the result is
            // sorted before comparing because its order is not pinned.
            var inImages = await viewer.InvokeAsync<List<AssetInformationDto>>("GetAssetsInPath", projectId, "/images");
            Assert.Equal(["/images/cat.png", "/images/dog.png"], inImages.Select(a => a.LogicalPath).Order());
            // Listing inside a file, rather than a collection, is refused.
            await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync<List<AssetInformationDto>>("GetAssetsInPath", projectId, "/images/cat.png"));

            // The filter "dog" matches /images/dog.png and not /images/cat.png.
            var found = await viewer.InvokeAsync<List<AssetInformationDto>>("GetAssetsInPathFilterBy", projectId, "/images", "dog");
            Assert.Equal("/images/dog.png", Assert.Single(found).LogicalPath);

            // With page size 1, page 2 is the third asset: the root, then /images, then
            // /images/cat.png.
            var page = await viewer.InvokeAsync<List<JsonElement>>("GetAssetsPaged", projectId, 2, 1);
            var second = Assert.Single(page);
            Assert.Equal((cat, "/images/cat.png", 0), (second.GetProperty("id").GetInt32(), second.GetProperty("logicalPath").GetString(), second.GetProperty("type").GetInt32()));

            var info = await viewer.InvokeAsync<AssetInformationDto>("GetAssetInfoDto", projectId, cat);
            Assert.Equal((projectId, "/images/cat.png"), (info.ProjectId, info.LogicalPath));
            // An id that does not exist, such as -1, is refused rather than returning null.
            await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync<AssetInformationDto>("GetAssetInfoDto", projectId, -1));
        }

        [Fact]
        public async Task AdminsCreateListAndRemoveGameClientTokens()
        {
            var (owner, viewer, projectId) = await Project("tokens");
            var created = ServerFixture.Next(owner, "GameClientTokenCreated", typeof(int), typeof(GameClientTokenDto));
            // The viewer listens as well, so that the check near the end can show that token
            // events reach admins only.
            var viewerSees = ServerFixture.Next(viewer, "GameClientTokenCreated", typeof(int), typeof(GameClientTokenDto));
            await owner.InvokeAsync("CreateGameClientToken", projectId, new GameClientTokenCreationRequestDto { Label = "tester", ExpiresIn = TimeSpan.FromDays(1) });
            var token = (GameClientTokenDto)(await created)[1]!;
            Assert.Equal(256, token.Token.Length);
            // A one-day span gives an expiry about 24 hours out; comparing with 23 hours leaves
            // room for time that passes during the test.
            Assert.True(token.ExpiryTime > DateTime.UtcNow.AddHours(23));

            var listed = Assert.Single(await owner.InvokeAsync<List<GameClientTokenDto>>("GetGameClientTokens", projectId));
            // The value was read back from SQLite, and Kind is Utc only because of AppDbContext's
            // DateTime converter.
            Assert.Equal((token.Token, "tester", DateTimeKind.Utc), (listed.Token, listed.Label, listed.ExpiryTime.Kind));

            // A Viewer may neither list nor remove tokens.
            await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync<List<GameClientTokenDto>>("GetGameClientTokens", projectId));
            await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync("RemoveGameClientToken", projectId, token.Token));

            var removed = ServerFixture.Next(viewer, "GameClientTokenRemoved", typeof(int), typeof(string));
            await owner.InvokeAsync("RemoveGameClientToken", projectId, token.Token);
            Assert.Equal(token.Token, (await removed)[1]);
            // The viewer never got the creation event; the removal, however, is broadcast to it.
            Assert.False(viewerSees.IsCompleted);
            Assert.Empty(await owner.InvokeAsync<List<GameClientTokenDto>>("GetGameClientTokens", projectId));
        }

        [Fact]
        public async Task ReleasesNeedTheirRootAndManifestAndAreListedAndDeleted()
        {
            var (owner, viewer, projectId) = await Project("release");
            var request = new CreateReleaseRequestDto { DisplayName = "First", AssetsRootPath = "/build", ManifestPath = "/build/manifest.json", ReleaseVersion = "1.0", Description = "first release" };
            // Refused because /build does not exist yet.
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("CreateRelease", projectId, request));
            await Add(owner, projectId, "/build", StoryAssetType.Collection);
            // Refused again because /build exists but /build/manifest.json does not.
            await Assert.ThrowsAsync<HubException>(() => owner.InvokeAsync("CreateRelease", projectId, request));
            await Add(owner, projectId, "/build/manifest.json");

            var added = ServerFixture.Next(owner, "ProjectReleaseAddedOrUpdated", typeof(int), typeof(ReleaseDto));
            await owner.InvokeAsync("CreateRelease", projectId, request);
            var release = (ReleaseDto)(await added)[1]!;
            // "release" is the name given to this test's project.
            Assert.Equal(("First", "release", "/build/manifest.json"), (release.DisplayName, release.ProjectName, release.ManifestPath));
            await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync("CreateRelease", projectId, request));

            var listed = Assert.Single(await viewer.InvokeAsync<List<ReleaseDto>>("GetReleases", projectId));
            // RootPath and Version carry the request's AssetsRootPath and ReleaseVersion.
            Assert.Equal((release.ReleaseId, "1.0", "/build"), (listed.ReleaseId, listed.Version, listed.RootPath));

            var removed = ServerFixture.Next(viewer, "ReleaseRemoved", typeof(int), typeof(int));
            await owner.InvokeAsync("DeleteRelease", projectId, release.ReleaseId);
            // The event arguments are (projectId, releaseId).
            Assert.Equal(release.ReleaseId, (await removed)[1]);
            Assert.Empty(await viewer.InvokeAsync<List<ReleaseDto>>("GetReleases", projectId));
        }
    }
}
