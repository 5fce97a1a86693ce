/*
 * Shows a small window that either asks whether to record a setup or offers a Stop button for a
 * recording in progress. The constructor starts in the recording layout set in the XAML and
 * switches to the question when askFor is given, and SwitchTo toggles between the two layouts.
 * IsAsking stays true from ShowQuestion until the first answer, so Answered fires at most once per
 * question, whether the answer comes from a button or from closing the window. Stop runs the
 * session's Finish on a worker thread, and RecordingEnded replaces the status text and hides the
 * progress bar.
 */
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs;

/// <summary>
/// Shows the recording consent question and the recording controls.
/// </summary>
public partial class RecordingWindow : Window
{
    /// <summary>
    /// Session that the Stop button finishes; set once in the constructor.
    /// </summary>
    private readonly RecordingSession _Session;

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordingWindow"/> class.
    /// </summary>
    /// <param name="session">The session whose user action is handled.</param>
    /// <param name="message">Describes what AppBuster wants to do.</param>
    /// <param name="askFor">The setup to ask about; null when no question is due yet.</param>
    public RecordingWindow(RecordingSession session, string message, string? askFor = null)
    {
        InitializeComponent();

        _Session = session;

        MessageText.Text = message;

        // Without askFor the window keeps the XAML defaults: the message panel and Stop button are
        // visible, and the question and answer buttons are collapsed.
        if (askFor is not null)
        {
            ShowQuestion(askFor);
        }

        MelsaRa.Shared.Lib.UI.Support.WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// Gets a value indicating whether a consent question is waiting.
    /// </summary>
    /// <value>True while the question is open.
    /// </value>
    public bool IsAsking { get; private set; }

    /// <summary>
    /// Reports the answer to a consent question.
    /// </summary>
    public event Action<RecordingAnswer>? Answered;

    /// <summary>
    /// Switches the wording to the premium edition's rollback.
    /// </summary>
    private void OnPremiumQuestion()
    {
        // Sets the glyph beside the third benefit line and replaces that line's text with the
        // rollback wording.
        ThirdBenefitGlyph.Text = "\uE7A7";
        TextBlockHelper.SetFormattedText(
            ThirdBenefitText,
            Premium.Lib.Properties.Resources.Recording_Consent_Benefit_Rollback);
    }

    /// <summary>
    /// Shows the consent question and hides the recording controls.
    /// </summary>
    private void ShowQuestion(string setup)
    {
        IsAsking = true;
        // The setup name fills the placeholder in the consent text, formatted with the current
        // culture.
        QuestionText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Properties.Resources.Recording_Consent_Text,
            setup);
        OnPremiumQuestion();
        SwitchTo(question: true);
    }

    /// <summary>
    /// Shows the recording controls; called once the recording really starts.
    /// </summary>
    public void ShowRecording()
    {
        SwitchTo(question: false);
    }

    /// <summary>
    /// Shows that the recording has ended and hides the progress bar.
    /// </summary>
    public void RecordingEnded()
    {
        QuestionStatus.Text = Properties.Resources.Recording_Consent_Ended;
        // The progress bar sits outside both panels, so it shows in either layout until this hides
        // it.
        QuestionProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Switches the window between the two panels.
    /// </summary>
    /// <param name="question">True while the consent question is shown.</param>
    private void SwitchTo(bool question)
    {
        Visibility questionVisible = question ? Visibility.Visible : Visibility.Collapsed;
        Visibility recordingVisible = question ? Visibility.Collapsed : Visibility.Visible;

        QuestionPanel.Visibility = questionVisible;
        RecordButton.Visibility = questionVisible;
        NotNowButton.Visibility = questionVisible;
        NeverButton.Visibility = questionVisible;

        RecordingPanel.Visibility = recordingVisible;
        StopButton.Visibility = recordingVisible;

        (question ? RecordButton : StopButton).Focus();
    }

    /// <summary>
    /// Reports one answer to the consent question.
    /// </summary>
    /// <param name="answer">The chosen answer.</param>
    private void Answer(RecordingAnswer answer)
    {
        // The guard drops every answer after the first. NotNow and Never call Answer and then
        // Close, whose OnClosing calls Answer again and returns here.
        if (!IsAsking)
        {
            return;
        }

        IsAsking = false;
        Answered?.Invoke(answer);
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        // Record leaves the window open, and ShowRecording can then switch it to the Stop button.
        Answer(RecordingAnswer.Record);
    }

    private void NotNowButton_Click(object sender, RoutedEventArgs e)
    {
        Answer(RecordingAnswer.NotNow);
        Close();
    }

    private void NeverButton_Click(object sender, RoutedEventArgs e)
    {
        Answer(RecordingAnswer.Never);
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // An open question counts as "not now".
        Answer(RecordingAnswer.NotNow);

        base.OnClosing(e);
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled first so that repeated clicks cannot start Finish more than once while it runs.
        StopButton.IsEnabled = false;

        // Finish runs on a thread-pool thread so the window stays responsive while it works.
        try
        {
            await Task.Run(() => _Session.Finish());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
