/*
 * Tests the file storage manager resolved from the running server's services, checking both its
 * return values and the files it leaves under the fixture's Storage folder. It covers plain asset
 * files, temporary writes that are committed or discarded, WebP thumbnails, high-quality PNG
 * renderings and in-place image optimization. The helpers write through AsStreamForWrite, read
 * whole streams back into arrays, and store a generated PNG under a new Guid.
 */
using StorySyncServer.Managers.Storage;

namespace StorySyncServer.Tests
{
    /// <summary>IFileStorageManager as the program registers it.</summary>
    [Collection("Server")]
    public class StorageTests(ServerFixture server)
    {
        /// <summary>
        /// Resolved from the server's root services on each use.
        /// </summary>
        private IFileStorageManager Storage => server.Get<IFileStorageManager>();
        private string Root => Path.Join(server.Folder, "Storage");

        private static async Task<byte[]> Bytes(Stream stream)
        {
            using var copy = new MemoryStream();
            // Bytes takes ownership of the stream and disposes it after copying.
            await using (stream)
                await stream.CopyToAsync(copy);
            return copy.ToArray();
        }

        private async Task Write(string uuid, byte[] content)
        {
            // The write stream is disposed before Write returns, so later reads follow a closed
            // write.
            await using var stream = await Storage.AsStreamForWrite(uuid);
            await stream.WriteAsync(content);
        }

        private async Task<string> Image(int width, int height)
        {
            string uuid = Guid.NewGuid().ToString();
            await Write(uuid, ServerFixture.Png(width, height));
            return uuid;
        }

        private static NetVips.Image Decoded(byte[] bytes, string format)
        {
            var image = NetVips.Image.NewFromBuffer(bytes);
            // The loader name shows which format was actually decoded, for example a name starting
            // with "webp".
            Assert.StartsWith(format, (string)image.Get("vips-loader"));
            return image;
        }

        [Fact]
        public async Task AssetFilesAreWrittenReadDeletedAndImported()
        {
            string uuid = Guid.NewGuid().ToString();
            Assert.True(await Storage.Create(uuid));
            // A freshly created entry does not count as existing until content is written.
            Assert.False(await Storage.CheckExistsAsync(uuid));
            await Write(uuid, "first, longer content"u8.ToArray());
            // The shorter second write replaces the first completely; no tail of the longer
            // content remains.
            await Write(uuid, "second"u8.ToArray());
            Assert.True(await Storage.CheckExistsAsync(uuid));
            Assert.Equal("second"u8.ToArray(), await Bytes(await Storage.AsStreamForRead(uuid)));

            Assert.True(await Storage.Delete(uuid));
            Assert.False(await Storage.CheckExistsAsync(uuid));
            // Delete moves the entry into the Deleted folder under its uuid plus a suffix, and a
            // second delete returns false.
            Assert.Single(Directory.GetDirectories(Path.Join(Root, "Deleted"), uuid + "_*"));
            Assert.False(await Storage.Delete(uuid));

            string outside = Path.Join(server.Folder, "outside.txt");
            await File.WriteAllTextAsync(outside, "imported");
            Assert.True(await Storage.ImportExistingFile(outside, uuid));
            Assert.Equal("imported"u8.ToArray(), await Bytes(await Storage.AsStreamForRead(uuid)));
            // Importing copies the file and leaves the source in place unless deleteSource is set,
            // after which a further import fails.
            Assert.True(File.Exists(outside));
            Assert.True(await Storage.ImportExistingFile(outside, uuid, deleteSource: true));
            Assert.False(await Storage.ImportExistingFile(outside, uuid));
        }

        [Fact]
        public async Task TemporaryWritesAreCommittedOrDiscarded()
        {
            string uuid = Guid.NewGuid().ToString();
            await using (var temporary = await Storage.OpenTemporaryWrite(uuid))
                await temporary.WriteAsync("draft"u8.ToArray());
            // Temporary content stays invisible until committed, and a second commit finds nothing
            // to commit.
            Assert.False(await Storage.CheckExistsAsync(uuid));
            Assert.True(await Storage.CommitTemporaryWrite(uuid));
            Assert.Equal("draft"u8.ToArray(), await Bytes(await Storage.AsStreamForRead(uuid)));
            Assert.False(await Storage.CommitTemporaryWrite(uuid));

            // An empty temporary write is opened and closed, then discarded; discarding removes
            // its Temp file and leaves the committed content untouched.
            await (await Storage.OpenTemporaryWrite(uuid)).DisposeAsync();
            Assert.True(await Storage.DiscardTemporaryWrite(uuid));
            Assert.False(await Storage.DiscardTemporaryWrite(uuid));
            Assert.Empty(Directory.GetFiles(Path.Join(Root, "Temp"), uuid + "*"));
            Assert.Equal("draft"u8.ToArray(), await Bytes(await Storage.AsStreamForRead(uuid)));
        }

