/*
 * The answers given for one ordered lab service, the long-term (chronic) answers kept per patient
 * and question, and the event published when an order line's answers change.
 */
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.LabAnswers.Args;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// One answer set per ordered lab service. Unlike the lab result entities, it carries no TenantId.
/// </summary>
public class OrderServiceLabAnswersEntity : CreationAuditedAggregateRoot<Guid>
{
    public Guid OrderId { get; private set; }
    public Guid OrderServiceId { get; private set; }
    public Guid ServiceId { get; private set; }
    public Guid PatientId { get; private set; }
    public List<LabAnswerValueObject> Answers { get; private set; } = [];

    public static OrderServiceLabAnswersEntity Create(CreateOrderServiceLabAnswersArgs args)
    {
        // The spread copies the caller's list, so the entity owns its own list.
        return new OrderServiceLabAnswersEntity
        {
            Id = args.Id,
            OrderId = args.OrderId,
            OrderServiceId = args.OrderServiceId,
            ServiceId = args.ServiceId,
            PatientId = args.PatientId,
            Answers = [.. args.Answers],
        };
    }

    /// <summary>
    /// Replaces the whole set: answers left out of the argument are dropped, and the sequence is
    /// enumerated once into a new list.
    /// </summary>
    public void ReplaceAnswers(IEnumerable<LabAnswerValueObject> answers)
    {
        Answers = [.. answers];
    }
}

public class PatientChronicAnswerEntity : CreationAuditedAggregateRoot<Guid>
{
    public Guid PatientId { get; private set; }
    public string QuestionName { get; private set; } = string.Empty;
    public string QuestionTitle { get; private set; } = string.Empty;
    public LabQuestionTypeEnum QuestionType { get; private set; }
    public string Value { get; private set; } = string.Empty;
    public Guid SourceOrderServiceId { get; private set; }
    public DateTime AnsweredAt { get; private set; }

    public static PatientChronicAnswerEntity Create(CreatePatientChronicAnswerArgs args)
    {
        // Only the fields fixed for the life of the row are set here; the rest go through Update,
        // so creating and updating copy them the same way.
        var entity = new PatientChronicAnswerEntity { Id = args.Id, PatientId = args.PatientId, QuestionName = args.QuestionName };
        entity.Update(args);
        return entity;
    }

    /// <summary>
    /// Takes the latest answer; the row keeps its id, patient and question name.
    /// </summary>
    public void Update(CreatePatientChronicAnswerArgs args)
    {
        QuestionTitle = args.QuestionTitle;
        QuestionType = args.QuestionType;
        Value = args.Value;
        SourceOrderServiceId = args.SourceOrderServiceId;
        AnsweredAt = args.AnsweredAt;
    }
}

/// <summary>
/// Being a record, it compares equal to another answer when all five fields match.
/// </summary>
public sealed record LabAnswerValueObject(
    string QuestionName,
    string QuestionTitle,
    LabQuestionTypeEnum QuestionType,
    string Value,
    bool IsChronic)
{
    public static LabAnswerValueObject Create(
        string questionName,
        string questionTitle,
        LabQuestionTypeEnum questionType,
        string value,
        bool isChronic) =>
        new(questionName, questionTitle, questionType, value, isChronic);
}

/// <summary>
/// Carries only ids, with no answer values.
/// </summary>
public class LabAnswersChangedLocalEvent
{
    public Guid? TenantId { get; init; }
    public Guid OrderId { get; init; }
    public Guid OrderServiceId { get; init; }
    public Guid ServiceId { get; init; }
    public Guid PatientId { get; init; }
}
