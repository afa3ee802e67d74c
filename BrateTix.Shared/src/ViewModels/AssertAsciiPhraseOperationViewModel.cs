/*
 * Edits a check that a printable ASCII phrase is present or absent. The constructor copies the
 * phrase and flag from an existing operation, and each property change calls NotifyEdited.
 * TryBuild validates the phrase and only then produces a new AssertAsciiPhraseOperation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

public sealed partial class AssertAsciiPhraseOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _phrase = string.Empty;

    [ObservableProperty]
    private bool _shouldExist = true;

    public AssertAsciiPhraseOperationViewModel(AssertAsciiPhraseOperation op)
    {
        // A null phrase becomes empty, so the field starts blank and TryBuild reports it as
        // required.
        Phrase = op.Phrase ?? string.Empty;
        ShouldExist = op.ShouldExist;
    }

    public override string TypeKey => "assert_ascii_phrase";

    public override string TypeLabel => "Assert ASCII phrase";

    protected override bool TryBuild(out PatchOperation operation, IList<string> errors)
    {
        operation = null;
        var phrase = Phrase ?? string.Empty;
        if (string.IsNullOrEmpty(phrase))
        {
            errors.Add("Phrase is required.");
        }
        else
        {
            // Only characters 32 to 126 pass, which rejects control characters such as tab and
            // newline and every non-ASCII character.
            if (!phrase.All(static c => c >= 32 && c < 127))
            {
                errors.Add("Phrase must contain only printable ASCII characters.");
            }
        }

        // The whole list's count decides here, so any error already in the caller's list also
        // makes the build fail.
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new AssertAsciiPhraseOperation(phrase, ShouldExist);
        return true;
    }

    partial void OnPhraseChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnShouldExistChanged(bool value)
    {
        NotifyEdited();
    }
}
