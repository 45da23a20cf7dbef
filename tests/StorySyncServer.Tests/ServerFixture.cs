/*
 * Starts the real program in memory, with its database file and storage root pointed at a new
 * temporary folder, and gives tests helpers that build on each other. SignIn writes a user row and
 * issues a token for it, Connect opens a long-polling hub connection with that token, and User
 * does both. CreateProject, Request and Member drive hub calls and wait for the server's callbacks
 * before returning their results. All test classes in the "Server" collection share one instance,
 * and thus one server and database, and the folder is deleted when it is disposed.
 */
using System.Net.Http.Headers;
using F4P4SignalIRLib;
using F4P4SignalIRLib.Entities;
using F4P4SignalIRLib.Models.DTO;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;

namespace StorySyncServer.Tests
{
    /// <summary>
    /// The real Program on a database file and storage folder of its own.
    /// </summary>
    public class ServerFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Created once per fixture, so every test in the collection writes under the same folder.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("storysync-tests").FullName;

        protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
        {
            // Both the database file and the storage root sit under Folder, which lets storage
            // tests look at the files directly.
            builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Join(Folder, "test.db")}");
            builder.UseSetting("InServerStorage:RootFolder", Path.Join(Folder, "Storage"));
        }

        /// <summary>
        /// A black three-band image with 90 added to every pixel, encoded as PNG.
        /// </summary>
        public static byte[] Png(int width, int height) => (NetVips.Image.Black(width, height, bands: 3) + 90).WriteToBuffer(".png");

        public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

        /// <summary>What the sign-in stand-in does: a user row, and a token for its id.</summary>
        public (int Id, string Token) SignIn(string name)
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Six hex characters from a Guid keep repeated names such as "owner" distinct across
            // tests.
            var user = new UserEntity { Username = name + Guid.NewGuid().ToString("N")[..6] };
            db.Users.Add(user);
            db.SaveChanges();
            // The token's subject is the user id as a string.
            return (user.UserId, Get<TokenIssuer>().Issue(user.UserId.ToString()));
        }

        public HttpClient Http(string? token = null)
        {
            var client = CreateClient();
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        public async Task<HubConnection> Connect(string hub, string? token)
        {
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(Server.BaseAddress, hub), options =>
                {
                    // Requests go through the in-memory test server's handler; long polling needs
                    // nothing beyond that HTTP handler.
                    options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                    options.Transports = HttpTransportType.LongPolling;
                    // A null token means the connection is attempted anonymously.
                    options.AccessTokenProvider = () => Task.FromResult(token);
                })
                .Build();
            await connection.StartAsync();
            return connection;
        }

        /// <summary>The arguments of the next call of a client method.</summary>
        public static Task<object?[]> Next(HubConnection connection, string method, params Type[] types)
        {
            // Continuations run asynchronously so the awaiting test does not run inline inside the
            // connection's receive callback.
            var received = new TaskCompletionSource<object?[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            IDisposable? subscription = null;
            // The handler disposes its own registration after the first message, so the next
            // message of the same name goes to a later Next call.
            subscription = connection.On(method, types, (args, _) =>
            {
                received.TrySetResult(args);
                subscription?.Dispose();
                return Task.CompletedTask;
            }, received);
            // The task fails with a TimeoutException if no call arrives within ten seconds.
            return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        /// <summary>Waits up to five seconds for what the server does after a call has returned.</summary>
        public static async Task<bool> Eventually(Func<bool> condition)
        {
            // Up to 50 checks 100 ms apart, about five seconds, and then one final check whose
            // result is returned.
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(100);
            return condition();
        }

        /// <summary>A signed-in user's connection to ClientHub.</summary>
        public async Task<(int Id, HubConnection Hub)> User(string name)
        {
            var (id, token) = SignIn(name);
            return (id, await Connect("/hubs/client", token));
        }

        public static async Task<ProjectDto> CreateProject(HubConnection owner, string name)
        {
            // Listening for JoinedProject starts before the create call, and the project is taken
            // from that callback.
            var joined = Next(owner, "JoinedProject", typeof(ProjectDto));
            await owner.InvokeAsync("CreateProject", name, "about " + name);
            return (ProjectDto)(await joined)[0]!;
        }

        public static async Task<MembershipRequestDto> Request(HubConnection requester, int requesterId, int projectId, ProjectRole role)
        {
            // The pending-request notification carries the RequestID that approval needs later.
            var mine = ServerFixture.Next(requester, "MyJoinRequestUpdated", typeof(MembershipRequestDto));
            await requester.InvokeAsync("RequestToJoinProject", new MembershipRequestDto { ProjectID = projectId, RequesterUserID = requesterId, RequestedRole = role, RequestDescription = "let me in" });
            return (MembershipRequestDto)(await mine)[0]!;
        }

        /// <summary>A new user who joined the project with this role through a request the owner approved.</summary>
        public async Task<(int Id, HubConnection Hub)> Member(HubConnection owner, int projectId, ProjectRole role)
        {
            var member = await User("member");
            var request = await Request(member.Hub, member.Id, projectId, role);
            // Listening starts before approval so the member's JoinedProject callback cannot be
            // missed.
            var joined = ServerFixture.Next(member.Hub, "JoinedProject", typeof(ProjectDto));
            await owner.InvokeAsync("ApproveJoinRequest", request.RequestID);
            await joined;
            return member;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // If files are still open, the folder is left in place rather than failing disposal.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every class marked with the "Server" collection shares this one fixture, and xUnit does not
    /// run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
