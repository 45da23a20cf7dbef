/*
 * Builds and runs the web host. It registers a scoped SQLite AppDbContext, singleton connection
 * bookkeeping, the token issuer and in-server file storage. JWT bearer validation uses the same
 * key, issuer and audience that TokenIssuer signs with. Controllers and two SignalR hubs are then
 * mapped. The database schema is created if it is missing, before any request is served.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using StorySyncServer.Hubs;
using StorySyncServer.Managers;
using StorySyncServer.Managers.Security;
using StorySyncServer.Managers.Storage;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
// Hub connections of signed-in users, keyed by int user id and shared by everything that injects
// it; game clients keep their own mapper inside GameClientManager.
builder.Services.AddSingleton<HubConnectionMapper<int>>();
builder.Services.AddSingleton<GameClientManager>();
builder.Services.AddSingleton<TokenIssuer>();
builder.Services.Configure<InServerStorageOptions>(builder.Configuration.GetSection(InServerStorageOptions.InServerStorage));
builder.Services.AddSingleton<IFileStorageManager, FileStorageManager_InServer>();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = builder.Configuration["Jwt:Issuer"],
            ValidAudience = builder.Configuration["Jwt:Audience"],
            IssuerSigningKey = TokenIssuer.SigningKey(builder.Configuration),
        };
        // WebSockets cannot carry headers from a browser, so the hubs also take the token from the query string.
        options.Events = new JwtBearerEvents
        {
            OnMessageReceived = context =>
            {
                if (context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                    context.Token ??= context.Request.Query["access_token"];
                return Task.CompletedTask;
            }
        };
    });
builder.Services.AddAuthorization();
builder.Services.AddControllers();
builder.Services.AddSignalR(options => options.EnableDetailedErrors = builder.Environment.IsDevelopment());

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();

// Authentication has to run before authorization so that authorization sees the user built from
// the token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<ClientHub>("/hubs/client");
app.MapHub<GameHub>("/hubs/game");

app.Run();
