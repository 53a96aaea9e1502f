/*
 * The arguments the domain's factories and methods take.
 */
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.LabResults;

namespace Melteria.MiniEmr.LabResults.Args
{
    /// <summary>
    /// Id becomes the line's own id. Create always starts the line at Created whatever else is
    /// given.
    /// </summary>
    public class CreateLabOrderLineArgs
    {
        public Guid Id { get; init; }
        public Guid OrderId { get; init; }
        public Guid OrderServiceId { get; init; }
        public Guid PatientId { get; init; }
        public Guid ServiceId { get; init; }
        public string? OrderCode { get; init; }
        public string? PatientCode { get; init; }
    }

    /// <summary>
    /// ApplyStatus overwrites the name, codes and reason even when they are null. A null StatusAt
    /// becomes the time of receipt, and the four sample fields keep their old values when null.
    /// </summary>
    public class LabStatusUpdateArgs
    {
        public LabOrderLineStatusEnum Status { get; init; }
        public string? StatusName { get; init; }
        public string? GtsStatusCode { get; init; }
        public string? GtsStatusName { get; init; }
        public string? StatusReason { get; init; }
        public DateTime? StatusAt { get; init; }
        public string? Barcode { get; init; }
        public string? SampleType { get; init; }
        public DateTime? CollectedAt { get; init; }
        public string? Collector { get; init; }
        public string? MessageControlId { get; init; }
    }

    /// <summary>
    /// Id becomes the version's id. The version number is not taken from here; AddResultVersion
    /// assigns it.
    /// </summary>
    public class CreateLabResultVersionArgs
    {
        public Guid Id { get; init; }
        public bool IsCorrection { get; init; }
        public string? MessageControlId { get; init; }
        public Guid? ReportFileId { get; init; }
        public string? ReportFileName { get; init; }
        public string? ResultStatus { get; init; }
        public DateTime? ReceivedAt { get; init; }
        /// <summary>
        /// Copied onto the version as given; nothing in the entity works it out from Values.
        /// </summary>
        public bool HasCritical { get; init; }
        /// <summary>
        /// When null, the version gets an empty list; otherwise the entity keeps this same list
        /// instance.
        /// </summary>
        public List<LabResultValueObject>? Values { get; init; }
    }
}

namespace Melteria.MiniEmr.LabAnswers.Args
{
    using Melteria.MiniEmr.LabAnswers;

    /// <summary>
    /// Create copies Answers into a new list, so changing this list afterwards does not reach the
    /// entity.
    /// </summary>
    public class CreateOrderServiceLabAnswersArgs
    {
        public Guid Id { get; init; }
        public Guid OrderId { get; init; }
        public Guid OrderServiceId { get; init; }
        public Guid ServiceId { get; init; }
        public Guid PatientId { get; init; }
        public List<LabAnswerValueObject> Answers { get; init; } = [];
    }

    /// <summary>
    /// Create takes Id, PatientId and QuestionName only once. Update copies only the remaining
    /// fields, so those three never change for a row.
    /// </summary>
    public class CreatePatientChronicAnswerArgs
    {
        public Guid Id { get; init; }
        public Guid PatientId { get; init; }
        public string QuestionName { get; init; } = string.Empty;
        public string QuestionTitle { get; init; } = string.Empty;
        public LabQuestionTypeEnum QuestionType { get; init; }
        public string Value { get; init; } = string.Empty;
        public Guid SourceOrderServiceId { get; init; }
        public DateTime AnsweredAt { get; init; }
    }
}
