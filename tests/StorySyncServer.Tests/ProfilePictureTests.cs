/*
 * Tests the /User/SetProfilePicture upload, whose request body is the raw image bytes. The stored
 * avatar is read back through the user's AvatarUri and the file storage, then checked with
 * NetVips. An upload is stored as WebP and scaled down to fit within 1024 pixels, while smaller
 * images keep their size. A later upload replaces the earlier one, a non-image is refused without
 * touching the stored picture, and a token whose user id has no row gets 404.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;
using StorySyncServer.Managers.Storage;

namespace StorySyncServer.Tests
{
    [Collection("Server")]
    public class ProfilePictureTests(ServerFixture server)
    {
        private static Task<HttpResponseMessage> Upload(HttpClient http, byte[] body)
            => http.PostAsync("/User/SetProfilePicture", new ByteArrayContent(body));

        private async Task<(byte[] Bytes, NetVips.Image Image)> StoredAvatar(int userId)
        {
            using var scope = server.Services.CreateScope();
            var user = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Users.FindAsync(userId);
            // AvatarUri is set by the upload, so this helper is only called after a successful
            // one.
            using var stream = await server.Get<IFileStorageManager>().AsStreamForRead(user!.AvatarUri!);
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            // The buffer is kept twice: the raw bytes for the format check, and the decoded image
            // for its size.
            return (copy.ToArray(), NetVips.Image.NewFromBuffer(copy.ToArray()));
        }

        [Fact]
        public async Task PictureIsStoredAsWebpWithin1024AndReplacedByTheNextUpload()
        {
            var (id, token) = server.SignIn("avatar");
            var http = server.Http(token);

            (await Upload(http, ServerFixture.Png(2048, 1536))).EnsureSuccessStatusCode();
            var (bytes, image) = await StoredAvatar(id);
            // In a WebP file, bytes 8 to 11 are the ASCII letters "WEBP" that follow the RIFF
            // header.
            Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
            // 2048×1536 is scaled by 1024/2048 = 0.5 to 1024×768, so the aspect ratio is kept.
            Assert.Equal((1024, 768), (image.Width, image.Height));

            (await Upload(http, ServerFixture.Png(300, 200))).EnsureSuccessStatusCode();
            (_, image) = await StoredAvatar(id);
            // 300×200 already fits within 1024 and keeps its size, which also shows the first
            // picture was replaced.
            Assert.Equal((300, 200), (image.Width, image.Height));
        }

        [Fact]
        public async Task ANonImageIsRefusedAndKeepsThePictureAndAnUnknownUserIsRefused()
        {
            var (id, token) = server.SignIn("avatar");
            (await Upload(server.Http(token), ServerFixture.Png(20, 20))).EnsureSuccessStatusCode();
            var notImage = await Upload(server.Http(token), "not an image"u8.ToArray());
            Assert.Contains("Invalid image file.", await notImage.Content.ReadAsStringAsync());
            // The width is still 20, so the refused upload left the earlier picture in place.
            Assert.Equal(20, (await StoredAvatar(id)).Image.Width);

            // A correctly signed token for id 987654, which the test expects to have no user row.
            var unknown = server.Http(server.Get<TokenIssuer>().Issue("987654"));
            Assert.Equal(HttpStatusCode.NotFound, (await Upload(unknown, ServerFixture.Png(20, 20))).StatusCode);
        }
    }
}
