/*
 * Moves members between Excel workbooks and the member service. Import reads the headers, builds a
 * CreateMemberDto per row, validates it and hands it to CreateMemberAsync. Rows therefore pass the
 * same type, squad and email checks as an API create, and each saved row stays saved whatever
 * later rows do. Export takes one page from GetAllMembersAsync and writes it as a table.
 */
using System.ComponentModel.DataAnnotations;
using ClosedXML.Excel;
using MembershipPortal.Application.DTOs;
using MembershipPortal.Application.Interfaces;
using MembershipPortal.Domain.Common.Models;

namespace MembershipPortal.Application.Services;

public class ExcelService(IMemberService memberService) : IExcelService
{
    // Row 1 of the first sheet names the columns; each further row is created like a new member.
    public async Task<ImportResultDto> ImportMembersFromExcelAsync(Stream stream, Guid createdBy)
    {
        using var workbook = new XLWorkbook(stream);
        var sheet = workbook.Worksheet(1);
        // Maps header text to column number, so columns may come in any order and unknown headers
        // are ignored. A repeated header makes ToDictionary throw before any row is read.
        var columns = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
        var result = new ImportResultDto();
        foreach (var row in sheet.RowsUsed().Skip(1))
        {
            result.TotalRows++;
            // Returns null when the header is absent or the cell is empty, so a blank first name
            // becomes "" and then fails the Required check.
            string? Cell(string name) =>
                columns.TryGetValue(name, out var column) && !row.Cell(column).IsEmpty() ? row.Cell(column).GetString() : null;
            try
            {
                var member = new CreateMemberDto
                {
                    FirstName = Cell("FirstName") ?? "",
                    LastName = Cell("LastName") ?? "",
                    Email = Cell("Email") ?? "",
                    PhoneNumber = Cell("PhoneNumber"),
                    Address = Cell("Address"),
                    MembershipTypeId = int.Parse(Cell("MembershipTypeId") ?? "0"),
                    SquadId = Cell("SquadId") is { } squadId ? Guid.Parse(squadId) : null
                };
                // Passing true also runs the EmailAddress check. CreateMemberAsync throws its
                // type, squad and email errors before adding anything to the context, so a
                // rejected row leaves nothing pending for the next row's save.
                Validator.ValidateObject(member, new ValidationContext(member), true);
                await memberService.CreateMemberAsync(member, createdBy);
                result.ImportedCount++;
            }
            catch (Exception ex) when (ex is ValidationException or InvalidOperationException or FormatException)
            {
                // RowNumber counts the header, so the first data row reports as Row 2.
                result.Errors.Add($"Row {row.RowNumber()}: {ex.Message}");
            }
        }

        return result;
    }

    // The members that the member list returns for the same query and squad, under a header row.
    public async Task<byte[]> ExportMembersToExcelAsync(QueryParameters request, Guid? squadId)
    {
        var members = await memberService.GetAllMembersAsync(request, squadId);
        using var workbook = new XLWorkbook();
        // InsertTable writes one column per public MemberDto property, in declaration order, under
        // a header row, so Email lands in column 4.
        workbook.AddWorksheet("Members").Cell(1, 1).InsertTable(members.Items);
        using var content = new MemoryStream();
        workbook.SaveAs(content);
        return content.ToArray();
    }
}
