/*
 * Shows an empty-state panel with title, text and status dependency properties, and sets its
 * DataContext to the control itself. A clickable area raises the bubbling AddClick routed event,
 * and an optional action card below it is driven by ActionText. Button_Click forwards a click as
 * AddClick only while the m_addclick_subscribed flag is set. ActionClick is a plain CLR event
 * raised from the card's button. Show and Hide pair the panel's visibility with starting and
 * stopping ScanVideo.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für HintWhenEmpty.xaml
/// </summary>
public partial class HintWhenEmpty
{
    /// <summary>
    /// True from the first handler added to AddClick until the last one is removed.
    /// </summary>
    private bool m_addclick_subscribed => m_addclick_count > 0;

    private int m_addclick_count;

    // Using a DependencyProperty as the backing store for Title. This enables animation, styling, binding, etc...
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(HintWhenEmpty));

    // Using a DependencyProperty as the backing store for Text.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(HintWhenEmpty));

    // Using a DependencyProperty as the backing store for Status.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register("Status", typeof(string), typeof(HintWhenEmpty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public HintWhenEmpty()
    {
        this.InitializeComponent();

        // always refresh the data context to make reference not null
        // if the user provided the same baord as datacontext the label
        // are not updated (bug!)
        this.DataContext = this;

        if (m_addclick_subscribed)
        {
            this.GridToClick.Cursor = Cursors.Hand;
        }
    }

    // Using a RoutedEvent as backing store for AddClick
    public static readonly RoutedEvent AddClickEvent = EventManager.RegisterRoutedEvent(nameof(AddClick),
                routingStrategy: RoutingStrategy.Bubble,
                handlerType: typeof(RoutedEventHandler),
                ownerType: typeof(HintWhenEmpty));

    /// <summary>
    /// Handlers live in the routed event store, so ancestors registered for AddClickEvent also
    /// receive the event when it is raised, as it bubbles up from this control.
    /// </summary>
    public event RoutedEventHandler AddClick
    {
        add
        {
            base.AddHandler(HintWhenEmpty.AddClickEvent, value);
            m_addclick_count++;
            this.GridToClick.Cursor = Cursors.Hand;
        }
        remove
        {
            base.RemoveHandler(HintWhenEmpty.AddClickEvent, value);
            if (m_addclick_count > 0)
            {
                m_addclick_count--;
            }
        }
    }

    private void RaiseAddClickEvent()
    {
        RoutedEventArgs newEventArgs = new(HintWhenEmpty.AddClickEvent);
        base.RaiseEvent(newEventArgs);
    }

    /// <summary>
    /// Raises AddClick directly, without the subscription check that Button_Click makes.
    /// </summary>
    protected void OnAddClick()
    {
        RaiseAddClickEvent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // While the flag is false, a click on the hint area does nothing.
        if (m_addclick_subscribed)
        {
            RaiseAddClickEvent();
        }
    }

    #region Action card

    /// <summary>
    /// Only ActionText has a change callback, so label, icon and automation id never affect
    /// visibility; the callback runs only on change, so the card keeps its markup visibility until
    /// ActionText is first assigned.
    /// </summary>
    public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(
        nameof(ActionText), typeof(string), typeof(HintWhenEmpty),
        new PropertyMetadata(null, (d, _) => ((HintWhenEmpty)d).UpdateActionCard()));

    public static readonly DependencyProperty ActionLabelProperty = DependencyProperty.Register(
        nameof(ActionLabel), typeof(string), typeof(HintWhenEmpty));

    public static readonly DependencyProperty ActionIconProperty = DependencyProperty.Register(
        nameof(ActionIcon), typeof(ImageSource), typeof(HintWhenEmpty));

    public static readonly DependencyProperty ActionAutomationIdProperty = DependencyProperty.Register(
        nameof(ActionAutomationId), typeof(string), typeof(HintWhenEmpty));

    /// <summary>
    /// An invitation to something the empty state can put right, shown as a card under the hint. Empty text
    /// hides the card.
    /// </summary>
    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public string ActionLabel
    {
        get => (string)GetValue(ActionLabelProperty);
        set => SetValue(ActionLabelProperty, value);
    }

    public ImageSource ActionIcon
    {
        get => (ImageSource)GetValue(ActionIconProperty);
        set => SetValue(ActionIconProperty, value);
    }

    public string ActionAutomationId
    {
        get => (string)GetValue(ActionAutomationIdProperty);
        set => SetValue(ActionAutomationIdProperty, value);
    }

    /// <summary>
    /// Raised by the card's button; the click is marked handled so it goes no further.
    /// </summary>
    public event RoutedEventHandler? ActionClick;

    private void UpdateActionCard()
    {
        // Null and empty both collapse the card.
        this.ActionCard.Visibility = string.IsNullOrEmpty(ActionText) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        this.ActionClick?.Invoke(this, e);
    }

    #endregion

    /// <summary>
    /// The panel is made visible before the video starts, and Hide stops the video before
    /// collapsing, so playback only runs while the panel is shown.
    /// </summary>
    public void Show()
    {
        this.Visibility = Visibility.Visible;
        this.ScanVideo.Start();
    }

    public void Hide()
    {
        this.ScanVideo.Stop();
        this.Visibility = Visibility.Collapsed;
    }
}
