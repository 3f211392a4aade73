/*
 * Holds the presentation state of one report step. Key, headline, fields and explanation are fixed
 * at construction or init, and Number, Title, Question and AccessibleName are derived from Key, so
 * File gives "01" and "Step 1 of 5". State, StateText and Tone can change later and raise change
 * notices. The State and StateText setters also raise a notice for AccessibleName, a computed
 * property that has no setter of its own to announce it. Tone raises only its own notice.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FileScope.Presentation.ViewModels;

/// <summary>Presentation state for one of the five report steps.</summary>
public sealed class StepViewModel : ObservableObject
{
    /// <summary>
    /// Backing fields for the only three values that can change after construction.
    /// </summary>
    private StepState _state;
    private string _stateText;
    private Tone _tone;

    /// <param name="key">Step identity, which also fixes its number and title.</param>
    /// <param name="state">Verdict state.</param>
    /// <param name="stateText">Human state text; never inferred from colour.</param>
    /// <param name="tone">Badge importance tone.</param>
    public StepViewModel(StepKey key, StepState state, string stateText, Tone tone = Tone.Neutral)
    {
        // A null state text is rejected here and in the setter. AccessibleName and the exported
        // step heading always print StateText, so it must never be missing.
        ArgumentNullException.ThrowIfNull(stateText);
        Key = key;
        _state = state;
        _stateText = stateText;
        _tone = tone;
    }

    /// <summary>Step identity.</summary>
    public StepKey Key { get; }

    /// <summary>Two-character step number.</summary>
    public string Number => ((int)Key + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Step title.</summary>
    public string Title => TitleOf(Key);

    /// <summary>The question this step answers.</summary>
    public string Question => QuestionOf(Key);

    /// <summary>Verdict state.</summary>
    public StepState State
    {
        get => _state;
        set
        {
            // The AccessibleName notice is raised only when SetProperty reports an actual change,
            // so assigning the current value again sends no notices at all.
            if (SetProperty(ref _state, value) is true)
            {
                OnPropertyChanged(nameof(AccessibleName));
            }
        }
    }

    /// <summary>Human state text.</summary>
    public string StateText
    {
        get => _stateText;
        set
        {
            // The null check runs before SetProperty, so a rejected value leaves the old text in
            // place and raises no notices.
            ArgumentNullException.ThrowIfNull(value);
            if (SetProperty(ref _stateText, value) is true)
            {
                OnPropertyChanged(nameof(AccessibleName));
            }
        }
    }

    /// <summary>Badge importance tone.</summary>
    public Tone Tone
    {
        get => _tone;
        // No derived member reads Tone, so a change raises only its own notice.
        set => SetProperty(ref _tone, value);
    }

    /// <summary>Optional leading statement of the step.</summary>
    public string? Headline { get; init; }

    /// <summary>Labelled values of the step.</summary>
    public IReadOnlyList<FieldViewModel> Fields { get; init; } = [];

    /// <summary>True for Origin, the last step.</summary>
    public bool IsLast => Key == StepKey.Origin;

    /// <summary>True when a headline should be presented.</summary>
    public bool HasHeadline => !string.IsNullOrEmpty(Headline);

    /// <summary>True when the step has labelled values.</summary>
    public bool HasFields => Fields.Count > 0;

    /// <summary>Optional human explanation of the step.</summary>
    public string? Explanation { get; init; }

    /// <summary>True when the step carries its human text.</summary>
    public bool HasExplanation => !string.IsNullOrEmpty(Explanation);

    /// <summary>Full accessible name: number, title and state.</summary>
    public string AccessibleName => $"Step {(int)Key + 1} of 5, {Title}: {StateText}";

    /// <summary>Step title by key.</summary>
    public static string TitleOf(StepKey key) => key switch
    {
        StepKey.File => "File",
        StepKey.Content => "Content",
        StepKey.Fingerprint => "Fingerprint",
        StepKey.Signature => "Signature",
        StepKey.Origin => "Origin",
        _ => key.ToString(),
    };

    /// <summary>Step question by key.</summary>
    public static string QuestionOf(StepKey key) => key switch
    {
        StepKey.File => "Which file is it, and what does Windows record about it?",
        StepKey.Content => "What do its bytes say it is, and does its name agree?",
        StepKey.Fingerprint => "What is its SHA-256?",
        StepKey.Signature => "Who signed it, according to Windows?",
        StepKey.Origin => "Where did Windows record it came from?",
        _ => string.Empty,
    };
}
