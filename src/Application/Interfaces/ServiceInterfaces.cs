/*
 * Service contracts for membership types, members, squads, Excel transfer and renewals. Guid
 * arguments named createdBy, updatedBy or processedBy are the acting user's id and are stored on
 * the records. A null squadId means no squad filter, and a nullable result means the id was not
 * found. List methods page and search through QueryParameters.
 */
using MembershipPortal.Application.DTOs;
using MembershipPortal.Domain.Common.Models;

namespace MembershipPortal.Application.Interfaces;

public interface IMembershipTypeService
{
    Task<PagedResult<MembershipTypeDto>> GetAllMembershipTypesAsync(QueryParameters request);
    Task<MembershipTypeDto?> GetMembershipTypeByIdAsync(int id);
    Task<MembershipTypeDto> CreateMembershipTypeAsync(CreateMembershipTypeDto request);
    Task<MembershipTypeDto> UpdateMembershipTypeAsync(int id, UpdateMembershipTypeDto request);
}

public interface IMemberService
{
    Task<PagedResult<MemberDto>> GetAllMembersAsync(QueryParameters request, Guid? squadId);
    Task<MemberDetailDto?> GetMemberByIdAsync(Guid id);
    Task<MemberDetailDto> CreateMemberAsync(CreateMemberDto request, Guid createdBy);
    Task<MemberDetailDto> UpdateMemberAsync(Guid id, UpdateMemberDto request, Guid updatedBy);
    Task<bool> DeleteMemberByIdAsync(Guid id);
    /// <summary>
    /// Approving or rejecting names the payment being settled, and the call fails unless that id is
    /// the pending payment of this registration or renewal.
    /// </summary>
    Task<MemberDetailDto> ApproveRegistrationAsync(Guid id, Guid paymentTransactionId, Guid processedBy);
    Task<MemberDetailDto> RejectRegistrationAsync(Guid id, Guid paymentTransactionId, string reason);
    Task<PagedResult<MemberLabelPrintingDto>> GetMembersForLabelPrintingAsync(QueryParameters request, Guid? squadId);
}

public interface ISquadService
{
    Task<Guid?> GetUserSquadAsync(Guid userId);
}

public interface IExcelService
{
    Task<ImportResultDto> ImportMembersFromExcelAsync(Stream stream, Guid createdBy);
    /// <summary>
    /// Returns workbook bytes for one page of the member list, under the same query and squad.
    /// </summary>
    Task<byte[]> ExportMembersToExcelAsync(QueryParameters request, Guid? squadId);
}

public interface IMembershipRenewalService
{
    Task<PagedResult<MembershipRenewalDto>> GetRenewalsAsync(QueryParameters request);
    Task<PagedResult<MembershipRenewalDto>> GetPendingRenewalsAsync(QueryParameters request);
    Task<MembershipRenewalDto?> GetRenewalByIdAsync(Guid id);
    Task<MembershipRenewalDto> CreateRenewalAsync(CreateMembershipRenewalDto request, Guid createdBy);
    Task<MembershipRenewalDto> UpdateRenewalAsync(Guid id, UpdateMembershipRenewalDto request);
    Task<bool> DeleteRenewalAsync(Guid id);
    Task<MembershipRenewalDto> ApproveRenewalAsync(Guid id, Guid paymentTransactionId, Guid processedBy);
    Task<MembershipRenewalDto> RejectRenewalAsync(Guid id, Guid paymentTransactionId, string reason);
}
