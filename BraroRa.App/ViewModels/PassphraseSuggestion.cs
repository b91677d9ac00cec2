using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.Core.Security;

namespace BraroRa.App.ViewModels;

/// <summary>
/// The suggest-a-passphrase panel and its strength meter. A suggestion is scored by the bits it was
/// drawn with; anything typed is estimated.
/// </summary>
public partial class PassphraseSuggestion : ObservableObject
{
    private readonly Action<GeneratedPhrase> _apply;
    private GeneratedPhrase? _suggested;

    /// <summary>Content words in the next suggestion (the panel's number box).</summary>
    [ObservableProperty]
    private decimal? _wordCount = PassphraseGenerator.DefaultContentWords;

    /// <summary>The meter, 0 to 1.</summary>
    [ObservableProperty]
    private double _fraction;

    [ObservableProperty]
    private string _label = "";

    /// <param name="apply">Puts a suggested phrase into the screen's passphrase fields.</param>
    public PassphraseSuggestion(Action<GeneratedPhrase> apply) => _apply = apply;

    [RelayCommand]
    private void Suggest()
    {
        var phrase = PassphraseGenerator.Generate(
            PassphraseGenerator.NearestSupported((int)(WordCount ?? PassphraseGenerator.DefaultContentWords)));
        _suggested = phrase;
        WordCount = phrase.ContentWords;
        _apply(phrase);
        Show(PassphraseStrengthEstimator.OfGenerated(phrase.Bits));
    }

    /// <summary>
    /// Scores the passphrase field after an edit. The suggestion keeps its exact figure only while the
    /// field still holds it; the confirmation is not scored (the screen says when it differs).
    /// </summary>
    public void Rescore(string passphrase, string confirmation)
    {
        if (_suggested is { } s && s.Text == passphrase)
        {
            Show(PassphraseStrengthEstimator.OfGenerated(s.Bits));
            return;
        }
        _suggested = null;
        Show(PassphraseStrengthEstimator.OfTyped(passphrase));
    }

    /// <summary>Empties the meter, e.g. once the passphrase has been used.</summary>
    public void Clear()
    {
        _suggested = null;
        Fraction = 0;
        Label = "";
    }

    private void Show(PassphraseStrength strength)
    {
        Fraction = strength.Fraction;
        Label = strength.Display;
    }
}
