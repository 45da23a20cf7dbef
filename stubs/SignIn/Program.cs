// Stand-in for the sign-in service, which is not part of this server and is not rebuilt here.
// Usage: SignIn <user name> [server folder, default ../../src]
// Makes that user's row in the server's database when it is missing, then prints a token for the
// user's id, signed with the server's own settings.
using F4P4SignalIRLib.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: SignIn <user name> [server folder]");
    return 1;
}

// The server's relative paths (its database file) are relative to its own folder.
Directory.SetCurrentDirectory(args.Length > 1 ? args[1] : "../../src");
var configuration = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath("appsettings.json")).Build();

using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(configuration.GetConnectionString("Default")).Options);
db.Database.EnsureCreated();
var user = await db.Users.FirstOrDefaultAsync(u => u.Username == args[0]);
if (user is null)
{
    user = new UserEntity { Username = args[0] };
    db.Users.Add(user);
    await db.SaveChangesAsync();
}

Console.WriteLine(new TokenIssuer(configuration).Issue(user.UserId.ToString()));
return 0;
