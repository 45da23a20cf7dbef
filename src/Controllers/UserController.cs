using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Storage;

namespace StorySyncServer.Controllers
{
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class UserController : ControllerBase
    {
        protected readonly ILogger _logger;
        protected readonly AppDbContext _dbContext;
        protected readonly IFileStorageManager _storage;

        public UserController(IFileStorageManager fileStorage, AppDbContext dbContext, ILogger<UserController> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
            _storage = fileStorage;
        }

        /// <summary>
        /// A missing NameIdentifier claim becomes -1, so FindAsync then finds no user and the
        /// action returns NotFound instead of throwing.
        /// </summary>
        private protected int GetUserID() => int.Parse(ControllerContext.HttpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "-1");

        /* Stream content in.
        / DESIGN: 
        / - Utilize temporary file as write stream (utilizing file gurantees availability).
        / - Image temporary file can be size-reduced safely without running into memory limits.
        */
        [HttpPost("SetProfilePicture")]
        [RequestSizeLimit(16 * 1048576)]
        public async Task<IActionResult> SetProfilePicture()
        {
            var user = await _dbContext.Users.FindAsync(GetUserID());
            if (user == null)
                return NotFound("This user does not exist.");

            // The avatar key is created once and reused, so later uploads overwrite the same
            // stored name.
            if (string.IsNullOrWhiteSpace(user.AvatarUri))
                user.AvatarUri = Guid.NewGuid().ToString();
            // The uuid is assigned before SaveChangesAsync, so a failed upload leaves a fresh key
            // unsaved in the database.
            string uuid = user.AvatarUri;

            // The body goes into a temporary file first; the stored file is replaced only on
            // commit.
            var writeStream = await _storage.OpenTemporaryWrite(uuid);
            try
            {
                await Request.Body.CopyToAsync(writeStream); // Note: as of this writing, this API itself uses a temporary file to store the request bodies that are "too large". This is invisible to us.
                // Flush and dispose must finish before optimizing, because the optimizer reads the
                // same temporary file.
                await writeStream.FlushAsync();
                await writeStream.DisposeAsync();
            
                // SECURITY_RISK: Risk of exceeding memory-limit. Therefore the writeStream utilizes a stream-backed temp file.
                var optRes = await _storage.OptimizeImageFileAsync(uuid, new(1024, 1024), isTemporary: true);
                // Commit and save happen only for a valid image, so the database keeps the uuid
                // only when a picture was stored.
                if (optRes)
                {
                    // The existing stored file is removed only once the new upload is valid, so a
                    // rejected image leaves the old picture in place.
                    if(await _storage.CheckExistsAsync(uuid))
                        await _storage.Delete(user.AvatarUri);
                    await _storage.CommitTemporaryWrite(uuid);
                    await _dbContext.SaveChangesAsync();
                    return Ok();
                }
                else
                    return Problem("Invalid image file.");
            }
            finally
            {
                // A second dispose also runs when the first already succeeded, and is the only
                // dispose when copying throws.
                if (writeStream != null)
                    await writeStream.DisposeAsync();
            }
        }

    }
}
