/*
 * The lab questionnaire's service contract, the answer reader, gate and recorder contracts, and
 * their DTOs and arguments.
 */
using FluentResults;
using Melteria.MiniEmr.Enums;
using Melteria.Shared.Common;

namespace Melteria.MiniEmr.LabAnswers;

public interface ILabQuestionnaireAppService
{
    Task<ResultDto<List<LabServiceQuestionnaireDto>>> GetQuestionnaireAsync(Guid? patientId, List<Guid> serviceIds);

    Task<ResultDto<List<LabAnswerDto>>> GetAnswersAsync(Guid orderServiceId);

    Task<ResultDto> UpdateAnswersAsync(Guid orderServiceId, UpdateLabAnswersDto input);
}

public interface ILabAnswerReader
{
    Task<List<LabAnswerSetDto>> GetByOrderServiceIdsAsync(IReadOnlyCollection<Guid> orderServiceIds);

    Task<List<LabAnswerSetDto>> GetByOrderIdAsync(Guid orderId);
}

public interface ILabAnswerGate
{
    Task<Result> ValidateAsync(Guid patientId, IReadOnlyList<LabLineArgs> lines);
}

public interface ILabAnswerRecorder
{
    Task<Result> RecordAsync(Guid orderId, Guid patientId, IReadOnlyList<RecordedLabLineArgs> lines);

    Task PersistAsync(Guid orderId, Guid patientId, IReadOnlyList<RecordedLabAnswerSet> sets);
}

public sealed record LabAnswerDto(
    string QuestionName,
    string QuestionTitle,
    LabQuestionTypeEnum QuestionType,
    string Value,
    bool IsChronic);

public sealed record LabAnswerSetDto(
    Guid OrderServiceId,
    Guid OrderId,
    Guid ServiceId,
    Guid PatientId,
    List<LabAnswerDto> Answers);

public class LabAnswerInputDto
{
    public string QuestionName { get; set; } = string.Empty;

    public string? Value { get; set; }
}

public class UpdateLabAnswersDto
{
    public List<LabAnswerInputDto> Answers { get; set; } = [];
}

public sealed record LabServiceQuestionnaireDto(Guid ServiceId, List<LabQuestionnaireQuestionDto> Questions);

public sealed record LabQuestionnaireQuestionDto(
    string Name,
    string Title,
    LabQuestionTypeEnum Type,
    bool IsRequired,
    LabQuestionGenderEnum Gender,
    bool IsChronic,
    int SortOrder,
    List<LabQuestionChoiceDto> Choices,
    string? PrefilledValue);

public sealed record LabQuestionChoiceDto(string Value, string Label, int SortOrder);

/// <summary>
/// One lab line of an order about to be submitted, with the answers given for its service.
/// </summary>
public class LabLineArgs
{
    public Guid ServiceId { get; set; }

    public string ServiceName { get; set; } = string.Empty;

    public List<LabAnswerInputDto> Answers { get; set; } = [];
}

/// <summary>
/// One lab line of a submitted order, with the answers to record for it.
/// </summary>
public class RecordedLabLineArgs : LabLineArgs
{
    public Guid OrderServiceId { get; set; }
}
