/*
 * Exposes membership renewals over HTTP: listing them, fetching one, creating, updating, deleting,
 * listing pending ones, and approving or rejecting a renewal's payment transaction. Each action
 * checks its own permission policy, hands the request to the injected renewal service, and turns
 * the outcome into a status code. Exceptions from the service are mapped the same way across
 * actions: argument and invalid-operation errors become 400 with the exception's message, and
 * anything else is logged and answered with a bare 500. Create and approve also read the caller's
 * Guid from the NameIdentifier claim and pass it to the service.
 */
using System.Security.Claims;
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MembershipPortal.WebApi.Controllers;

/// <summary>
/// The class-level Authorize requires an authenticated caller, and each action's policy adds its
/// own permission check on top of that.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class MembershipRenewalController : ControllerBase
{
    private readonly ILogger<MembershipRenewalController> _logger;
    private readonly IMembershipRenewalService _membershipRenewalService;

    public MembershipRenewalController(ILogger<MembershipRenewalController> logger, 
        IMembershipRenewalService membershipRenewalService)
    {
        _logger = logger;
        _membershipRenewalService = membershipRenewalService;
    }
    
    [HttpGet]
    [Authorize(Policy = "Permissions.MembershipRenewal.View")]
    public async Task<ActionResult<PagedResult<MembershipRenewalDto>>> GetMembershipRenewal([FromQuery] QueryParameters request)
    {
        try
        {
            var result = await _membershipRenewalService.GetRenewalsAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Membership Renewals");
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// Because of the Guid route constraint, an id that is not a Guid does not match this route and
    /// never reaches the action.
    /// </summary>
    [HttpGet("{id:Guid}")]
    [Authorize(Policy = "Permissions.MembershipRenewal.View")]
    public async Task<ActionResult<MembershipRenewalDto>> GetMembershipRenewal(Guid id)
    {
        try
        {
            var result = await _membershipRenewalService.GetRenewalByIdAsync(id);
            // A null from the service means no renewal has that id, so the client gets 404 rather
            // than an error response.
            if (result == null)
            {
                return NotFound();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Membership Renewal {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpPut("{id:Guid}")]
    [Authorize(Policy = "Permissions.MembershipRenewal.Edit")]
    public async Task<ActionResult<MembershipRenewalDto>> UpdateMembershipRenewalAsync(Guid id, [FromBody] UpdateMembershipRenewalDto requestDto)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var result = await _membershipRenewalService.UpdateRenewalAsync(id, requestDto);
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
            _logger.LogError(ex, "Error updating Membership Renewal {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost]
    [Authorize(Policy = "Permissions.MembershipRenewal.Create")]
    public async Task<ActionResult<MembershipRenewalDto>> CreateMembershipRenewal([FromBody] CreateMembershipRenewalDto request)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            
            // The caller's id must be a Guid in the NameIdentifier claim. If the claim is absent,
            // empty or not a Guid, the request ends with 401 before the service is called.
            var identifier = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(identifier) || !Guid.TryParse(identifier, out var userId))
            {
                return Unauthorized("User identifier is missing or invalid.");
            }

            var result = await _membershipRenewalService.CreateRenewalAsync(request, userId);
            // Both GET actions are named GetMembershipRenewal. The Location header is built from
            // that name and the new renewal's Id, which points at the single-item route.
            return CreatedAtAction(nameof(GetMembershipRenewal), new { id = result.Id }, result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Membership Renewal");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpDelete("{id:Guid}")]
    [Authorize(Policy = "Permissions.MembershipRenewal.Delete")]
    public async Task<ActionResult<object>> DeleteMemberRenewalAsync(Guid id)
    {
        try
        {
            var success = await _membershipRenewalService.DeleteRenewalAsync(id);
            // The service reports a missing renewal by returning false instead of throwing, and
            // that maps to 404. An InvalidOperationException from the service maps to 400 with its
            // message.
            if (success)
            {
                return Ok("Membership Renewal deleted successfully");
            }

            return NotFound("Membership Renewal not found");
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting Membership Renewal");
            return StatusCode(500, "Internal server error");
        }
    }
    
    /// <summary>
    /// This takes the same paging input and returns the same result shape as the full list, but it
    /// calls the service's pending query and needs its own ViewPending permission.
    /// </summary>
    [HttpGet("pending")]
    [Authorize(Policy = "Permissions.MembershipRenewal.ViewPending")]
    public async Task<ActionResult<PagedResult<MembershipRenewalDto>>> GetPendingMembershipRenewal([FromQuery] QueryParameters request)
    {
        try
        {
            var result = await _membershipRenewalService.GetPendingRenewalsAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Membership Renewals");
            return StatusCode(500, "Internal server error");
        }
    }
    
    /// <summary>
    /// paymentTransactionId has no route constraint, so it is turned into a Guid by model binding
    /// rather than by route matching.
    /// </summary>
    [HttpPut("{id:Guid}/payments/{paymentTransactionId}/approve")]
    [Authorize(Policy = "Permissions.MembershipRenewal.Approve")]
    public async Task<ActionResult<MembershipRenewalDto>> ApproveMembershipRenewalAsync(Guid id, Guid paymentTransactionId)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var identifier = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(identifier) || !Guid.TryParse(identifier, out var userId))
            {
                return Unauthorized("User identifier is missing or invalid.");
            }
            
            // The approver's id taken from the claims is passed along with the renewal id and the
            // payment transaction id.
            var result = await _membershipRenewalService.ApproveRenewalAsync(id, paymentTransactionId, userId);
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
            _logger.LogError(ex, "Error Approving Membership Renewal {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpPut("{id:Guid}/payments/{paymentTransactionId}/reject")]
    [Authorize(Policy = "Permissions.MembershipRenewal.Reject")]
    public async Task<ActionResult<bool>> RejectMembershipRenewalAsync(Guid id, Guid paymentTransactionId, [FromBody] string reason)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The service call yields either success or an exception. The response carries a fixed
            // confirmation text, not the renewal.
            await _membershipRenewalService.RejectRenewalAsync(id, paymentTransactionId, reason);
            return Ok("Membership Renewal rejected successfully");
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
            _logger.LogError(ex, "Error Rejecting Membership Renewal {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
}
