/*
 * Tests the game client path from start to end. A project owner creates a game client token over
 * ClientHub. The game posts it to /Game/SignIn and receives a JWT, which then authenticates
 * /Game/ValidateLogin and /hubs/game. The tests check that GameClientManager tracks each hub
 * connection under the client's GUID and that IsOnline turns false only when the last connection
 * closes. They also check that expired, unknown or unregistered credentials are refused.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using F4P4SignalIRLib.DTOs;
using F4P4SignalIRLib.Entities;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;

namespace StorySyncServer.Tests
{
    [Collection("Server")]
    public class GameTests(ServerFixture server)
    {
        /// <summary>
        /// The body is the token serialized as a JSON string.
        /// </summary>
        private async Task<HttpResponseMessage> SignIn(string gameClientToken)
            => await server.Http().PostAsJsonAsync("/Game/SignIn", gameClientToken);

        private async Task<string> ProjectGameClientToken()
        {
            var (_, owner) = await server.User("gameowner");
            var project = await ServerFixture.CreateProject(owner, "game");
            // The token is read from the creation broadcast, so the listener is set up before
            // CreateGameClientToken.
            var created = ServerFixture.Next(owner, "GameClientTokenCreated", typeof(int), typeof(GameClientTokenDto));
            await owner.InvokeAsync("CreateGameClientToken", project.ProjectId, new GameClientTokenCreationRequestDto { Label = "build", ExpiresIn = TimeSpan.FromHours(1) });
            return ((GameClientTokenDto)(await created)[1]!).Token;
        }

        [Fact]
        public async Task GameClientSignsInValidatesAndIsOnlineWhileAnyConnectionIsOpen()
        {
            var response = await SignIn(await ProjectGameClientToken());
            response.EnsureSuccessStatusCode();
            string token = await response.Content.ReadAsStringAsync();

            // The JWT from sign-in is accepted, and a request without one gets 401.
            Assert.Equal(HttpStatusCode.OK, (await server.Http(token).GetAsync("/Game/ValidateLogin")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http().GetAsync("/Game/ValidateLogin")).StatusCode);

            // TokenIssuer puts the registered client's GUID in the NameIdentifier claim, which is
            // where it is read back from.
            string guid = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier).Value;
            var clients = server.Get<GameClientManager>();
            var hub = await server.Connect("/hubs/game", token);
            var other = await server.Connect("/hubs/game", token);
            // Connections are recorded on the server side, so the count is polled rather than read
            // once.
            Assert.True(await ServerFixture.Eventually(() => clients.HubConnections.GetConnections(guid).Count() == 2));
            await other.DisposeAsync();
            Assert.True(await ServerFixture.Eventually(() => clients.HubConnections.GetConnections(guid).Count() == 1));
            // One connection still open keeps the client online.
            Assert.True(clients.GetClient(guid).IsOnline);

            await hub.DisposeAsync();
            Assert.True(await ServerFixture.Eventually(() => !clients.GetClient(guid).IsOnline));
            // Once the last connection closes, the mapper drops the GUID's entry, so the list
            // comes back empty.
            Assert.Empty(clients.HubConnections.GetConnections(guid));
        }

        [Fact]
        public async Task SignInRefusesExpiredAndUnknownTokens()
        {
            using (var scope = server.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Inserted directly with an expiry one minute in the past, so the token exists but
                // has expired.
                db.GameClientTokens.Add(new GameClientTokenEntity { Token = "expired-token", ExpiryTime = DateTime.UtcNow.AddMinutes(-1), CreatedTime = DateTime.UtcNow.AddHours(-1) });
                await db.SaveChangesAsync();
            }
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn("expired-token")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn("no-such-token")).StatusCode);
        }

        [Fact]
        public async Task GameHubRefusesAClientTheServerDoesNotKnow()
        {
            // The JWT is signed correctly, but its GUID was never registered with
            // GameClientManager; the hub closes the connection, and the close error carries
            // "Authenticate again.".
            var hub = await server.Connect("/hubs/game", server.Get<TokenIssuer>().Issue(Guid.NewGuid().ToString()));
            var closed = new TaskCompletionSource<Exception?>();
            hub.Closed += error => { closed.TrySetResult(error); return Task.CompletedTask; };
            // The ten-second bound makes the test fail rather than hang if the connection is never
            // closed.
            var error = await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("Authenticate again.", error!.Message);
        }
    }
}
