/*
 * The answer types and target sex of lab questions, the states of a lab order line and the kinds
 * of order error the lab reports.
 */
namespace Melteria.MiniEmr.Enums;

public enum LabQuestionTypeEnum
{
    SingleChoice,
    MultiChoice,
    YesNo,
    Number,
    Text
}

public enum LabQuestionGenderEnum
{
    Any,
    Male,
    Female
}

public enum LabOrderLineStatusEnum
{
    Created,
    Ordered,
    SampleCollected,
    InProgress,
    Completed,
    Cancelled
}

public enum LabOrderErrorKindEnum
{
    None,
    OrderRejected,
    SampleRejected,
    Cancelled
}
