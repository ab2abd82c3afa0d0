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
builder.Services.AddScoped<IMembershipTypeService, MembershipTypeService>();

// Tokens come from the sign-in service (stubs/token stands in for it), signed with Jwt:Key.
var jwt = builder.Configuration.GetSection("Jwt");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt["Issuer"],
        ValidAudience = jwt["Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!))
    });

// Every policy a controller names requires a Permission claim of that same value.
builder.Services.AddAuthorization(o =>
{
    var policies = typeof(Program).Assembly.GetTypes().SelectMany(t => t.GetMethods())
        .SelectMany(m => m.GetCustomAttributes<AuthorizeAttribute>()).Select(a => a.Policy).OfType<string>();
    foreach (var policy in policies.Distinct())
    {
        o.AddPolicy(policy, p => p.RequireClaim("Permission", policy));
    }
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
