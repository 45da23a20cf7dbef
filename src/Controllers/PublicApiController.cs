/*
 * Answers two GET probes so callers can check that the server responds: ping returns fixed text,
 * and status returns a message with the current time.
 */
using Microsoft.AspNetCore.Mvc;

namespace StorySyncServer.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class PublicApiController : ControllerBase
    {
        [HttpGet("ping")]
        public IActionResult Ping()
        {
            return Ok("Pong");
        }

        [HttpGet("status")]
        public IActionResult Status()
        {
            // Time uses UTC, so it does not depend on the server's local time zone.
            return Ok(new
            {
                Message = "Server is running",
                Time = DateTime.UtcNow
            });
        }
    }
}