        [Fact]
        public async Task ThumbnailsAreWebpWithinTheSizeAndOnlyRegularSizesAreCached()
        {
            string uuid = await Image(800, 600);
            var regular = Decoded(await Bytes((await Storage.ReadThumbnail(uuid, new(256, 256)))!), "webp");
            // 800x600 fitted into 256x256 keeps the aspect ratio: 256 wide and 600·256/800 = 192
            // high. This size is cached on disk.
            Assert.Equal((256, 192), (regular.Width, regular.Height));
            Assert.True(File.Exists(Path.Join(Root, uuid, $"256x256_{uuid}_thumb.webp")));

            var other = Decoded(await Bytes((await Storage.ReadThumbnail(uuid, new(300, 300)))!), "webp");
            // 300x300 gives 300x225 but leaves no cached file behind.
            Assert.Equal((300, 225), (other.Width, other.Height));
            Assert.False(File.Exists(Path.Join(Root, uuid, $"300x300_{uuid}_thumb.webp")));
            // With no cached 128x128 thumbnail and creation turned off, the result is Stream.Null.
            Assert.Same(Stream.Null, await Storage.ReadThumbnail(uuid, new(128, 128), createIfNotExist: false));

            // The thumbnail bytes of a different 40x30 image are written as this uuid's 64x64
            // thumbnail, and reading returns exactly those bytes, so the stored thumbnail is
            // served as written.
            byte[] written = (await Bytes((await Storage.ReadThumbnail(await Image(40, 30), new(64, 64)))!));
            await using (var stream = (await Storage.WriteThumbnail(uuid, new(64, 64)))!)
                await stream.WriteAsync(written);
            Assert.Equal(written, await Bytes((await Storage.ReadThumbnail(uuid, new(64, 64)))!));

            string text = Guid.NewGuid().ToString();
            await Write(text, "no image"u8.ToArray());
            // Content that is not an image yields Stream.Null instead of an error.
            Assert.Same(Stream.Null, await Storage.ReadThumbnail(text, new(256, 256)));
        }

        [Fact]
        public async Task HighQualityImagesCoverPowerOfTwoSizesOnly()
        {
            // Called on the concrete in-server type.
            var storage = (FileStorageManager_InServer)Storage;
            string uuid = await Image(800, 600);
            var image = Decoded(await Bytes(await storage.ReadHQImageAtSize(uuid, new(1024, 1024))), "png");
            // The image covers the box instead of fitting in it: height is 1024 and width is
            // 800·1024/600 ≈ 1365.
            Assert.Equal((1365, 1024), (image.Width, image.Height));
            Assert.True(File.Exists(Path.Join(Root, uuid, $"1024x1024_{uuid}_img.png")));

            // 1000 is not a power of two and throws, while a missing file gives Stream.Null.
            await Assert.ThrowsAsync<InvalidOperationException>(() => storage.ReadHQImageAtSize(uuid, new(1000, 1000)));
            Assert.Same(Stream.Null, await storage.ReadHQImageAtSize(Guid.NewGuid().ToString(), new(64, 64)));
        }

        [Fact]
        public async Task CommittedImagesAreOptimizedInPlace()
        {
            string uuid = await Image(1600, 1200);
            // 1600x1200 becomes 512x384 WebP, replacing the stored file's content.
            Assert.True(await Storage.OptimizeImageFileAsync(uuid, new(512, 512), isTemporary: false));
            var image = Decoded(await Bytes(await Storage.AsStreamForRead(uuid)), "webp");
            Assert.Equal((512, 384), (image.Width, image.Height));

            // 500 is refused where 512 was accepted; a missing file throws FileNotFoundException,
            // and content that is not an image returns false.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Storage.OptimizeImageFileAsync(uuid, new(500, 500), isTemporary: false));
            await Assert.ThrowsAsync<FileNotFoundException>(() => Storage.OptimizeImageFileAsync(Guid.NewGuid().ToString(), new(512, 512), isTemporary: false));
            string text = Guid.NewGuid().ToString();
            await Write(text, "no image"u8.ToArray());
            Assert.False(await Storage.OptimizeImageFileAsync(text, new(512, 512), isTemporary: false));
        }
    }
}
