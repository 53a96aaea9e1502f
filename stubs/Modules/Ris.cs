/*
 * Stand-in for the clinic system's Melteria.Ris module (orders, order services, money ledger),
 * which is not here: the entities MiniEmr reads through IRepository, with the members it reads.
 */
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Enums
{
    public enum OrderStatusEnum
    {
        Draft,
        Ordered,
        InProgress,
        Completed,
        Cancelled
    }

    public enum OrderServiceStatusEnum
    {
        PendingPayment,
        Ordered,
        InProgress,
        Completed,
        Cancelled
    }

    public enum StudyStatusEnum
    {
        Scheduled,
        Acquired,
        Reported,
        Approved
    }
}

namespace Melteria.Ris
{
    public class PatientValueObject
    {
        public Guid Id { get; set; }
    }

    public class MoneyValueObject
    {
        public decimal Amount { get; set; }
    }

    public class OrderMoneyEntity : AggregateRoot<Guid>
    {
        public Guid OrderId { get; set; }

        public MoneyValueObject? RemainingAmount { get; set; }
    }
}

namespace Melteria.Ris.Order
{
    public class OrderEntity : AggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }

        public string Code { get; set; } = string.Empty;

        public DateTime OrderDate { get; set; }

        public OrderStatusEnum Status { get; set; }

        public PatientValueObject Patient { get; set; } = new();

        public List<OrderServiceValueObject> Services { get; set; } = [];

        public List<AttachedFileValueObject>? AttachedFiles { get; set; }

        public List<AttachedFileValueObject>? MedicalAttachedFiles { get; set; }

        public ReferringPhysicianValueObject? ReferringPhysician { get; set; }

        public string? Diagnosis { get; set; }
    }

    public class OrderServiceValueObject
    {
        public Guid OrderServiceId { get; set; }

        public Guid ServiceId { get; set; }

        public string ServiceName { get; set; } = string.Empty;

        public OrderServiceStatusEnum Status { get; set; }

        public string? ModalityName { get; set; }

        public Guid? BranchId { get; set; }

        public string? BranchName { get; set; }
    }

    public class AttachedFileValueObject
    {
        public Guid FileId { get; set; }

        public string FileName { get; set; } = string.Empty;
    }

    public class ReferringPhysicianValueObject
    {
        public string? Name { get; set; }
    }
}

namespace Melteria.Ris.OrderService
{
    public class OrderReferenceValueObject
    {
        public Guid OrderId { get; set; }
    }

    public class OrderServiceEntity : AggregateRoot<Guid>
    {
        public Guid ServiceId { get; set; }

        public string ServiceName { get; set; } = string.Empty;

        public PatientValueObject Patient { get; set; } = new();

        public OrderReferenceValueObject Order { get; set; } = new();

        public List<OrderServiceWorklistValueObject> WorklistItems { get; set; } = [];
    }

    public class OrderServiceWorklistValueObject
    {
        public string AccessionNumber { get; set; } = string.Empty;

        public StudyStatusEnum StudyStatus { get; set; }

        public string? ReportFilePath { get; set; }

        public bool IsReported() => StudyStatus is StudyStatusEnum.Reported or StudyStatusEnum.Approved;
    }
}
