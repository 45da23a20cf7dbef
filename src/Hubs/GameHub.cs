/*
 * Hub for authorized game clients that tracks which SignalR connections belong to each player,
 * keyed by the player's name-identifier claim. It relies on the injected GameClientManager to hold
 * players, the connection map and the online flag. Connect adds a mapping and marks the player
 * online, and disconnect removes it and recomputes the flag.
 */
using F4P4SignalIRLib;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using StorySyncServer.Managers;
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;


namespace StorySyncServer.Hubs
{
	[Authorize]
	public class GameHub : Hub<ISignalIRGameClient>, ISignalIRGameServer
	{
		GameClientManager _gameClientManager;
		AppDbContext        _appDbContext;
		ILogger<GameHub>    _logger;
		HubConnectionMapper<int> UserHubConnectionMap;
		/// <summary>
		/// This is a view onto the manager's map rather than a hub-owned copy, so every hub
		/// instance adds to and removes from the same collection.
		/// </summary>
		HubConnectionMapper<string> GameHubConnectionMap { get => _gameClientManager.HubConnections;}
		public GameHub(AppDbContext DbContext, 
							ILogger<GameHub> Logger, 
							HubConnectionMapper<int> HubConMap,
							GameClientManager gcm)
		{
			_logger = Logger;
			_appDbContext = DbContext;
			UserHubConnectionMap = HubConMap;
			_gameClientManager = gcm;
		}
		public override Task OnConnectedAsync()
		{
			// The existence check runs first, so a player unknown to the manager is rejected
			// before any connection is mapped or flagged online.
			if (!_gameClientManager.ClientExists(GetGUID()))
				throw new UnauthorizedAccessException("Authenticate again.");
			GameHubConnectionMap.Add(GetGUID(), Context.ConnectionId);
			_gameClientManager.GetClient(GetGUID()).IsOnline = true;
			return base.OnConnectedAsync();
		}

		public override Task OnDisconnectedAsync(Exception exception)
		{
			// Removes only this connection id, leaving the player's other mapped connections in
			// place; the player stays online while any of them is open.
			if(_gameClientManager.ClientExists(GetGUID()))
			{
				_gameClientManager.HubConnections.Remove(GetGUID(), Context.ConnectionId);
				_gameClientManager.GetClient(GetGUID()).IsOnline = GameHubConnectionMap.GetConnections(GetGUID()).Any();
			}

			return base.OnDisconnectedAsync(exception);
		}
#pragma warning disable
		private string guidCache;
		private protected string GetGUID()
		{
			// The claim is read once per hub instance and reused by the repeated GetGUID calls in
			// the connect and disconnect handlers.
			if(guidCache == null)
				guidCache = Context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
			// A missing NameIdentifier claim throws instead of returning null, so callers never
			// key the maps with null.
			if(guidCache == null)
				throw new AccessViolationException();
			return guidCache;
		}
	}
}
