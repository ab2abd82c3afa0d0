/*
 * Serves member records over HTTP under api/members, and each action adds a permission policy to
 * the class-wide authentication requirement. Reads, exports and label listings are limited by
 * squad. A caller without the Admin role gets the squad id that the squad service returns for
 * their user id, and that id goes to the member or Excel service as a filter; Admins pass null.
 * Create, update, import and approve also pass the caller's id, taken from the NameIdentifier
 * claim. Each action maps its own failures: where caught, ArgumentException and
 * InvalidOperationException messages become 400, and anything else is logged and answered with
 * 500.
 */
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MembershipPortal.WebApi.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class MembersController : ControllerBase
{
    private readonly IExcelService _excelService;
    private readonly ILogger<MembersController> _logger;
    private readonly IMemberService _memberService;
    private readonly ISquadService _squadService;

    public MembersController(ILogger<MembersController> logger, IMemberService memberService, IExcelService excelService, ISquadService squadService)
    {
        _logger = logger;
        _memberService = memberService;
        _excelService = excelService;
        _squadService = squadService;
    }

    [HttpGet]
    [Authorize(policy: "Permissions.Member.View")]
    public async Task<ActionResult<PagedResult<MemberDto>>> GetMembers([FromQuery] QueryParameters request)
    {
        try
        {
            // If the NameIdentifier claim is absent, the value falls back to an empty string,
            // which Guid.Parse rejects with a FormatException; the general catch below then
            // answers 500.
            var userId = Guid.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "");
            // Roles come straight from the Role claims. Only the exact value Admin, which
            // List.Contains compares case-sensitively, leaves userSquadId null, so the member
            // service gets no squad filter.
            var roles = User.FindAll(System.Security.Claims.ClaimTypes.Role).Select(c => c.Value).ToList();
            Guid? userSquadId = null;
            if (!roles.Contains("Admin"))
            {
                userSquadId = await _squadService.GetUserSquadAsync(userId);
            }
            
            var members = await _memberService.GetAllMembersAsync(request, userSquadId);

            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Members");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("{id:Guid}")]
    [Authorize(policy: "Permissions.Member.View")]
    public async Task<ActionResult<MemberDetailDto>> GetMember(Guid id)
    {
        try
        {
            var member = await _memberService.GetMemberByIdAsync(id);

            if (member == null) return NotFound();
            // The squad check runs only after the member is found. When a squad id comes back and
            // differs from the member's, the answer is 404, the same as for a missing id, so the
            // caller can't tell the two cases apart. A null squad id, as for Admin, skips the
            // comparison.
            if (await UserSquadAsync() is { } squadId && member.SquadId != squadId) return NotFound();

            return Ok(member);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Member {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPut("{id:Guid}")]
    [Authorize(policy: "Permissions.Member.Edit")]
    public async Task<ActionResult<MemberDetailDto>> UpdateMemberAsync(Guid id, [FromBody] UpdateMemberDto requestDto)
    {
        try
        {
            // With ApiController, invalid models are normally rejected with 400 before the action
            // runs, so this check matters only where that automatic response is switched off.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = Guid.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "");
            
            // The editor's id goes with the update. ArgumentException and
            // InvalidOperationException from the service both become 400 with their message, and
            // subclasses such as ArgumentNullException are caught here too.
            var result = await _memberService.UpdateMemberAsync(id, requestDto, userId);

            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating member {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost]
    [Authorize(policy: "Permissions.Member.Create")]
    public async Task<ActionResult<MemberDetailDto>> CreateMember([FromBody] CreateMemberDto request)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = Guid.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "");
            var result = await _memberService.CreateMemberAsync(request, userId);

            // Answers 201 with the created detail as the body and a Location header built from
            // GetMember's route and the new id.
            return CreatedAtAction(nameof(GetMember), new { id = result.Id }, result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating member");
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpDelete("{id:Guid}")]
    [Authorize(policy: "Permissions.Member.Delete")]
    public async Task<ActionResult<object>> DeleteMemberAsync(Guid id)
    {
        try
        {
            // The service's boolean chooses the status: true gives 200 and false gives 404, while
            // an InvalidOperationException from the service gives 400 with its message.
            var result = await _memberService.DeleteMemberByIdAsync(id);
            if (result)
            {
                return Ok("Member deleted successfully");
            }

            return NotFound("Member not found");
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting member");
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpPost("import")]
    [Authorize(policy: "Permissions.Member.Create")]
    public async Task<ActionResult<ImportResultDto>> ImportMembers(IFormFile file)
    {
        // An empty upload is refused before any parsing. This check sits outside the try, so it is
        // never logged.
        if (file.Length == 0)
            return BadRequest("No file uploaded.");

        try
        {
             var userId = Guid.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "");
             // await using disposes the upload stream once the Excel service is done with it, even
             // when the import throws.
             await using var stream = file.OpenReadStream();
             var result = await _excelService.ImportMembersFromExcelAsync(stream, userId);
             return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing members from Excel file");
            return StatusCode(500, "An error occurred while processing the file.");
        }
    }

    [HttpGet("export")]
    [Authorize(policy: "Permissions.Member.View")]
    public async Task<ActionResult> ExportMembers([FromQuery] QueryParameters request)
    {
        try
        {
             // The export service receives the same squad filter that UserSquadAsync yields for
             // the other reads, with null for Admin.
             var content = await _excelService.ExportMembersToExcelAsync(request, await UserSquadAsync());
             // The name carries the server's local time as 14 digits from year to second, so two
             // exports get the same name only when made within the same second.
             var fileName = $"Members_List_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
             // This is the standard MIME type for an .xlsx workbook, which lets the client open
             // the download as a spreadsheet.
             var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
             
             return File(content, contentType, fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting members to Excel file");
            return StatusCode(500, "An error occurred while processing the file.");
        }
    }

    [HttpPut("{id:Guid}/payments/{paymentTransactionId}/approve")]
    [Authorize(policy: "Permissions.Member.Approve")]
    public async Task<ActionResult<MemberDetailDto>> ApproveMemberRegistrationAsync(Guid id, Guid paymentTransactionId)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            
            // Here the claim is parsed with TryParse, so a missing or non-Guid identifier yields
            // 401 rather than the 500 that Guid.Parse produces in the other actions.
            var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userIdStr) || !Guid.TryParse(userIdStr, out var userId))
            {
                return Unauthorized("User identifier is missing or invalid.");
            }
           
            // The approver's id goes to the service along with the member and payment transaction
            // ids taken from the route.
            var result = await _memberService.ApproveRegistrationAsync(id, paymentTransactionId, userId);
            
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error Approving Member Registration {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPut("{id:Guid}/payments/{paymentTransactionId}/reject")]
    [Authorize(policy: "Permissions.Member.Reject")]
    public async Task<ActionResult<MemberDetailDto>> RejectMemberRegistrationAsync(Guid id, Guid paymentTransactionId, [FromBody] string reason)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            
            // The reason is bound from the request body as a JSON string and passed on without the
            // caller's id.
            var result = await _memberService.RejectRegistrationAsync(id, paymentTransactionId, reason);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error Approving Member Registration {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpGet("label-printing")]
    [Authorize(policy: "Permissions.Member.View")]
    public async Task<ActionResult<PagedResult<MemberLabelPrintingDto>>> GetMembersForLabelPrinting([FromQuery] QueryParameters request)
    {
        try
        {
            // Label data is limited by squad the same way, through UserSquadAsync.
            var members = await _memberService.GetMembersForLabelPrintingAsync(request, await UserSquadAsync());

            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Members");
            return StatusCode(500, "Internal server error");
        }
    }

    // As in GetMembers: the squad that limits a user without role Admin.
    private async Task<Guid?> UserSquadAsync() => User.IsInRole("Admin") ? null
        : await _squadService.GetUserSquadAsync(Guid.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? ""));
}
