/*
 * Names the eight states an operation can report, including unknown results.
 */
namespace QuavaNor.DraroDex.Domain;

public enum OperationState
{
    Requested,
    Accepted,
    Active,
    Succeeded,
    Deferred,
    Failed,
    ResultUnknown,
    Rejected
}
