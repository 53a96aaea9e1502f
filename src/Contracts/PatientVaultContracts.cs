/*
 * The patient vault's service contract and the DTOs its mappers build.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;

namespace Melteria.MiniEmr.PatientVault;

/// <summary>
/// Read-only view of one patient for the vault: a header and a page of visits, each wrapped in
/// ResultDto.
/// </summary>
public interface IPatientVaultAppService
{
    Task<ResultDto<VaultPatientHeaderDto>> GetHeaderAsync(Guid patientId);

    Task<ResultDto<PagedResultDto<VaultVisitDto>>> GetVisitsAsync(GetVaultVisitsDto input);
}

/// <summary>
/// SkipCount and MaxResultCount come from PagedResultRequestDto; for example, SkipCount 20 with
/// MaxResultCount 10 asks for the third page of ten.
/// </summary>
public class GetVaultVisitsDto : PagedResultRequestDto
{
    public Guid PatientId { get; set; }
}

public sealed record VaultPatientHeaderDto(
    Guid Id,
    string FullName,
    string? Code,
    string Gender,
    DateTime? DateOfBirth,
    string? IdentityTypeValue);

public sealed record VaultVisitDto(
    Guid Id,
    string Code,
    DateTime OrderDate,
    string Status,
    string Branches,
    string? ReferringPhysicianName,
    string? Diagnosis,
    bool IsOtherBranch,
    List<VaultServiceDto> Services,
    List<VaultAttachmentDto> Attachments);

/// <summary>
/// LabResult is nullable, so a service can be listed without any lab state.
/// </summary>
public sealed record VaultServiceDto(
    Guid OrderServiceId,
    Guid ServiceId,
    string ServiceName,
    string Status,
    string? ModalityName,
    List<VaultReportDto> Reports,
    List<VaultLabAnswerDto> LabAnswers,
    VaultLabResultDto? LabResult);

public sealed record VaultAttachmentDto(Guid FileId, string FileName, bool IsMedical);

public sealed record VaultReportDto(string AccessionNumber, string StudyStatus, bool IsReported, string? ReportFilePath);

public sealed record VaultLabAnswerDto(string QuestionTitle, string Value, bool IsChronic);

/// <summary>
/// Mirrors LabOrderLineEntity's state, with its enums turned into strings. Current is nullable
/// because a line's CurrentVersion stays 0 until its first result arrives.
/// </summary>
public sealed record VaultLabResultDto(
    string Status,
    string? StatusName,
    string? GtsStatusName,
    string? StatusReason,
    DateTime? StatusAt,
    string? Barcode,
    string OrderError,
    string? OrderErrorReason,
    bool IsPaid,
    bool IsLocked,
    VaultLabResultVersionDto? Current,
    List<VaultLabResultVersionDto> History);

/// <summary>
/// Mirrors LabResultVersionEntity; SupersededAt stays null while the version is current.
/// </summary>
public sealed record VaultLabResultVersionDto(
    int Version,
    bool IsCurrent,
    bool IsCorrection,
    DateTime ReceivedAt,
    DateTime? SupersededAt,
    bool HasReport,
    bool HasCritical,
    List<VaultLabValueDto> Values);

/// <summary>
/// IsCritical and IsAbnormal have no field in LabResultValueObject, which carries only Flag.
/// </summary>
public sealed record VaultLabValueDto(
    string? Code,
    string? Name,
    string? Value,
    string? Unit,
    string? Range,
    string? Flag,
    bool IsCritical,
    bool IsAbnormal);
