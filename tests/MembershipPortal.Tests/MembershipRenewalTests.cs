/*
 * Integration tests run the membership renewal API end to end through the shared ApiFactory
 * fixture. Each test creates members with MemberAsync, posts a renewal for one with Post, and then
 * checks the result in one of two ways: by reading responses back as JSON, or by querying the
 * database directly through factory.Db(). Each test uses its own email addresses, so the Single
 * lookup by email still finds exactly one member when the tests share one fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static MembershipPortal.Tests.ApiFactory;

namespace MembershipPortal.Tests;

public class MembershipRenewalTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// One client, built with Program.Policies, serves every test in the class.
    /// </summary>
    private readonly HttpClient _client = factory.ClientFor(Guid.NewGuid(), null, Program.Policies);

    /// <summary>
    /// The memberId comes from the member's "id" property, and typeId is sent exactly as it is
    /// given.
    /// </summary>
    private Task<HttpResponseMessage> Post(JsonElement member, object typeId) =>
        _client.PostAsJsonAsync("api/MembershipRenewal", new { memberId = member.Text("id"), membershipTypeId = typeId });

    [Fact]
    public async Task Create_MakesPendingRenewalWithFeePayment_ForApprovedMembersOnly()
    {
        var (typeId, member) = await MemberAsync(_client, "create@example.com");
        // Follows the Location header of the created renewal and reads its nested payment.
        var payment = (await _client.GetAsync((await Post(member, typeId)).Headers.Location).Json()).GetProperty("payment");
        // Amount and status are compared together as a tuple, so one assertion covers both.
        Assert.Equal((120m, "Pending"), (payment.GetProperty("amount").GetDecimal(), payment.Text("status")));

        // A member left unapproved must not be able to create a renewal.
        var (_, pending) = await MemberAsync(_client, "pending@example.com", approve: false);
        Assert.Equal(HttpStatusCode.BadRequest, await Post(pending, typeId).Status());
    }

    [Fact]
    public async Task RejectGetListAndPending_StoreTheReason_AndLeaveOutSettledRenewals()
    {
        var (typeId, member) = await MemberAsync(_client, "open@example.com");
        var (_, other) = await MemberAsync(_client, "rejected@example.com");
        var (open, rejected) = (await Post(member, typeId).Json(), await Post(other, typeId).Json());
        // The reject response is not checked here; the GET that follows shows whether the status
        // and reason were stored.
        await _client.PutAsJsonAsync(PaymentUrl(rejected, "reject"), "No funds");
        var stored = await _client.GetAsync($"api/MembershipRenewal/{rejected.Text("id")}").Json();
        Assert.Equal(("Rejected", "No funds"), (stored.Text("status"), stored.GetProperty("payment").Text("rejectionReason")));

        // Only the second member's email contains "rejected", so exactly one renewal should match.
        Assert.Equal("1", await _client.GetAsync("api/MembershipRenewal?SearchTerm=rejected").Text("totalCount"));
        // A large page size keeps paging from hiding the open renewal when the database holds
        // renewals from other tests.
        var pending = await _client.GetAsync("api/MembershipRenewal/pending?PageSize=100").Text("items");
        Assert.Contains(open.Text("id"), pending);
        Assert.DoesNotContain(rejected.Text("id"), pending);
    }

    [Fact]
    public async Task UpdateThenApprove_ExtendExpiryWithTheNewType_AndRefuseWhatIsNoLongerPending()
    {
        var (_, member) = await MemberAsync(_client, "approve@example.com");
        // The type comes from a second MemberAsync call, and the check after approval shows the
        // member moved onto it.
        var (typeId, _) = await MemberAsync(_client, "other@example.com");
        var renewal = await Post(member, typeId).Json();
        var url = $"api/MembershipRenewal/{renewal.Text("id")}";
        var body = new { membershipTypeId = typeId, amount = 99.5, reference = "BANK-1" };
        Assert.Equal("BANK-1", (await _client.PutAsJsonAsync(url, body).Json()).GetProperty("payment").Text("reference"));

        Assert.Equal("Approved", await _client.PutAsync(PaymentUrl(renewal, "approve"), null).Text("status"));
        var stored = factory.Db().Members.Single(m => m.Email == "approve@example.com");
        Assert.Equal(typeId, stored.MembershipTypeId.ToString());
        // Expiry should move twelve months past the member's earlier expiry, allowing one second
        // of difference.
        Assert.Equal(member.GetProperty("expiryDate").GetDateTime().AddMonths(12), stored.ExpiryDate!.Value, TimeSpan.FromSeconds(1));

        // After approval the renewal is no longer pending, so updating it returns 400; an unknown
        // id also returns 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, await _client.PutAsJsonAsync(url, body).Status());
        Assert.Equal(HttpStatusCode.BadRequest, await _client.PutAsJsonAsync($"api/MembershipRenewal/{Guid.NewGuid()}", body).Status());
    }

    [Fact]
    public async Task Delete_RemovesRenewalAndPayment_ThenIs404()
    {
        var (typeId, member) = await MemberAsync(_client, "delete@example.com");
        var id = (await Post(member, typeId).Json()).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.OK, await _client.DeleteAsync($"api/MembershipRenewal/{id}").Status());
        // A second delete of the same id must return 404.
        Assert.Equal(HttpStatusCode.NotFound, await _client.DeleteAsync($"api/MembershipRenewal/{id}").Status());
        // The payment rows linked to the renewal must be removed along with it.
        Assert.Empty(factory.Db().PaymentTransactions.Where(p => p.MembershipRenewalId == id));
    }
}
