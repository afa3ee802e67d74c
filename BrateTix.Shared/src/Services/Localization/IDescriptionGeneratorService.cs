/*
 * Declares a contract that turns patch operations into a read-only list of description strings.
 */
using System.Collections.Generic;
using BrateTix.Model;

namespace BrateTix.Shared.Services.Localization;

public interface IDescriptionGeneratorService
{
    IReadOnlyList<string> Generate(IReadOnlyList<PatchOperation> operations);
}
