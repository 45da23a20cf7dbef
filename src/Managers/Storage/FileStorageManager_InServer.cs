/*
 * Stores each asset as one file inside its own folder under a configured root, next to Deleted and
 * Temp folders, and serves resized images and thumbnails that NetVips generates and caches beside
 * the asset. Options come from an options monitor, and UpdateOptions runs both at construction and
 * on each change. It creates the folders and resets the folder paths that every path helper reads.
 * Writes go straight to the asset, or through a temp file that CommitTemporaryWrite moves into
 * place. Image reads are serialized per output path through a static dictionary of semaphores, and
 * a static semaphore caps concurrent generation at sixteen for the whole process.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;


namespace StorySyncServer.Managers.Storage
{
    public class FileStorageManager_InServer : IFileStorageManager
    {
        /// <summary>
        /// Replaced as a whole on each options change. The path helpers read RootFolder on every
        /// call, so a new root sends later lookups there while existing files stay under the old
        /// root.
        /// </summary>
        private InServerStorageOptions _Options;
        /// <summary>
        /// Set from the root in UpdateOptions, together with _tempFolder, so both follow a changed
        /// root.
        /// </summary>
        private string _deletedFolder;
        private string _tempFolder;

        readonly ILogger<FileStorageManager_InServer> _logger;


        public FileStorageManager_InServer(IOptionsMonitor<InServerStorageOptions> optionMonitor,
                                          ILogger<FileStorageManager_InServer> logger)
        {
            
            _logger = logger;

            // Registering the listener lets a later configuration change rerun the folder setup.
            // The listener name logged then is whatever the monitor passes in.
            optionMonitor.OnChange(UpdateOptions);

            // The first setup runs synchronously. If folder creation fails, the rethrow below
            // makes the constructor itself throw.
            UpdateOptions(optionMonitor.CurrentValue, "FileStorageManager_InServer");

            
        }

        private void UpdateOptions(InServerStorageOptions newOptions, string name)
        {
            _Options = newOptions;
            _logger.LogInformation("{Manager} options updated. Listener: {Listener}", "FileStorageManager_InServer", name);
            
            try
            {
                if (!Directory.Exists(_Options.RootFolder))
                {
                    Directory.CreateDirectory(_Options.RootFolder);
                }

                _deletedFolder = Path.Join(_Options.RootFolder, "Deleted");
                if (!Directory.Exists(_deletedFolder)) Directory.CreateDirectory(_deletedFolder);

                _tempFolder = Path.Join(_Options.RootFolder, "Temp");
                if (!Directory.Exists(_tempFolder)) Directory.CreateDirectory(_tempFolder);
            }
            catch (Exception ex) 
            {
                _logger.LogError(ex, "Exception creating InServer asset storage root folders.");
                // Rethrown after logging, so a failure to create the folders is not hidden.
                throw;
            }
        }

        /// <summary>
        /// The folder is named after the uuid, directly under the root. For example, root
        /// "/DefaultStorage" and uuid "abc" give "/DefaultStorage/abc", and GetAssetPath gives
        /// "/DefaultStorage/abc/abc.asset".
        /// </summary>
        private string GetAssetFolderPath(string uuid) => Path.Join(_Options.RootFolder, uuid);
        private string GetAssetPath(string uuid) => Path.Join(GetAssetFolderPath(uuid), uuid + ".asset");
        private string GetTempPath(string uuid) => Path.Join(_tempFolder, uuid + ".tmp");
        /// <summary>
        /// Each size gets its own file name, so sizes are cached independently. For example,
        /// 256x128 for "abc" gives "256x128_abc_thumb.webp" in the asset folder.
        /// </summary>
        private string GetThumbnailPath(string uuid, ImageSize size)
            => Path.Join(GetAssetFolderPath(uuid), $"{size.Width}x{size.Height}_{uuid}_thumb.webp");

        /// <summary>
        /// formatString is appended as the extension including its dot, so ".png" at 512x512 gives
        /// "512x512_abc_img.png".
        /// </summary>
        private string GetImageAtSizePath(string uuid, ImageSize size, string formatString)
            => Path.Join(GetAssetFolderPath(uuid), $"{size.Width}x{size.Height}_{uuid}_img{formatString}");



        /// <summary>
        /// Keyed by output file path rather than uuid, so different sizes of one asset can generate
        /// in parallel. Being static, it is shared by every instance of this class.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _perAssetThumbnailLocks = new();
        /// <summary>
        /// Static and shared by ReadHQImageAtSize and ReadThumbnail. It allows at most 16 decode
        /// and resize jobs at once across the process.
        /// </summary>
        private static SemaphoreSlim ConcurrentThumbnailGenerationSemaphoreSlim= new SemaphoreSlim(16);

        // A "regular" thumbnail is a power-of-two between 16 and maxDimension on its longer side.
        private static bool IsRegularThumbnailSize(ImageSize size, int maxDimension = 1024)
        {
            // Only the longer side is tested, so the shorter side may be any value. For example,
            // 256x100 gives 256 & 255 = 0, which is regular. 300x300 gives 300 & 299 = 256, which
            // is not. A size of 0x0 passes the bit test but fails the lower bound.
            int dim = Math.Max(size.Width, size.Height);
            return (dim & (dim - 1)) == 0 && dim >= 16 && dim <= maxDimension;
        }

        public async Task<Stream> AsStreamForRead(string uuid)
        {
            // A missing asset surfaces as the exception thrown by File.OpenRead, not as a result
            // value. The caller owns and disposes the stream.
            return File.OpenRead(GetAssetPath(uuid));
        }
        public async Task<Stream> AsStreamForWrite(string uuid)
        {
            // The asset folder has to exist before the file is opened, or opening the file fails.
            // FileMode.Create truncates an existing asset, as the interface promises.
            await Create(uuid);
            return File.Open(GetAssetPath(uuid), FileMode.Create, FileAccess.ReadWrite);
        }
        public async Task<Stream> OpenTemporaryWrite(string uuid)
        {
            // Temp files sit flat in the Temp folder. FileMode.Create truncates an unfinished temp
            // file for the same uuid. The stream should be disposed before CommitTemporaryWrite so
            // its contents are flushed to disk.
            return File.Open(GetTempPath(uuid), FileMode.Create, FileAccess.Write, FileShare.None);
        }
        public async Task<bool> CommitTemporaryWrite(string uuid)
        {
            string tmp = GetTempPath(uuid);
            // Nothing to commit gives false, and the asset is left as it was.
            if (!File.Exists(tmp)) return false;

            await Create(uuid);
            // Creates the asset folder first, then replaces any existing asset with the temp file.
            File.Move(tmp, GetAssetPath(uuid), overwrite: true);
            return true;
        }

        public async Task<bool> DiscardTemporaryWrite(string uuid)
        {
            string tmp = GetTempPath(uuid);
            if (!File.Exists(tmp)) return false;

            File.Delete(tmp);
            return true;
        }

        public async Task<bool> Create(string uuid)
        {
            // An existing folder counts as success, so Create can be called before every write.
            if (Directory.Exists(GetAssetFolderPath(uuid))) return true;
            DirectoryInfo? res = Directory.CreateDirectory(GetAssetFolderPath(uuid));
            return res.Exists;
        }
        public async Task<bool> Delete(string uuid)
        {
            if (!Directory.Exists(GetAssetFolderPath(uuid))) return false;

            // A soft delete: the whole folder, including cached resized images, moves to Deleted
            // under a name suffixed with Unix milliseconds, such as "abc_<millis>". Repeated
            // deletions of the same uuid therefore do not collide.
            Directory.Move(GetAssetFolderPath(uuid), Path.Join(_deletedFolder, uuid + "_" + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString()));
            return true;
        }

        public async Task<bool> ImportExistingFile(string absolutePath, string uuid, bool deleteSource = false)
        {
            // False only when the source is missing. Past this point the method returns true or
            // throws from the fallback copy.
            if (!File.Exists(absolutePath)) return false;
            await Create(uuid);
            string dest = GetAssetPath(uuid);

            try
            {
                // Try moving first so we don't copy big files; a source that is kept is copied.
                if (deleteSource) File.Move(absolutePath, dest, overwrite: true);
                else File.Copy(absolutePath, dest, overwrite: true);
                return true;
            }
            catch (IOException)
            {
                // Fallback: stream-copy to the destination (no preloading into memory).
                await using var src = File.OpenRead(absolutePath);
                await using var dst = File.Open(dest, FileMode.Create, FileAccess.Write, FileShare.None);
                // Copies in buffered chunks, so large files are never held whole in memory.
                await src.CopyToAsync(dst);

                // The source is deleted only on request, as a successful Move would have done.
                if (deleteSource)
                {
                    // A failed delete is ignored and the result is still true, so the source may
                    // remain on disk.
                    try { File.Delete(absolutePath); }
                    catch { /* ignore if we couldn't delete the source */ }
                }

                return true;
            }
        }


        //Requested image size - not verifying image type for performance.
        public async Task<Stream> ReadHQImageAtSize(string uuid, ImageSize requestSize, bool createIfNotExist = true)
        {
            // The cache file is always PNG, for example "1024x1024_abc_img.png".
            string ImgPath = GetImageAtSizePath(uuid, requestSize, ".png");
            // Allows up to 8192 here, while thumbnails are limited to 1024.
            bool isRegular = IsRegularThumbnailSize(requestSize, 8192);

            // Thrown before the try block, so it reaches the caller instead of being turned into
            // Stream.Null.
            if (!isRegular) throw new InvalidOperationException("Requested image size must be a power-of-two dimension between 16 and 8192.");

            // Concurrent requests for the same path wait here, so only the first one generates the
            // file and the rest find it on disk.
            // Taking the lock and joining its queue happen under the same lock as the release
            // below, so a lock is never removed or disposed while a caller holds or awaits it.
            SemaphoreSlim semaphore;
            Task semaphoreWait;
            lock (_perAssetThumbnailLocks)
            {
                semaphore = _perAssetThumbnailLocks.GetOrAdd(ImgPath, _ => new SemaphoreSlim(1, 1));
                semaphoreWait = semaphore.WaitAsync();
            }
            bool generationSlotTaken = false;

            try
            {
                await semaphoreWait;

                if (File.Exists(ImgPath))
                {
                    // Hand back a read stream. The source cache file stays untouched.
                    return File.Open(ImgPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                // Both not-found exceptions are thrown inside the try block. They are therefore
                // logged and the caller receives Stream.Null.
                if (!createIfNotExist) throw new FileNotFoundException("Image at specified size not found.", ImgPath);
                if (!File.Exists(GetAssetPath(uuid))) throw new FileNotFoundException("Asset not found for image-at-size generation.", GetAssetPath(uuid));

                // Taken only after the per-path lock and a cache miss, so cache hits never use a
                // generation slot.
                await ConcurrentThumbnailGenerationSemaphoreSlim.WaitAsync();
                generationSlotTaken = true;
                MemoryStream ms = new();

                await Task.Run(() =>
                {
                    string src = GetAssetPath(uuid);
                    // Sequential access lets libvips read the source top to bottom in one pass.
                    using var image = NetVips.Image.NewFromFile(src, access: NetVips.Enums.Access.Sequential);

                    // The larger ratio makes the result cover the requested box and keeps the
                    // aspect ratio. A 2000x1000 source at 512x512 gives ratios 0.256 and 0.512, so
                    // scale 0.512 produces 1024x512, still cached under the requested size's name.
                    double scale = Math.Max((double)requestSize.Width / image.Width, (double)requestSize.Height / image.Height);
                    using var resized = image.Resize(scale, kernel: NetVips.Enums.Kernel.Lanczos3);

                    // Encoding to memory first means the cache file is created only after the
                    // resize succeeds.
                    resized.WriteToStream(ms, ".png");
                });
                
                ms.Position = 0;

                //Save to map so we don't constantly have to do this
                using (FileStream fileStream = File.Open(ImgPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await ms.CopyToAsync(fileStream);
                    await fileStream.FlushAsync();

                    fileStream.Close();
                    await ms.DisposeAsync();
                    
                    // Returns a fresh read stream on the cache file, which the caller must
                    // dispose.
                    return File.Open(ImgPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

            }
            catch (Exception ex)
            {
                // Every failure after the size check, including a missing asset, is logged here.
                // The caller gets Stream.Null, which has length zero.
                _logger.LogError(ex, "Exception generating image at size {W}x{H} for {UUID}.", requestSize.Width, requestSize.Height, uuid);
                return Stream.Null;
            }
            finally
            {
                // The global slot is released only if it was taken, since a cache hit or an early
                // throw never took one.
                if (generationSlotTaken) ConcurrentThumbnailGenerationSemaphoreSlim.Release();
                lock (_perAssetThumbnailLocks)
                {
                    semaphore.Release();

                    // A count of one after release means nobody holds or awaits this semaphore,
                    // because a queued waiter would have taken the released count. Only then is
                    // the entry removed, so the dictionary does not grow with every path served.
                    if (semaphore.CurrentCount == 1)
                    {
                        _perAssetThumbnailLocks.TryRemove(ImgPath, out _);
                        semaphore.Dispose();
                    }
                }
            }
        }

        //Exact images size with required availability
        public async Task<Stream> ReadThumbnail(string uuid, ImageSize requestSize, bool createIfNotExist = true)
        {
            string thumbPath = GetThumbnailPath(uuid, requestSize);
            // Decides whether the result is cached. Non-regular sizes are still served, but they
            // are regenerated on every request unless a file already exists at that path.
            bool isRegular = IsRegularThumbnailSize(requestSize, 1024);

            // Taking the lock and joining its queue happen under the same lock as the release
            // below, so a lock is never removed or disposed while a caller holds or awaits it.
            SemaphoreSlim semaphore;
            Task semaphoreWait;
            lock (_perAssetThumbnailLocks)
            {
                semaphore = _perAssetThumbnailLocks.GetOrAdd(thumbPath, _ => new SemaphoreSlim(1,1));
                semaphoreWait = semaphore.WaitAsync();
            }
            bool generationSlotTaken = false;

            try
            {
                await semaphoreWait;

                if (File.Exists(thumbPath))
                {
                    // Hand back a read stream. The source cache file stays untouched.
                    return File.Open(thumbPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                // Thrown inside the try block, so it ends as a logged error and Stream.Null.
                if (!createIfNotExist) throw new FileNotFoundException("Thumbnail not found.", thumbPath);
                if(!File.Exists(GetAssetPath(uuid))) throw new FileNotFoundException("Asset not found for thumbnail generation.", GetAssetPath(uuid));


                await ConcurrentThumbnailGenerationSemaphoreSlim.WaitAsync();
                generationSlotTaken = true;
                MemoryStream ms = new();
                await Task.Run(async () =>
                {

                    string src = GetAssetPath(uuid);
                    // Fits the image inside the requested box. Size.Down never enlarges, so a
                    // 1024x1024 request on a 300x200 image yields 300x200, still stored under the
                    // 1024x1024 name.
                    using var thumb = NetVips.Image.Thumbnail(src, requestSize.Width,
                        height: requestSize.Height,
                        size: NetVips.Enums.Size.Down,
                        linear: false,
                        failOn: NetVips.Enums.FailOn.Error);

                    thumb.WriteToStream(ms, ".webp");
                    thumb.Dispose();

                    ms.Position = 0;
                    // Only regular sizes are written to disk.
                    if (isRegular)
                    {
                        using (FileStream stream = File.Open(thumbPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await ms.CopyToAsync(stream);
                            await stream.FlushAsync();

                            stream.Close();
                            // Rewound because the copy left the position at the end. The same
                            // MemoryStream is returned to the caller.
                            ms.Position = 0;
                        }
                    }

                });
                // Empty output counts as failure. Because it is thrown inside the try block, the
                // caller gets Stream.Null.
                if (!(ms.Length > 0))
                {
                    throw new Exception("Output stream was null.");
                }
                
                // Unlike ReadHQImageAtSize, this returns the in-memory copy even when a cache file
                // was written.
                return ms;
                

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception generating thumbnail {W}x{H} for {UUID}.", requestSize.Width, requestSize.Height, uuid);
                return Stream.Null;
            }
            finally
            {
                if (generationSlotTaken) ConcurrentThumbnailGenerationSemaphoreSlim.Release();
                lock (_perAssetThumbnailLocks)
                {
                    semaphore.Release();

                    if (semaphore.CurrentCount == 1)
                    {
                        _perAssetThumbnailLocks.TryRemove(thumbPath, out _);
                        semaphore.Dispose();
                    }
                }
            }
        }


        //Exact images size with no availability check.
        public async Task<Stream> WriteThumbnail(string uuid, ImageSize targetSize)
        {
            // A non-regular size only produces a warning; the file is still created. ReadThumbnail
            // checks this same path first, so a file written here is served from disk later.
            if (!IsRegularThumbnailSize(targetSize, 1024)) _logger.LogWarning("Writing non-regular thumbnail size {W}x{H} for {UUID}.", targetSize.Width, targetSize.Height, uuid);
            // Does not call Create, so the asset folder must already exist. The caller owns and
            // disposes the returned stream.
            return File.Open(GetThumbnailPath(uuid, targetSize), FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public async Task<bool> CheckExistsAsync(string uuid)
        {
            // Checks the asset file, not the folder, so a folder created by Create without an
            // asset reports false.
            return File.Exists(GetAssetPath(uuid));
        }

        public async Task<bool> OptimizeImageFileAsync(string uuid, ImageSize targetSize, bool isTemporary = true)
        {
            // Longer side up to 2048 here, compared with 1024 for cached thumbnails.
            if (!IsRegularThumbnailSize(targetSize, 2048)) throw new InvalidOperationException("A regular image size where both weight and height are 2^n is required");

            // The existence check looks at the file about to be optimized: the temp file when
            // isTemporary selects it, else the asset.
            string filePath = isTemporary? GetTempPath(uuid) : GetAssetPath(uuid);
            // Thrown outside Task.Run, so it reaches the caller, while failures during conversion
            // only produce false.
            if (!File.Exists(filePath)) throw new FileNotFoundException("The requested file does not exist.");
            bool result = false;
            await Task.Run(async () =>
            {
             
                MemoryStream ms = new MemoryStream();
                try
                {
                    // The whole result is encoded to memory before the file is reopened. Source
                    // and destination are the same path, and FileMode.Create truncates it.
                    using (var thumb = NetVips.Image.Thumbnail(filePath, targetSize.Width,
                        height: targetSize.Height,
                        size: NetVips.Enums.Size.Down,
                        linear: false,
                        failOn: NetVips.Enums.FailOn.Error))
                    {
                        // The output is WebP whatever the file's extension, whether .tmp or
                        // .asset.
                        thumb.WriteToStream(ms, ".webp");
                        thumb.Dispose();

                        ms.Position = 0;
                        using (FileStream stream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await ms.CopyToAsync(stream);
                            await stream.FlushAsync();

                            await stream.DisposeAsync();
                            await ms.DisposeAsync();

                            result = true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Conversion and write errors are logged with their message and reported as
                    // false.
                    _logger.LogError(ex, ex.Message);
                    result = false;
                }
            });
            return result;
        }



    }
}
