/*
 * Turns patient and order data into vault DTOs. Visit mapping first decides once whether the order
 * lies outside the enforced branch. It then passes that flag to each service mapping. An
 * other-branch visit keeps its identity, branches, services and statuses but loses its diagnosis,
 * attachments, reports, lab answers and lab results.
 */
using Melteria.MiniEmr.LabAnswers;
using Melteria.MiniEmr.LabResults;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.UserManagement.Patient;

namespace Melteria.MiniEmr.PatientVault;

public static class PatientVaultMapper
{
    public static VaultPatientHeaderDto ToVaultHeaderDto(this PatientDto source)
    {
        // Blank name parts are skipped, so the parts A, null and B give "A B".
        var name = string.Join(" ", new[] { source.FirstName, source.MiddleName, source.LastName }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        return new VaultPatientHeaderDto(source.Id, name, source.Code, source.Gender.ToString(), source.DateOfBirth, source.IdentityTypeValue);
    }

    public static bool IsOtherBranch(this OrderEntity source, Guid? enforcedBranchId)
    {
        // Without an enforced branch, no visit is other-branch. Otherwise one service in that
        // branch is enough, so an order with services in branches A and B is visible to B. An
        // order with no services counts as other-branch.
        return enforcedBranchId.HasValue
            && !source.Services.Any(x => x.BranchId == enforcedBranchId.Value);
    }

    public static VaultVisitDto ToVaultVisitDto(
        this OrderEntity source,
        Guid? enforcedBranchId,
        IReadOnlyDictionary<Guid, IReadOnlyCollection<OrderServiceWorklistValueObject>> worklistItemsByServiceId,
        IReadOnlyDictionary<Guid, IReadOnlyCollection<LabAnswerDto>>? labAnswersByServiceId = null,
        IReadOnlyDictionary<Guid, VaultLabResultDto>? labResultsByServiceId = null)
    {
        var isOtherBranch = source.IsOtherBranch(enforcedBranchId);
        // Lists each non-blank branch name of the order once, separated by commas.
        var branches = string.Join(", ", source.Services
            .Select(x => x.BranchName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct());

        var services = source.Services
            .Select(x => x.ToVaultServiceDto(
                isOtherBranch,
                worklistItemsByServiceId,
                labAnswersByServiceId,
                labResultsByServiceId))
            .ToList();
        // Plain files are flagged false and medical files true, and a null collection counts as
        // empty.
        var attachments = isOtherBranch
            ? []
            : (source.AttachedFiles ?? [])
                .Select(x => new VaultAttachmentDto(x.FileId, x.FileName, false))
                .Concat((source.MedicalAttachedFiles ?? [])
                    .Select(x => new VaultAttachmentDto(x.FileId, x.FileName, true)))
                .ToList();

        return new VaultVisitDto(
            source.Id,
            source.Code,
            source.OrderDate,
            source.Status.ToString(),
            branches,
            source.ReferringPhysician?.Name,
            isOtherBranch ? null : source.Diagnosis,
            isOtherBranch,
            services,
            attachments);
    }

    private static VaultServiceDto ToVaultServiceDto(
        this OrderServiceValueObject source,
        bool isOtherBranch,
        IReadOnlyDictionary<Guid, IReadOnlyCollection<OrderServiceWorklistValueObject>> worklistItemsByServiceId,
        IReadOnlyDictionary<Guid, IReadOnlyCollection<LabAnswerDto>>? labAnswersByServiceId,
        IReadOnlyDictionary<Guid, VaultLabResultDto>? labResultsByServiceId)
    {
        // Reports are looked up by OrderServiceId, the same key the app service built the map
        // with; a missing key gives an empty list.
        var reports = !isOtherBranch && worklistItemsByServiceId.TryGetValue(
            source.OrderServiceId,
            out var worklistItems)
            ? worklistItems.Select(x => x.ToVaultReportDto()).ToList()
            : [];

        // The answer and result maps are optional. When a map is null or lacks this service, the
        // answers become an empty list and the result becomes null.
        var labAnswers = !isOtherBranch
            && labAnswersByServiceId is not null
            && labAnswersByServiceId.TryGetValue(source.OrderServiceId, out var answers)
                ? answers.Select(x => new VaultLabAnswerDto(
                    x.QuestionTitle,
                    x.Value,
                    x.IsChronic)).ToList()
                : [];
        var labResult = !isOtherBranch
            && labResultsByServiceId is not null
            && labResultsByServiceId.TryGetValue(source.OrderServiceId, out var resultDto)
                ? resultDto
                : null;

        return new VaultServiceDto(
            source.OrderServiceId,
            source.ServiceId,
            source.ServiceName,
            source.Status.ToString(),
            source.ModalityName,
            reports,
            labAnswers,
            labResult);
    }

    /// <summary>
    /// Copies one worklist item into a report row, sending the study status enum as its name.
    /// </summary>
    private static VaultReportDto ToVaultReportDto(this OrderServiceWorklistValueObject source)
    {
        return new VaultReportDto(
            source.AccessionNumber,
            source.StudyStatus.ToString(),
            source.IsReported(),
            source.ReportFilePath);
    }
}
