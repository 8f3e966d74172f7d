/*
 * Declares the Platform enum with three named members.
 */
namespace Infrastructure.Shared.Enums
{
    public enum Platform
    {
        FRSC,
        HopBAPI,
        NRS
    }
}
