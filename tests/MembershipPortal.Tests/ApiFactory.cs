/*
 * Test host support. ApiFactory runs the API on its own temporary SQLite file, issues
 * authenticated clients and hands out a database context for direct setup and checks. Its helpers
 * create a member through the API and build payment approve or reject URLs for members or
 * renewals. JsonExtensions reads response fields as text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MembershipPortal.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace MembershipPortal.Tests;

public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh file name per factory keeps each test class's data apart; the app's EnsureCreated
    /// builds the schema in it.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"membership-{Guid.NewGuid()}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_database}");

    public HttpClient ClientFor(Guid user, string? role, params string[] permissions)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/token");
        // Runs the token script with the user id, the role (empty when null) and the permissions,
        // and uses its trimmed standard output as the bearer token.
        var token = Process.Start(new ProcessStartInfo("bash", [script, user.ToString(), role ?? "", .. permissions])
            { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Trim();
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Each call opens a new scope, so the context reads what the API has saved rather than any
    /// tracked state.
    /// </summary>
    public AppDbContext Db() => Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    // A new type (fee 120, 12 months) and a member of it, Approved unless told not.
    public static async Task<(string TypeId, JsonElement Member)> MemberAsync(HttpClient client, string email, bool approve = true)
    {
        var typeId = await client.PostAsJsonAsync("api/MembershipTypes", new { name = "Gold", fee = 120, durationInMonths = 12 }).Text("id");
        var member = await client.PostAsJsonAsync("api/Members",
            new { firstName = email.Split('@')[0], lastName = "Lovelace", email, membershipTypeId = typeId }).Json();
        // A new member's only payment is the registration one, which PaymentUrl takes as
        // payments[0].
        return (typeId, approve ? await client.PutAsync(PaymentUrl(member, "approve"), null).Json() : member);
    }

    public static string PaymentUrl(JsonElement target, string action) =>
        target.TryGetProperty("payments", out var payments)
            ? $"api/Members/{target.Text("id")}/payments/{payments[0].Text("id")}/{action}"
            : $"api/MembershipRenewal/{target.Text("id")}/payments/{target.GetProperty("payment").Text("id")}/{action}";
}

public static class JsonExtensions
{
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> response) =>
        await (await response).Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<string> Text(this Task<HttpResponseMessage> response, string name) =>
        (await response.Json()).Text(name);

    public static async Task<HttpStatusCode> Status(this Task<HttpResponseMessage> response) => (await response).StatusCode;

    /// <summary>
    /// ToString on a JsonElement gives a string's text and a number's raw JSON, so totalCount reads
    /// as "1".
    /// </summary>
    public static string Text(this JsonElement element, string name) => element.GetProperty(name).ToString();
}
