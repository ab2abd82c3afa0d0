/*
 * Exposes membership types over HTTP for listing, fetching by integer id, creating and updating,
 * with each action behind its own permission policy. Work is delegated to the injected type
 * service. A null lookup becomes 404, argument and invalid-operation exceptions become 400 with
 * their message, and other exceptions are logged and returned as a plain 500.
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
public class MembershipTypesController : ControllerBase
{
    private readonly ILogger<MembershipTypesController> _logger;
    private readonly IMembershipTypeService _membershipTypeService;

    public MembershipTypesController(IMembershipTypeService membershipTypeService, 
        ILogger<MembershipTypesController> logger)
    {
        _membershipTypeService = membershipTypeService;
        _logger = logger;
    }
    
    [HttpGet]
    [Authorize(Policy = "Permissions.MembershipType.View")]
    public async Task<ActionResult<PagedResult<MembershipTypeDto>>> GetMembershipTypes([FromQuery] QueryParameters request)
    {
        try
        {
            var result = await _membershipTypeService.GetAllMembershipTypesAsync(request);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting membership types");
            return StatusCode(500, "Internal server error");
        }
    }

    /// <summary>
    /// Types are keyed by int, and the int constraint keeps non-numeric ids from matching this
    /// route.
    /// </summary>
    [HttpGet("{id:int}")]
    [Authorize(Policy = "Permissions.MembershipType.View")]
    public async Task<ActionResult<MembershipTypeDto>> GetMembershipType(int id)
    {
        try
        {
            var result = await _membershipTypeService.GetMembershipTypeByIdAsync(id);
            if (result == null)
            {
                return NotFound();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting membership type {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
    
     [HttpPost]
    [Authorize(Policy = "Permissions.MembershipType.Create")]
    public async Task<ActionResult<MembershipTypeDto>> CreateMembershipType([FromBody] CreateMembershipTypeDto request)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var result = await _membershipTypeService.CreateMembershipTypeAsync(request);
            // The Location header points at GetMembershipType, using the Id the service assigned
            // to the created type.
            return CreatedAtAction(nameof(GetMembershipType), new { id = result.Id }, result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating membership type");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPut("{id:int}")]
    [Authorize(Policy = "Permissions.MembershipType.Edit")]
    public async Task<ActionResult<MembershipTypeDto>> UpdateMembershipType(int id, [FromBody] UpdateMembershipTypeDto request)
    {
        try
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var result = await _membershipTypeService.UpdateMembershipTypeAsync(id, request);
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
            _logger.LogError(ex, "Error updating membership type {Id}", id);
            return StatusCode(500, "Internal server error");
        }
    }
}
