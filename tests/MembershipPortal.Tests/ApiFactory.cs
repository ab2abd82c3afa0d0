using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace MembershipPortal.Tests;

/// <summary>
/// The real Program on a SQLite file of its own; each test class gets one.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"membership-{Guid.NewGuid()}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_database}");

    /// <summary>
    /// A client whose token carries the given user, role and Permission claims, signed like the sign-in service's.
    /// </summary>
    public HttpClient ClientFor(Guid user, string? role, params string[] permissions)
    {
        var jwt = Services.GetRequiredService<IConfiguration>().GetSection("Jwt");
        var claims = new Dictionary<string, object> { ["sub"] = user.ToString(), ["Permission"] = permissions };
        if (role != null) claims["role"] = role;
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = jwt["Issuer"],
            Audience = jwt["Audience"],
            Claims = claims,
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!)), SecurityAlgorithms.HmacSha256)
        });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Creates a membership type through the API and returns its id.
    /// </summary>
    public async Task<int> CreateTypeAsync(object type)
    {
        var response = await ClientFor(Guid.NewGuid(), null, "Permissions.MembershipType.Create")
            .PostAsJsonAsync("api/MembershipTypes", type);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
    }
}
