/*
 * Gives three outcomes for a registry read, keeping a missing value apart from a failed read.
 */
namespace DorlaDex.Common.Utilities
{
    public enum RegistryReadOutcome
    {
        Found,
        NotFound,
        Failed
    }
}
