/*
 * Defines a license status record that counts as valid only when its state is Valid, plus a
 * message-only license exception.
 */
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

public sealed record LicenseStatus(LicState State, string Message, string? Client,
    DateOnly? Expires, string[] Modules, DateOnly? LastCheckIn, string? Type)
{
    public bool IsValid => State == LicState.Valid;
}

public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}
