using F4P4StoryLib.Trees;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using StorySyncServer.Extensions;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Storage;

namespace StorySyncServer.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated caller, so ValidateLogin answers only when the
    /// supplied credentials are accepted.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class GameController : ControllerBase
    {
        #region Variables

        private GameClientManager _GameClientManager;
        private HubConnectionMapper<string> GameClientHubMapper => _GameClientManager.HubConnections;

        private AppDbContext _DbContext;

        private readonly IFileStorageManager _storage;

        #endregion

        public GameController(AppDbContext db, GameClientManager gcm, IFileStorageManager storage)
        {
            _GameClientManager = gcm;
            _DbContext = db;
        }

        /// <summary>
        /// Has no body of its own; a 200 means the authorization layer let the request through.
        /// </summary>
        [HttpGet("ValidateLogin")]
        public IActionResult ValidateLogin()
        {
            return Ok();
        }
    }
}
