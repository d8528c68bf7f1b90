using System.Data;
using System.Security.Cryptography;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Username/password login, PBKDF2 passwords, a fixed super login, resets and changes.</summary>
public static class AuthService
{
    /// <summary>
    /// Created only when the users table is empty.
    /// </summary>
    public const string DefaultUsername = "admin";
    public const string DefaultPassword = "admin";
    private const int Iterations = 100_000;

    // ---- super (developer) account --------------------------------------------
    /// <summary>The built-in super login. Its username and hash are fixed in the code,
    /// and no password-changing function touches it - sign-in always checks it against SuperHash.</summary>
    public const string SuperUsername = "super";
    /// <summary>PBKDF2 hash of the super password, compiled in.</summary>
    internal const string BuiltInSuperHash = "pbkdf2$100000$tsKF+lSANmMaDcXsLdztLg==$TBTvnWswNfH9NStNDG+zO0C3676QU6C/Vw3mL2Qzt68=";
    /// <summary>
    /// Sign-in and EnsureSuper read this property, not BuiltInSuperHash.
    /// </summary>
    internal static string SuperHash { get; set; }
        = "pbkdf2$100000$tsKF+lSANmMaDcXsLdztLg==$TBTvnWswNfH9NStNDG+zO0C3676QU6C/Vw3mL2Qzt68=";
    public const string SuperIsFixed = "The super login is built into the software: it cannot be changed or removed.";

    /// <summary>The signed-in user. Null = nobody.</summary>
    public static AppUser? CurrentUser { get; private set; }
    /// <summary>
    /// Trimmed and case-insensitive, so "Super " is the super login too.
    /// </summary>
    public static bool IsSuper(string? username) => string.Equals(username?.Trim(), SuperUsername, StringComparison.OrdinalIgnoreCase);

    public static void EnsureDefaultAdmin()
    {
        if (Repo.UserCount() == 0)
        {
            Repo.Save(new AppUser { Username = DefaultUsername, PasswordHash = Hash(DefaultPassword), FullName = "Administrator", MustChange = true });
            AppLog.Info("Created the default admin user");
        }
        EnsureSuper();
    }

    /// <summary>Keeps the built-in super login exactly as shipped: its username is always
    /// SuperUsername, its hash SuperHash, an active admin with no linked employee.</summary>
    private static void EnsureSuper()
    {
        // A new AppUser has Id 0, which fails the check below and is saved as a fresh row.
        var u = Repo.UserByName(SuperUsername) ?? new AppUser { FullName = "Developer" };
        // Any stored difference in name, hash, role, state or linked employee is rewritten on
        // every EnsureDefaultAdmin call.
        if (u.Id != 0 && u.Username == SuperUsername && u.PasswordHash == SuperHash
            && u.Role == "admin" && u.Active && !u.MustChange && u.EmployeeId is null)
            return;                                              // already exactly as shipped
        u.Username = SuperUsername;
        u.PasswordHash = SuperHash;
        u.Role = "admin"; u.Active = true; u.MustChange = false;
        u.EmployeeId = null;
        Repo.Save(u);
        AppLog.Info("The built-in super login was set up");
    }

    /// <summary>Undo for the last-admin lockout: restores admin/admin.</summary>
    public static void ResetAdmin()
    {
        // Only the admin account changes; other users keep their passwords.
        var u = Repo.UserByName(DefaultUsername);
        if (u is null) { EnsureDefaultAdmin(); return; }
        u.PasswordHash = Hash(DefaultPassword);
        u.MustChange = true; u.Active = true; u.Role = "admin";
        Repo.Save(u);
        AppLog.Info("Admin password reset via --reset-admin");
    }

    public static AppUser? UserById(long id) => Repo.UserById(id);

    /// <summary>Checks credentials without changing anyone's logged-in state.
    /// Returns the matching active account, or null.
    /// The fixed super login is always checked against SuperHash.</summary>
    public static AppUser? Authenticate(string username, string password)
    {
        var user = Repo.UserByName(username.Trim());
        // Missing or inactive accounts are refused before any hashing.
        if (user is null || !user.Active) return null;
        var isSuper = IsSuper(user.Username);
        // The super row's stored PasswordHash is never used for sign-in.
        var hash = isSuper ? SuperHash : user.PasswordHash;       // super: always the pinned hash
        return Verify(password, hash) ? user : null;
    }

    /// <summary>Sign-in: on valid credentials the account becomes the current user.</summary>
    public static bool Login(string username, string password)
    {
        var user = Authenticate(username, password);
        if (user is null) return false;
        CurrentUser = user;
        return true;
    }

    /// <summary>Reset: sets a random temporary password, returned to be handed on, and forces a
    /// change at the next login.</summary>
    public static string Reset(AppUser user)
    {
        // Guarded on the name, so any case or spacing of the super name is refused.
        if (IsSuper(user.Username)) throw new FitValidationException(SuperIsFixed, 400);
        var temp = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
        user.PasswordHash = Hash(temp);
        user.MustChange = true;
        Repo.Save(user);
        return temp;
    }

    /// <summary>Personal change: sets the new password and clears MustChange.
    /// The fixed super login can never be changed.</summary>
    public static void ChangePassword(AppUser user, string newPassword)
    {
        if (IsSuper(user.Username)) throw new FitValidationException(SuperIsFixed, 400);
        user.PasswordHash = Hash(newPassword);
        user.MustChange = false;
        Repo.Save(user);
    }

    public static string Hash(string password)
    {
        // A fresh 16-byte salt on every call means the same password never hashes the same twice;
        // compare only through Verify.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        // Format: "pbkdf2$iterations$base64 salt$base64 key".
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        // Iterations come from the stored string, so hashes made with another count still verify.
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out int iters)) return false;
        // Malformed base64 throws instead of returning false.
        var salt = Convert.FromBase64String(parts[2]);
        var key = Convert.FromBase64String(parts[3]);
        // Derives as many bytes as were stored, so the lengths always match for the fixed-time
        // compare.
        var test = Rfc2898DeriveBytes.Pbkdf2(password, salt, iters, HashAlgorithmName.SHA256, key.Length);
        return CryptographicOperations.FixedTimeEquals(test, key);
    }
}
