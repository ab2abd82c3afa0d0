using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MembershipPortal.Tests;

public class MembershipTypesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    private readonly HttpClient _client;

    public MembershipTypesTests(ApiFactory factory)
    {
        _factory = factory;
        _client = factory.ClientFor(Guid.NewGuid(), null, "Permissions.MembershipType.View",
            "Permissions.MembershipType.Create", "Permissions.MembershipType.Edit");
    }

    [Fact]
    public async Task Create_Returns201WithLocation_And400ForEmptyName()
    {
        var response = await _client.PostAsJsonAsync("api/MembershipTypes", new { name = "Gold", fee = 100, durationInMonths = 12 });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var created = await _client.GetFromJsonAsync<JsonElement>(response.Headers.Location);
        Assert.Equal("Gold", created.GetProperty("name").GetString());

        var empty = await _client.PostAsJsonAsync("api/MembershipTypes", new { name = "", fee = 100, durationInMonths = 12 });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Get_Returns404WhenAbsent()
    {
        var response = await _client.GetAsync("api/MembershipTypes/9999");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task List_FiltersByName()
    {
        await _factory.CreateTypeAsync(new { name = "Junior Listed", fee = 10, durationInMonths = 6 });
        await _factory.CreateTypeAsync(new { name = "Senior Listed", fee = 20, durationInMonths = 6 });

        var page = await _client.GetFromJsonAsync<JsonElement>("api/MembershipTypes?SearchTerm=Junior&PageSize=5");
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal("Junior Listed", page.GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Update_ChangesType_And400ForAbsentId()
    {
        var id = await _factory.CreateTypeAsync(new { name = "Family", fee = 50, durationInMonths = 12 });
        var changed = new { name = "Family Plus", fee = 60, durationInMonths = 24, isActive = false };

        var response = await _client.PutAsJsonAsync($"api/MembershipTypes/{id}", changed);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var type = await _client.GetFromJsonAsync<JsonElement>($"api/MembershipTypes/{id}");
        Assert.Equal(24, type.GetProperty("durationInMonths").GetInt32());
        Assert.False(type.GetProperty("isActive").GetBoolean());

        var absent = await _client.PutAsJsonAsync("api/MembershipTypes/9999", changed);
        Assert.Equal(HttpStatusCode.BadRequest, absent.StatusCode);
    }

    [Fact]
    public async Task NoToken_Is401_AndTokenWithoutPermission_Is403()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("api/MembershipTypes")).StatusCode);
        var other = _factory.ClientFor(Guid.NewGuid(), "Admin", "Permissions.Member.View");
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("api/MembershipTypes")).StatusCode);
    }
}
