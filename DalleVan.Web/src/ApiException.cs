namespace DalleVan.Web;

/// <summary>A refusal the caller should see: answered as <c>{ error }</c> with <see cref="Status"/> (400 unless given).</summary>
public sealed class ApiException(string message, int status = 400) : Exception(message)
{
    public int Status { get; } = status;
}
