/*
 * Integration tests cover the membership type endpoints, including their validation errors and
 * authorization. CRUD checks use a client built with Program.Policies, while the auth test uses a
 * client with no token and one holding a single unrelated permission.
 */
using System.Net;
using System.Net.Http.Json;

namespace MembershipPortal.Tests;

public class MembershipTypesTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private readonly HttpClient _client = factory.ClientFor(Guid.NewGuid(), null, Program.Policies);

    /// <summary>
    /// Only the name varies between calls, so an empty name tests validation alone.
    /// </summary>
    private Task<HttpResponseMessage> Post(string name) =>
        _client.PostAsJsonAsync("api/MembershipTypes", new { name, fee = 50, durationInMonths = 12 });

    [Fact]
    public async Task CreateGetListUpdate_AndTheir400And404()
    {
        var id = await _client.GetAsync((await Post("Junior")).Headers.Location).Text("id");
        await Post("Senior");
        // "Jun" matches Junior but not Senior, so the count is 1.
        Assert.Equal("1", await _client.GetAsync("api/MembershipTypes?SearchTerm=Jun").Text("totalCount"));
        var changed = new { name = "Youth", fee = 60, durationInMonths = 24, isActive = false };
        Assert.Equal("False", await _client.PutAsJsonAsync($"api/MembershipTypes/{id}", changed).Text("isActive"));

        Assert.Equal(HttpStatusCode.BadRequest, await Post("").Status());
        // Id 99 gives 400 on PUT and 404 on GET.
        Assert.Equal(HttpStatusCode.BadRequest, await _client.PutAsJsonAsync("api/MembershipTypes/99", changed).Status());
        Assert.Equal(HttpStatusCode.NotFound, await _client.GetAsync("api/MembershipTypes/99").Status());
    }

    [Fact]
    public async Task NoToken_Is401_AndTokenWithoutPermission_Is403()
    {
        // A client straight from CreateClient sends no token.
        Assert.Equal(HttpStatusCode.Unauthorized, await factory.CreateClient().GetAsync("api/MembershipTypes").Status());
        // An Admin client with only Permissions.Member.View is authenticated but still forbidden.
        var other = factory.ClientFor(Guid.NewGuid(), "Admin", "Permissions.Member.View");
        Assert.Equal(HttpStatusCode.Forbidden, await other.GetAsync("api/MembershipTypes").Status());
    }
}
