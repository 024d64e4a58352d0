/*
 * Defines the read contract that legacy adapters implement: describing themselves, reading a class
 * model, querying pages and reading single records. Describing and record reads have default
 * bodies.
 */
namespace TorvoTia.LegacyApi.Contracts;

/// <summary>Read-only contract implemented by each legacy adapter.</summary>
public interface ILegasyAdapter
{
    const int CurrentContractVersion = 1;
    AdapterDescriptor Descriptor { get; }

    ValueTask<AdapterDescriptor> DescribeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(Descriptor);
    }

    ValueTask<ClassModel> ReadClassAsync(int classId, CancellationToken cancellationToken);

    ValueTask<QueryPage> QueryAsync(int classId, QueryRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// An adapter that does not override record reads fails here with IncompatibleAdapter instead
    /// of returning data.
    /// </summary>
    ValueTask<LegacyRecord> ReadRecordAsync(int classId, int recordId, CancellationToken cancellationToken)
        => throw new LegacyAdapterException(LegacyAdapterFailure.IncompatibleAdapter);
}
