/*
 * Declares a contract that returns a string from a count and singular and plural forms.
 */
namespace BrateTix.Shared.Services.Localization;

public interface IPluralizeService
{
    string Select(long count, string singular, string plural);
}
