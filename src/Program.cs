/*
 * Builds the web host with MVC controllers, the HTTP context accessor that WebSessionInfo needs,
 * and one authentication cache shared by all requests.
 */
using GALLANIX.WebServer.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IAuthenticationCacheService, AuthenticationCacheService>();

var app = builder.Build();
app.MapControllers();
app.Run();
