using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace StorySyncServer.Managers.Security
{
    /// <summary>
    /// Signs a JWT with the "Jwt" settings' key, issuer and audience; its NameIdentifier claim is a
    /// user id or a game client's GUID.
    /// </summary>
    public class TokenIssuer(IConfiguration configuration)
    {
        public static SymmetricSecurityKey SigningKey(IConfiguration configuration)
            => new(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]!));

        public string Issue(string nameIdentifier)
        {
            var token = new JwtSecurityToken(
                configuration["Jwt:Issuer"],
                configuration["Jwt:Audience"],
                [new Claim(ClaimTypes.NameIdentifier, nameIdentifier)],
                expires: DateTime.UtcNow.AddHours(12),
                signingCredentials: new SigningCredentials(SigningKey(configuration), SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
