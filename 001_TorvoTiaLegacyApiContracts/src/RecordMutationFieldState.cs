/*
 * Three members numbered by position: Applied 0, Diverged 1, Unchanged 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum RecordMutationFieldState
{
    Applied,
    Diverged,
    Unchanged
}
