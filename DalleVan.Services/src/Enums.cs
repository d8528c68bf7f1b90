namespace DalleVan.Services
{
    /// <summary>Result of a device serial-registration check.</summary>
    public enum SerialCheck
    {
        Compatible,
        NotRegistered,
        Unreachable
    }
}
