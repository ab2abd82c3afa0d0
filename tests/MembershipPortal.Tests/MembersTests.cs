/*
 * End-to-end tests of the members API, using an admin client that holds every policy and a staff
 * client bound to a squad. All tests in the class share one ApiFactory and so one database, which
 * is why each uses its own emails. Counts are therefore taken only through searches or a squad of
 * the test's own.
 */
using System.Net;
using System.Net.Http.Json;
using ClosedXML.Excel;
using MembershipPortal.Domain.Entities;
using static MembershipPortal.Tests.ApiFactory;

namespace MembershipPortal.Tests;

public class MembersTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private static readonly Guid User = Guid.NewGuid();
    /// <summary>
    /// Granting every policy name lets this client reach each endpoint, so failures come from the
    /// rules under test, not from authorization.
    /// </summary>
    private readonly HttpClient _client = factory.ClientFor(User, "Admin", Program.Policies);

    private Task<HttpResponseMessage> Post(string email, object typeId, Guid? squadId = null) =>
        _client.PostAsJsonAsync("api/Members", new { firstName = "Grace", lastName = "Hopper", email, membershipTypeId = typeId, squadId });

    [Fact]
    public async Task CreateAndGet_PendingMemberWithFeePayment_And400ForBrokenRules()
    {
        var (typeId, _) = await MemberAsync(_client, "taken@example.com");
        var member = await _client.GetAsync((await Post("grace@example.com", typeId)).Headers.Location).Json();
        var payment = member.GetProperty("payments")[0];
        // The 120 fee comes from the type that MemberAsync creates; the new payment starts
        // Pending.
        Assert.Equal((User.ToString(), 120m, "Pending"),
            (member.Text("createdBy"), payment.GetProperty("amount").GetDecimal(), payment.Text("status")));

        // An unknown type id, an unknown squad, a taken email and a malformed email must each give
        // 400. All four requests are sent as soon as the array is built.
        foreach (var broken in new[] { Post("x@example.com", 99), Post("x@example.com", typeId, Guid.NewGuid()),
                     Post("taken@example.com", typeId), Post("not-an-email", typeId) })
        {
            Assert.Equal(HttpStatusCode.BadRequest, await broken.Status());
        }
    }

    [Fact]
    public async Task ListGetLabelsAndExport_SearchNames_AndLimitNonAdminToTheirSquad()
    {
        var (typeId, outsider) = await MemberAsync(_client, "outsider@example.com");
        var (squad, staff) = (Guid.NewGuid(), Guid.NewGuid());
        var db = factory.Db();
        // Creates the squad and links the staff user to it directly in the database.
        db.AddRange(new Squad { Id = squad, Name = "North" }, new UserSquad { UserId = staff, SquadId = squad });
        db.SaveChanges();
        await _client.PutAsync(PaymentUrl(await Post("north@example.com", typeId, squad).Json(), "approve"), null);

        // The admin search matches the outsider's first name and email, both taken from the
        // email's local part.
        Assert.Equal("1", await _client.GetAsync("api/Members?SearchTerm=outsider").Text("totalCount"));
        var client = factory.ClientFor(staff, "Staff", Program.Policies);
        var page = await client.GetAsync("api/Members").Json();
        // The staff user sees only the member in their own squad.
        Assert.Equal(("1", "north@example.com"), (page.Text("totalCount"), page.GetProperty("items")[0].Text("email")));
        // To staff, another squad's member is 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, await client.GetAsync($"api/Members/{outsider.Text("id")}").Status());
        Assert.Equal("1", await client.GetAsync("api/Members/label-printing").Text("totalCount"));
        var sheet = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync("api/Members/export"))).Worksheet(1);
        // MemberDto's fourth property is Email, so column 4 holds the header and the squad's
        // single member.
        Assert.Equal(["Email", "north@example.com"], sheet.Column(4).CellsUsed().Select(c => c.GetString()));
    }

    [Fact]
    public async Task UpdateAndDelete_TakeTheMemberAndItsPayments_And400Or404WhenAbsent()
    {
        var (typeId, member) = await MemberAsync(_client, "update@example.com");
        var url = $"api/Members/{member.Text("id")}";
        var body = new { firstName = "Augusta", lastName = "King", email = "update@example.com", membershipTypeId = typeId };
        // Resending the member's own email passes the uniqueness check, and updatedBy becomes the
        // caller.
        Assert.Equal(User.ToString(), await _client.PutAsJsonAsync(url, body).Text("updatedBy"));
        // An id with no member, here the user's own id, gives 400 on update rather than 404.
        Assert.Equal(HttpStatusCode.BadRequest, await _client.PutAsJsonAsync($"api/Members/{User}", body).Status());

        Assert.Equal(HttpStatusCode.OK, await _client.DeleteAsync(url).Status());
        Assert.Equal(HttpStatusCode.NotFound, await _client.GetAsync(url).Status());
        // The member's payments are gone after the delete, through the database cascade.
        Assert.Empty(factory.Db().PaymentTransactions.Where(p => p.MemberId == member.GetProperty("id").GetGuid()));
    }

    [Fact]
    public async Task ApproveRejectAndLabels_SettleTheRegistrationOnce_AndPrintApprovedMembersOnly()
    {
        var (_, approved) = await MemberAsync(_client, "approved@example.com");
        // Approval for the 12-month type puts the expiry twelve months ahead; only the date part
        // is compared.
        Assert.Equal(("Approved", DateTime.UtcNow.AddMonths(12).Date),
            (approved.Text("status"), approved.GetProperty("expiryDate").GetDateTime().Date));
        // The payment is no longer Pending, so approving it again gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, await _client.PutAsync(PaymentUrl(approved, "approve"), null).Status());

        var (_, member) = await MemberAsync(_client, "rejected@example.com", approve: false);
        // The reason is sent as a JSON string body.
        var rejected = await _client.PutAsJsonAsync(PaymentUrl(member, "reject"), "Card declined").Json();
        Assert.Equal(("Rejected", "Card declined"),
            (rejected.Text("status"), rejected.GetProperty("payments")[0].Text("rejectionReason")));

        // A large page keeps labels from other tests in the shared database from pushing this one
        // off the page. The items array is compared as raw JSON text.
        var labels = await _client.GetAsync("api/Members/label-printing?PageSize=100").Text("items");
        // Follows the label's field order, starting after the first name "approved".
        Assert.Contains("approved\",\"lastName\":\"Lovelace\",\"address\":null,\"membershipTypeName\":\"Gold", labels);
        // Labels carry no email and only the rejected member's first name contains "rejected", so
        // this proves that member was left out.
        Assert.DoesNotContain("rejected", labels);
    }

    [Fact]
    public async Task Import_CreatesGoodRows_AndNamesTheRowsThatFailed()
    {
        var (typeId, _) = await MemberAsync(_client, "imported@example.com");
        var workbook = new XLWorkbook();
        // The type id is written as text, which the import reads with GetString and int.Parse.
        workbook.AddWorksheet().Cell(1, 1).InsertData(new[]
        {
            new object[] { "FirstName", "LastName", "Email", "MembershipTypeId" },
            new object[] { "Alan", "Turing", "alan@example.com", typeId },
            new object[] { "", "Nameless", "nameless@example.com", typeId },
            new object[] { "Taken", "Email", "imported@example.com", typeId }
        });
        var file = new MemoryStream();
        workbook.SaveAs(file);
        var form = new MultipartFormDataContent { { new ByteArrayContent(file.ToArray()), "file", "members.xlsx" } };
        var result = await _client.PostAsync("api/Members/import", form).Json();

        // Three data rows sit under the header. Row 2 is imported, row 3 fails Required on its
        // blank first name, and row 4 fails on its taken email.
        Assert.Equal(("3", "1"), (result.Text("totalRows"), result.Text("importedCount")));
        Assert.Equal(["Row 3", "Row 4"], result.GetProperty("errors").EnumerateArray().Select(e => e.GetString()![..5]));
        // The search term matches the imported row's email.
        Assert.Equal("1", await _client.GetAsync("api/Members?SearchTerm=alan@").Text("totalCount"));
    }
}
