/*
 * Turns an OverviewModel into the overview page, and turns presses on the page into
 * ActionRequested events. Show sets the model as DataContext, so the XAML bindings fill the
 * titles, texts and cards. It then sets by hand what the bindings do not cover: the status icon,
 * which parts are visible, the facts colour and the severity bar. These hand-set parts take the
 * model's values at the time of the Show call. The click handlers only map a press to an
 * OverviewAction; carrying it out is up to the subscriber.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>
/// The overview page. What it shows is decided by <see cref="OverviewModel"/> (it holds no
/// state of its own); this only shows it and reports the presses.
/// </summary>
public partial class PremiumOverview : UserControl
{
  private static readonly ImageSource OkIcon = LoadIcon("overall-ok-56.png");
  private static readonly ImageSource WarningIcon = LoadIcon("overall-warning-56.png");
  private static readonly ImageSource CriticalIcon = LoadIcon("overall-critical-56.png");
  private static readonly ImageSource CheckingIcon = LoadIcon("overall-checking-56.png");

  /// <summary>Loads one of the shared status icons.</summary>
  /// <param name="file">The icon's file name.</param>
  private static ImageSource LoadIcon(string file)
  {
    BitmapImage image = new(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/status/" + file));
    // Freezing makes the bitmap read-only, so the single static instance can be shared by every
    // page and thread.
    image.Freeze();
    return image;
  }

  public PremiumOverview()
  {
    InitializeComponent();
  }

  /// <summary>A press on a button or card of the page, with the action it asks for.</summary>
  public event EventHandler<OverviewAction>? ActionRequested;

  /// <summary>The current picture (<see cref="Show"/>, <see langword="null"/> before the first <see cref="Show"/>).</summary>
  public OverviewModel? Model { get; private set; }

  /// <summary>Shows a picture.</summary>
  /// <param name="model">What to show. Shown at once (the headline words are already there); the other parts added when they are determined, and <see cref="OverviewModel.PropertyChanged"/> reports this then.</param>
  public void Show(OverviewModel model) // show means show: the page's headline words are already there (known without any scan), the statuses and warnings follow when they are worked out
  {
    Model = model;
    DataContext = model;

    // the headline icon (the checking icon while the state has not been worked out)
    StatusIcon.Source = model.Waiting ? CheckingIcon : (model.Tone == OverviewTone.Ok ? OkIcon : model.Tone == OverviewTone.Warning ? WarningIcon : CriticalIcon);

    // "the state is not known yet" and "it is being renewed" are the same hold of the page
    bool waiting = model.Waiting || model.Updating;
    CheckingProgress.IsIndeterminate = waiting;
    CheckingPanel.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
    // The step text shows only while an earlier result is being renewed; while the page is only
    // Waiting, the bar spins without a step line.
    CheckingStep.Visibility = model.Updating ? Visibility.Visible : Visibility.Collapsed;

    // the result date is hidden while the state is being worked out
    AsOfText.Visibility = waiting ? Visibility.Collapsed : Visibility.Visible;
    // There are three cases. No security summary collapses the line. A summary with empty facts
    // keeps the line's height as Hidden, so the card does not shift when the facts arrive.
    // Otherwise the line is shown.
    SecurityFactsText.Visibility = !model.HasSecurity ? Visibility.Collapsed : model.SecurityFacts.Length > 0 ? Visibility.Visible : Visibility.Hidden;
    if (model.SecurityAlert)
      SecurityFactsText.Foreground = OverviewModel.ToneBrush(OverviewTone.Alert);
    else
      SecurityFactsText.ClearValue(TextBlock.ForegroundProperty); // back to the text style's colour

    // the row under the card: the single recommended action, and the way to the whole
    PrimaryButton.Visibility = model.PrimaryAction == OverviewAction.None ? Visibility.Collapsed : Visibility.Visible;
    SecurityButton.Visibility = model.ShowSecurityLink ? Visibility.Visible : Visibility.Collapsed;

    DistributionCard.Visibility = model.HasSecurity ? Visibility.Visible : Visibility.Collapsed; // the card is the way to the whole

    // the distribution bar of the known problems: each level is a column, as wide as its share
    SeverityBar.ColumnDefinitions.Clear();
    // Both collections are emptied first, because Show can run many times on one page and the bar
    // is rebuilt from scratch each time.
    SeverityBar.Children.Clear();

    for (int i = 0; i < model.Levels.Count; i++)
    {
      OverviewLevel level = model.Levels[i];

      // Star widths split the bar by count: levels with 3 and 1 problems get 3* and 1*, that is,
      // three quarters and one quarter of the width.
      SeverityBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(level.Count, GridUnitType.Star) });

      Rectangle part = new()
      {
        Fill = level.Background,
        Margin = new Thickness(i == 0 ? 0 : 1, 0, 0, 0) // a hairline gap between the levels
      };
      Grid.SetColumn(part, i);
      SeverityBar.Children.Add(part);
    }
  }

  private void Primary_Click(object sender, RoutedEventArgs e)
  {
    // With no model yet, the press reports None; the button is collapsed whenever the model's
    // action is None.
    ActionRequested?.Invoke(this, Model?.PrimaryAction ?? OverviewAction.None);
  }

  private void Security_Click(object sender, RoutedEventArgs e)
  {
    // The XAML wires both the Show security button and the distribution card to this handler.
    ActionRequested?.Invoke(this, OverviewAction.ShowSecurity);
  }

  private void Recheck_Click(object sender, RoutedEventArgs e)
  {
    ActionRequested?.Invoke(this, OverviewAction.Recheck);
  }

  private void Block_Click(object sender, RoutedEventArgs e)
  {
    // The card button's DataContext is the item of Blocks it was templated from; anything that is
    // not an OverviewBlock raises nothing.
    if ((sender as FrameworkElement)?.DataContext is OverviewBlock block)
      ActionRequested?.Invoke(this, block.Action);
  }
}
