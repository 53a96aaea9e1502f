/*
 * The lab results' report service and callback store contracts, their DTOs and the lab's callback
 * arguments.
 */
using FluentResults;
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.LabResults.Args;
using Volo.Abp.Content;

namespace Melteria.MiniEmr.LabResults
{
    /// <summary>
    /// Read side of lab results: the order's lab lines and a stored report file for one line.
    /// </summary>
    public interface ILabResultReportAppService
    {
        Task<List<OrderLabLineDto>> GetOrderLabLinesAsync(Guid orderId);

        Task<IRemoteStreamContent> GetPdfAsync(Guid orderServiceId, int? version);
    }

    /// <summary>
    /// Receives the lab's three kinds of callback. Each one answers with a FluentResults Result
    /// that carries success or the reasons for failure.
    /// </summary>
    public interface ILabResultStore
    {
        Task<Result> RecordStatusAsync(LabStatusArgs args);

        Task<Result> RecordResultAsync(LabResultArgs args);

        Task<Result> RecordOrderErrorAsync(LabOrderErrorArgs args);
    }

    /// <summary>
    /// Status and OrderError are strings here, while LabOrderLineEntity holds them as enums.
    /// </summary>
    public sealed record OrderLabLineDto(
        Guid OrderServiceId,
        string ServiceName,
        string Status,
        string? StatusName,
        string? StatusReason,
        DateTime? StatusAt,
        string OrderError,
        string? OrderErrorReason,
        bool IsPaid,
        bool IsLocked,
        bool HasReport);
}

namespace Melteria.MiniEmr.LabResults.Args
{
    /// <summary>
    /// The order, patient and service a lab callback is about.
    /// </summary>
    public abstract class LabCallbackArgs
    {
        /// <summary>
        /// These six fields match CreateLabOrderLineArgs except its Id, so any callback carries
        /// what is needed to identify or create its order line.
        /// </summary>
        public Guid OrderId { get; set; }
        public Guid OrderServiceId { get; set; }
        public Guid PatientId { get; set; }
        public Guid ServiceId { get; set; }
        public string? OrderCode { get; set; }
        public string? PatientCode { get; set; }
    }

    /// <summary>
    /// The fields match LabStatusUpdateArgs one for one. When applied, a null StatusAt becomes the
    /// time of receipt, and null sample fields keep their previous values.
    /// </summary>
    public class LabStatusArgs : LabCallbackArgs
    {
        public LabOrderLineStatusEnum Status { get; set; }
        public string? StatusName { get; set; }
        public string? GtsStatusCode { get; set; }
        public string? GtsStatusName { get; set; }
        public string? StatusReason { get; set; }
        public DateTime? StatusAt { get; set; }
        public string? Barcode { get; set; }
        public string? SampleType { get; set; }
        public DateTime? CollectedAt { get; set; }
        public string? Collector { get; set; }
        /// <summary>
        /// This value is kept for each message in the line's status history.
        /// </summary>
        public string? MessageControlId { get; set; }
    }

    /// <summary>
    /// This matches CreateLabResultVersionArgs except that HasCritical is absent, and Values holds
    /// these argument objects rather than LabResultValueObject.
    /// </summary>
    public class LabResultArgs : LabCallbackArgs
    {
        public string? MessageControlId { get; set; }
        /// <summary>
        /// Only copied onto the new version; numbering advances the same way for corrections and
        /// first results.
        /// </summary>
        public bool IsCorrection { get; set; }
        public Guid? ReportFileId { get; set; }
        public string? ReportFileName { get; set; }
        public string? ResultStatus { get; set; }
        /// <summary>
        /// When null, the version's ReceivedAt becomes the time it is recorded.
        /// </summary>
        public DateTime? ReceivedAt { get; set; }
        public List<LabResultValueArgs>? Values { get; set; }
    }

    /// <summary>
    /// The same ten fields, in the same order, as the parameters of LabResultValueObject.Create.
    /// </summary>
    public class LabResultValueArgs
    {
        public int SortOrder { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public string? Unit { get; set; }
        public string? Range { get; set; }
        public string? Flag { get; set; }
        public string? ResultStatus { get; set; }
        public DateTime? ValidatedAt { get; set; }
        public string? Validator { get; set; }
    }

    public class LabOrderErrorArgs : LabCallbackArgs
    {
        public LabOrderErrorKindEnum Kind { get; set; }
        public string? Reason { get; set; }
        public DateTime? OccurredAt { get; set; }
    }
}
