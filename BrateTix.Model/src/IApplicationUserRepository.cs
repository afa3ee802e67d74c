/*
 * Declares asynchronous storage for user accounts: listing, lookup by id with a nullable result,
 * insert returning the created user, update taking every field at once, and delete, with update
 * and delete each reporting a bool.
 */
using BrateTix.Model.Auth;

namespace BrateTix.Model;

/// <summary>
/// CRUD for <see cref="ApplicationUser"/> rows.
/// </summary>
public interface IApplicationUserRepository
{
    Task<IReadOnlyList<ApplicationUser>> GetAllAsync();
    Task<ApplicationUser?> GetByIdAsync(long id);
    Task<ApplicationUser> InsertAsync(
        string email, string passwordHash,
        DateTime licenseValidFrom, DateTime licenseValidTo,
        bool isAdmin, int dailyDownloadLimit);
    Task<bool> UpdateAsync(
        long id, string email, string passwordHash,
        DateTime licenseValidFrom, DateTime licenseValidTo,
        bool isAdmin, int dailyDownloadLimit);
    Task<bool> DeleteAsync(long id);
}
