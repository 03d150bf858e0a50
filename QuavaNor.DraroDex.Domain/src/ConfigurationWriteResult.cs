/*
 * Records a configuration write's operation id, state, optional applied revision and error.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record ConfigurationWriteResult(
	uint OperationId,
	OperationState State,
	uint? AppliedRevision,
	string? Error = null);
