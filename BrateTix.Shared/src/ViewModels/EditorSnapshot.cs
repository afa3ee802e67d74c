/*
 * Bundles a read-only list of patch operations with a patch document into one record.
 */
using System.Collections.Generic;

using BrateTix.Model;

namespace BrateTix.Shared.ViewModels;

public sealed record EditorSnapshot(IReadOnlyList<PatchOperation> Operations, PatchDocument Document);
