/*
 * Checks that the public ping and status endpoints answer a client with no token.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace StorySyncServer.Tests
{
    [Collection("Server")]
    public class PublicApiTests(ServerFixture server)
    {
        [Fact]
        public async Task PingAndStatusAnswerAnonymousCallers()
        {
            var http = server.Http();
            Assert.Equal("Pong", await http.GetStringAsync("/PublicApi/ping"));

            var status = await http.GetFromJsonAsync<JsonElement>("/PublicApi/status");
            Assert.Equal("Server is running", status.GetProperty("message").GetString());
            // The reported time is converted to UTC before comparing, and it must be less than a
            // minute old.
            Assert.True(DateTime.UtcNow - status.GetProperty("time").GetDateTime().ToUniversalTime() < TimeSpan.FromMinutes(1));
        }
    }
}
