/*
 * Published when a lab result version is recorded, for the patient record to react to.
 */
namespace Melteria.MiniEmr.Patients;

public class LabResultRecordedLocalEvent
{
    public Guid? TenantId { get; init; }
    public Guid OrderId { get; init; }
    public Guid OrderServiceId { get; init; }
    public Guid ServiceId { get; init; }
    public Guid PatientId { get; init; }
    public Guid LabOrderLineId { get; init; }
    public Guid LabResultVersionId { get; init; }
    public int Version { get; init; }
    public bool IsCorrection { get; init; }
    public bool HasCritical { get; init; }
}
