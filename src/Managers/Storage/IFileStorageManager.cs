namespace StorySyncServer.Managers.Storage
{
    /// <summary>
    /// Files are addressed by a uuid relative to the managed storage root; callers never pass full
    /// paths.
    /// </summary>
    public interface IFileStorageManager
    {

        /// <summary>
        /// Will create a file within <see cref="MainStoragePath"/> if it doesn't exist. If it does, a readable stream will be returned.
        /// </summary>
        /// <param name="uuid">UUID of the file (without <see cref="MainStoragePath"/>)</param>
        /// <returns>A stream of this file.</returns>
        public Task<Stream> AsStreamForRead(string uuid);


        /// <summary>
        /// Will create a file within <see cref="MainStoragePath"/> if it doesn't exist. If it does, it will be truncated to length of 0.
        /// </summary>
        /// <param name="uuid">UUID of the file.</param>
        /// <returns>A read+writeable stream of this file. Do call <see cref="IFileStorageManager.CheckExistsAsync(string)"/> and <see cref="IFileStorageManager.Delete(string)"></see> when needed.</returns>
        public Task<Stream> AsStreamForWrite(string uuid);


        /// <summary>
        /// Creates a temporary write file of this UUID within <see cref="MainStoragePath"/>, or replaces one with a truncated version (an empty file).
        /// </summary>
        /// <param name="uuid">UUID of this file.</param>
        /// <returns>A writeable Stream of this temporary write file.</returns>
        public Task<Stream> OpenTemporaryWrite(string uuid);


        /// <summary>
        /// Commits a <see cref="OpenTemporaryWrite(string)">temporary file</see> to the actual one. This function will also dispose any open streams managed by this manager.<br/>
        /// If the regular file did exist before, it'll be deleted.
        /// </summary>
        /// <param name="uuid">UUID of this file.</param>
        /// <returns>True if successful. False if the file didn't exist or an exception prohibited the operation and was caught.</returns>
        public Task<bool> CommitTemporaryWrite(string uuid);


        /// <summary>
        /// Discards a <see cref="OpenTemporaryWrite(string)">temporary file</see>. This function will also dispose any open streams managed by this manager.
        /// </summary>
        /// <param name="uuid">UUID of this file.</param>
        /// <returns>True that it was successfully deleted, or False if it didn't exist. (never throws)</returns>
        public Task<bool> DiscardTemporaryWrite(string uuid);

        /// <summary>
        /// Import an existing file into <see cref="MainStoragePath"/>, that is outside of this managed directory.
        /// </summary>
        /// <remarks>
        /// After importing a "foreign" file, it will no longer gurantee blocking deletion / renaming from other processes.
        /// </remarks>
        /// <param name="absolutePath">Absolute path of the external file.</param>
        /// <param name="uuid">A unique UUID identifying this file</param>
        /// <param name="deleteSource">Whenever to delete <b>external file</b> afterwards.</param>
        /// <returns>True when successful.</returns>
        public Task<bool> ImportExistingFile(string absolutePath, string uuid, bool deleteSource = false);


        /// <summary>
        /// Create a managed blob file given a UUID.
        /// </summary>
        /// <param name="uuid">The <b>global unique ID</b> for this file.</param>
        /// <returns>True if successfully created. False if already exists.</returns>
        public Task<bool> Create(string uuid);

        /// <summary>
        /// Attempt to delete a blob by its ID.
        /// </summary>
        /// <param name="uuid">The <b>global unique ID</b> for this file.</param>
        /// <returns>True if successfully deleted. False if already deleted or never existed.</returns>
        public Task<bool> Delete(string uuid);


        /// <summary>
        /// Reports whether the committed (non-temporary) file for this uuid exists; used before
        /// Delete to avoid a false return.
        /// </summary>
        public Task<bool> CheckExistsAsync(string uuid);




        // ----
        // Image related features.
        // ----

        // SECURITY_RISK: Risk of exceeding memory-limit. Therefore the StreamForWrite API is not available.
        /// <summary>
        /// Reads out an image's thumbnail. It will be made if it doesn't exist or is smaller than required.
        /// </summary>
        /// <param name="uuid">The UUID of an image (currently limited to "*.jpg").</param>
        /// <param name="requestSize">The maximum <b>width</b> and <b>height</b> this image can be.</param>
        /// <param name="createIfNotExist">Whenever to make a thumbnail if missing.</param>
        /// <returns>A stream to this thumbnail image file, or <b>null</b> if it couldn't be generated.</returns>
        public Task<Stream?> ReadThumbnail(string uuid, ImageSize requestSize, bool createIfNotExist = true);

        // SECURITY_RISK: Risk of exceeding memory-limit. Therefore the StreamForWrite API is not available.
        /// <summary>
        /// Makes a (new) thumbnail from the original, where its <b>width</b> and <b>height</b> are equal or smaller than requested.
        /// </summary>
        /// <param name="uuid">The UUID of an image (currently limited to "*.jpg").</param>
        /// <param name="targetSize">Maximum target size of the thumbnail.</param>
        /// <returns>A write-stream where the thumbnail can be saved OR null (if it's not a valid image).</returns>
        public Task<Stream?> WriteThumbnail(string uuid, ImageSize targetSize);


        /// <summary>
        /// Shrinks the image so width and height are at most targetSize, e.g. 4000x3000 with a
        /// 1024x1024 limit gives 1024x768. With isTemporary true it works on the file opened by
        /// OpenTemporaryWrite, so the caller must dispose that write stream first. Returns false
        /// when the content is not a readable image, and the caller must then not commit the
        /// temporary file.
        /// </summary>
        public Task<bool> OptimizeImageFileAsync(string uuid, ImageSize targetSize, bool isTemporary = true);
    }
}
