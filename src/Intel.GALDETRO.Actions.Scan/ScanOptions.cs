/*
 * Lists the scan scopes: everything, the target only, or the host only.
 */
namespace Intel.GALDETRO.Actions.Scan
{
    public enum ScanOptions : int
    {
        All = 0,
        Target = 1,
        Host = 2,
    }
}
