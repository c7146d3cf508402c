/*
 * Starts the example API with JWT services, then auth middleware ahead of controller routes.
 */
using Melrinix.X.Common.RESTAPI;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddJWTService(builder.Configuration);

var app = builder.Build();
app.AddAuthMiddlewares();
app.MapControllers();
app.Run();
