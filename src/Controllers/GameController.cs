using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;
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

        private readonly TokenIssuer _tokenIssuer;

        #endregion

        public GameController(AppDbContext db, GameClientManager gcm, IFileStorageManager storage, TokenIssuer tokenIssuer)
        {
            _GameClientManager = gcm;
            _DbContext = db;
            _tokenIssuer = tokenIssuer;
        }

        /// <summary>
        /// Takes a game client token made by CreateGameClientToken (JSON string body). While it is
        /// stored and not expired, a new game client is registered and a bearer token whose
        /// NameIdentifier is the client's GUID is returned.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("SignIn")]
        public async Task<IActionResult> SignIn([FromBody] string gameClientToken)
        {
            if (!await _DbContext.GameClientTokens.AnyAsync(x => x.Token == gameClientToken && x.ExpiryTime > DateTime.UtcNow))
                return Unauthorized();
            return Ok(_tokenIssuer.Issue(_GameClientManager.RegisterClient()));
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
