/*
 * Starts the web API: controllers with enums as strings in JSON, a SQLite AppDbContext, the
 * application services per request scope, JWT bearer authentication, and one policy per permission
 * named by a controller. The schema is created at startup if missing, then controllers are mapped
 * and the app runs.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Application.Services;
using MembershipPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddDbContext<AppDbContext>(o =>
    o.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
// Scoped lifetimes mean ExcelService and the MemberService it calls share one AppDbContext within
// a request.
builder.Services.AddScoped<IMembershipTypeService, MembershipTypeService>();
builder.Services.AddScoped<IMemberService, MemberService>();
builder.Services.AddScoped<ISquadService, SquadService>();
builder.Services.AddScoped<IExcelService, ExcelService>();
builder.Services.AddScoped<IMembershipRenewalService, MembershipRenewalService>();

var jwt = builder.Configuration.GetSection("Jwt");
// Tokens are checked against the issuer, audience and symmetric key from the Jwt section.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt["Issuer"],
        ValidAudience = jwt["Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!))
    });

builder.Services.AddAuthorization(o =>
{
    foreach (var policy in Program.Policies)
    {
        o.AddPolicy(policy, p => p.RequireClaim("Permission", policy));
    }
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Builds the schema from the model when the database is absent; an existing database is left
    // as it is.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();

public partial class Program
{
    // Every policy a controller names; each requires a Permission claim of that same value.
    public static readonly string[] Policies = typeof(Program).Assembly.GetTypes().SelectMany(t => t.GetMethods())
        .SelectMany(m => m.GetCustomAttributes<AuthorizeAttribute>()).Select(a => a.Policy!).Distinct().ToArray();
}
