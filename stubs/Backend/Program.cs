// Stand-in for the servers BrasaVan talks to and that cannot be had here: the account backend
// (BackendUrl in soltator.config.json), the engine API (SustainabilityEngine:BaseUrl) and the
// other services. One minimal-API app; each route file adds its routes through a static Map.
// Listens on http://localhost:52843 unless --urls says otherwise.
using Backend;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://localhost:52843");

var app = builder.Build();

AccountRoutes.Map(app);
StructuralRoutes.Map(app);
AiRoutes.Map(app);
DataServiceRoutes.Map(app);
PublicServiceRoutes.Map(app);
EngineRoutes.Map(app);

app.Run();
