/*
 * The setup window that SetupController shows for full and passive display, in its plainest form:
 * the model is its DataContext, each page is a panel shown while the model's page flag is true, the
 * prompt and the licence overlay replace the pages while they are open, and the buttons run the
 * model's commands. Texts the model does not hold come from Loc. A device change (a drive plugged
 * in or removed) goes to SetupModel.OnDevicesChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelsaRa.Setup
{
    /// <summary>
    /// Builds the whole window in code in the constructor. Every relative binding resolves against
    /// the model through the inherited DataContext, except inside item templates, where each
    /// binding reads the list item. The static helpers each return one bound element, so the layout
    /// reads as nested calls. Texts passed as keys are read from Loc once, while the window is
    /// built.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// The hook compares only the message id and ignores wParam, so every device-change
        /// notification of any kind reaches the model.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// One converter serves every visibility binding. True gives Visible and false gives
        /// Collapsed, so a hidden page takes up no space in the stack.
        /// </summary>
        private static readonly BooleanToVisibilityConverter Visible = new BooleanToVisibilityConverter();

        /// <summary>
        /// Kept for the close request and the message hook, which act on the model outside any
        /// binding.
        /// </summary>
        private readonly SetupModel model;

        public MainWindow(SetupModel model)
        {
            this.model = model;
            // Set before any binding is created, so that each Binding(path) below finds the model
            // as soon as it is attached.
            DataContext = model;
            Width = 600;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetBinding(TitleProperty, new Binding(nameof(SetupModel.WindowTitle)));

            var heading = Text(nameof(SetupModel.Heading));
            heading.FontSize = 18;
            heading.FontWeight = FontWeights.SemiBold;

            // The outer panel is bound to PromptHidden, so the heading, every page and the notice
            // go away together while the prompt is open. Inside it, each page is shown whenever
            // its own flag is true. The window does not keep those flags exclusive, so the model
            // has to keep at most one of them true. The heading and subheading belong to no page
            // and stay visible on all of them.
            var pages = Page(nameof(SetupModel.PromptHidden),
                heading,
                Text(nameof(SetupModel.Subheading)),
                Page(nameof(SetupModel.IsLoadingPage), Label("LoadingText")),
                StartPage(),
                InstallPage(),
                Page(nameof(SetupModel.IsMaintenancePage),
                    Text(nameof(SetupModel.BodyText)),
                    Buttons(
                        TextButton("RepairButton", nameof(SetupModel.RepairCommand)),
                        TextButton("UninstallButton", nameof(SetupModel.UninstallCommand)),
                        Shown(TextButton("PortableStartTitle", nameof(SetupModel.StartPortableCommand)), nameof(SetupModel.PortableEnabled)),
                        TextButton("CancelButton", nameof(SetupModel.CancelCommand)))),
                Page(nameof(SetupModel.IsUninstallPage),
                    Text(nameof(SetupModel.BodyText)),
                    Buttons(
                        TextButton("UninstallButton", nameof(SetupModel.UninstallCommand)),
                        TextButton("CancelButton", nameof(SetupModel.CancelCommand)))),
                Page(nameof(SetupModel.IsProgressPage),
                    Text(nameof(SetupModel.StatusText)),
                    Progress(),
                    Buttons(TextButton("CancelButton", nameof(SetupModel.CancelCommand)))),
                DonePage(),
                MessagePage(),
                PortableDrivePage(),
                PortableOptionsPage(),
                Page(nameof(SetupModel.IsPortableProgressPage),
                    List(nameof(SetupModel.PortableSteps), Row(StepMark(), TextFactory(nameof(PortableStep.Text)))),
                    Text(nameof(SetupModel.StatusText)),
                    Progress(),
                    Buttons(TextButton("CancelButton", nameof(SetupModel.CancelCommand)))),
                Page(nameof(SetupModel.IsPortableDonePage),
                    Label("PortableHowToCaption"),
                    List(nameof(SetupModel.HowToItems), Row(NumberFactory(), TextFactory(nameof(NumberedText.Text)))),
                    Buttons(
                        BoundButton(nameof(SetupModel.EjectButtonText), nameof(SetupModel.EjectButtonName), nameof(SetupModel.EjectCommand)),
                        TextButton("OpenFolderButton", nameof(SetupModel.OpenFolderCommand)),
                        TextButton("CloseButton", nameof(SetupModel.CloseCommand)))),
                Shown(Text(nameof(SetupModel.Notice)), nameof(SetupModel.HasNotice)));

            // TextFactory(".") binds each prompt item to the item itself, so the items are shown
            // by their string conversion. Both buttons get a null name, so they set no automation
            // name of their own.
            var prompt = Page(nameof(SetupModel.PromptVisible),
                Bold(Text(nameof(SetupModel.PromptTitle))),
                Text(nameof(SetupModel.PromptText)),
                List(nameof(SetupModel.PromptItems), TextFactory(".")),
                Buttons(
                    BoundButton(nameof(SetupModel.PromptPrimary), null, nameof(SetupModel.PromptPrimaryCommand)),
                    BoundButton(nameof(SetupModel.PromptSecondary), null, nameof(SetupModel.PromptSecondaryCommand))));

            // The overlay sits outside the pages panel, so the pages are hidden only while
            // PromptHidden is false, not by this flag.
            var licence = Page(nameof(SetupModel.LicenseOverlayVisible),
                Label("LicenseOverlayText"),
                Buttons(
                    TextButton("AcceptButton", nameof(SetupModel.AcceptLicenseOverlayCommand)),
                    TextButton("CloseButton", nameof(SetupModel.CloseLicenseOverlayCommand))));

            // The three parts stack in this order, and collapsed ones take no height. The
            // ScrollViewer lets a page taller than the 520-pixel window scroll rather than be
            // clipped.
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(pages);
            panel.Children.Add(prompt);
            panel.Children.Add(licence);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// Set by SetupController before it closes the window; until then closing asks the model.
        public bool AllowClose { get; set; }

        /// <summary>
        /// Setting Topmost and clearing it again raises the window above the others without leaving
        /// it always on top. The result is Activate's, so false means the window could not be
        /// activated.
        /// </summary>
        public bool BringToFront()
        {
            Topmost = true;
            Topmost = false;
            return Activate();
        }

        /// <summary>
        /// While AllowClose is false, any close request, whether from the title bar or from Alt+F4,
        /// is cancelled and passed to the model, which decides what happens.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowClose)
            {
                e.Cancel = true;
                // WPF refuses Close() while Closing is raised, so the request runs after it returns.
                Dispatcher.BeginInvoke(new Action(model.RequestClose));
            }
            // Runs in both cases, so handlers of Closing still see the Cancel value set above.
            base.OnClosing(e);
        }

        /// <summary>
        /// The hook needs the window handle, which exists only from SourceInitialized on. The null
        /// check skips the hook if no source is found for the handle.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnMessage);
        }

        /// <summary>
        /// Returns zero and leaves handled false, so WPF and any other hook still process the
        /// message. One plug-in can raise several notifications, and each one calls the model.
        /// </summary>
        private IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == WM_DEVICECHANGE)
            {
                model.OnDevicesChanged();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The portable choice's title is a fixed text from Loc, while the install choice takes its
        /// title from the model.
        /// </summary>
        private static StackPanel StartPage()
        {
            return Page(nameof(SetupModel.IsStartPage),
                Text(nameof(SetupModel.StartText)),
                Choice(nameof(SetupModel.StartInstallCommand), Bold(Text(nameof(SetupModel.StartInstallTitle))), Text(nameof(SetupModel.StartInstallDescription))),
                Choice(nameof(SetupModel.StartPortableCommand), Bold(Label("PortableStartTitle")), Text(nameof(SetupModel.StartPortableDescription))),
                Buttons(TextButton("CancelButton", nameof(SetupModel.CancelCommand))));
        }

        /// <summary>
        /// PropertyChanged makes each keystroke write InstallFolder at once instead of on focus
        /// loss, so any command condition that reads the folder can follow the typing.
        /// </summary>
        private static StackPanel InstallPage()
        {
            var folder = new TextBox { Margin = new Thickness(0, 4, 0, 4) };
            folder.SetBinding(TextBox.TextProperty, new Binding(nameof(SetupModel.InstallFolder)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return Page(nameof(SetupModel.IsInstallPage),
                Label("InstallFolderLabel"),
                folder,
                Buttons(TextButton("ChangeFolderButton", nameof(SetupModel.ChangeFolderCommand))),
                Check(nameof(SetupModel.LicenseAccepted), Loc.Get("AcceptLicense")),
                Buttons(
                    Shown(TextButton("BackButton", nameof(SetupModel.BackCommand)), nameof(SetupModel.ShowBack)),
                    BoundButton(nameof(SetupModel.PrimaryInstallText), nameof(SetupModel.PrimaryInstallName), nameof(SetupModel.InstallCommand)),
                    TextButton("CancelButton", nameof(SetupModel.CancelCommand))));
        }

        /// <summary>
        /// Renders the same Recommendations list twice: as cards, with the icon beside a column of
        /// texts, and as 170-pixel tiles. ShowRecommendationCard and ShowRecommendationTiles choose
        /// which of the two is visible.
        /// </summary>
        private static StackPanel DonePage()
        {
            var title = TextFactory(nameof(Recommendation.Title));
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            var card = List(nameof(SetupModel.Recommendations),
                Row(ImageFactory(), Column(title, TextFactory(nameof(Recommendation.Text)), LearnMoreFactory())));
            var tile = Column(ImageFactory(), TextFactory(nameof(Recommendation.Name)), TextFactory(nameof(Recommendation.ShortText)), LearnMoreFactory());
            tile.SetValue(WidthProperty, 170d);
            var tiles = List(nameof(SetupModel.Recommendations), tile);
            // The WrapPanel flows tiles into rows. For example, a 540-pixel row holds three tiles
            // (3 × 170 = 510), and the fourth wraps to the next row.
            tiles.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            return Page(nameof(SetupModel.IsDonePage),
                Text(nameof(SetupModel.BodyText)),
                Page(nameof(SetupModel.ShowRecommendationCard), Text(nameof(SetupModel.RecommendationCaption)), card),
                Page(nameof(SetupModel.ShowRecommendationTiles), Text(nameof(SetupModel.RecommendationCaption)), tiles),
                Page(nameof(SetupModel.ShowPortableHint),
                    Text(nameof(SetupModel.PortableDoneHintText)),
                    Buttons(TextButton("PortableStartTitle", nameof(SetupModel.StartPortableCommand)))),
                Buttons(
                    Shown(TextButton("LaunchButton", nameof(SetupModel.LaunchCommand)), nameof(SetupModel.ShowLaunch)),
                    Shown(TextButton("RestartButton", nameof(SetupModel.RestartCommand)), nameof(SetupModel.ShowRestart)),
                    TextButton("CloseButton", nameof(SetupModel.CloseCommand))));
        }

        /// <summary>
        /// While DetailIsCode is true, the trigger switches the detail text to a monospaced font.
        /// The margin and wrapping set by Text() are local values, which the style does not
        /// override.
        /// </summary>
        private static StackPanel MessagePage()
        {
            var code = new Style(typeof(TextBlock));
            var trigger = new DataTrigger { Binding = new Binding(nameof(SetupModel.DetailIsCode)), Value = true };
            trigger.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas")));
            code.Triggers.Add(trigger);
            var detail = Text(nameof(SetupModel.DetailText));
            detail.Style = code;
            return Page(nameof(SetupModel.IsMessagePage),
                Text(nameof(SetupModel.BodyText)),
                detail,
                Buttons(
                    Shown(TextButton("OpenLogButton", nameof(SetupModel.OpenLogCommand)), nameof(SetupModel.ShowLogLink)),
                    Shown(TextButton("RetryButton", nameof(SetupModel.RetryCommand)), nameof(SetupModel.ShowRetry)),
                    TextButton("CloseButton", nameof(SetupModel.CloseCommand))));
        }

        /// <summary>
        /// Drives for which IsUsable is false stay listed but disabled. The list, the loading text
        /// and the no-drives text each follow their own model flag. The licence check box is
        /// created without text and then bound to PortableAcceptName, so its wording comes from the
        /// model.
        /// </summary>
        private static StackPanel PortableDrivePage()
        {
            var drives = Choices(nameof(SetupModel.Drives), nameof(SetupModel.SelectedDrive),
                Column(TextFactory(nameof(PortableDrive.Title)), TextFactory(nameof(PortableDrive.Detail))),
                nameof(PortableDrive.IsUsable), nameof(PortableDrive.AccessibleName));
            var accept = Check(nameof(SetupModel.PortableLicenseAccepted), null);
            accept.SetBinding(ContentControl.ContentProperty, new Binding(nameof(SetupModel.PortableAcceptName)));
            return Page(nameof(SetupModel.IsPortableDrivePage),
                Text(nameof(SetupModel.RequiredText)),
                Shown(Label("DrivesLoadingText"), nameof(SetupModel.DrivesLoading)),
                Shown(Label("NoDrives"), nameof(SetupModel.ShowNoDrives)),
                Shown(drives, nameof(SetupModel.HasDrives)),
                Buttons(BoundButton(nameof(SetupModel.DriveFilterText), null, nameof(SetupModel.ToggleAllDrivesCommand))),
                Text(nameof(SetupModel.TargetText)),
                accept,
                Buttons(TextButton("PortableLicenseLink", nameof(SetupModel.ShowLicenseCommand))),
                Buttons(
                    Shown(TextButton("BackButton", nameof(SetupModel.BackCommand)), nameof(SetupModel.ShowBack)),
                    TextButton("NextButton", nameof(SetupModel.NextCommand)),
                    TextButton("CancelButton", nameof(SetupModel.CancelCommand))));
        }

        /// <summary>
        /// The label and text box inside an option appear only while that option's NeedsInput is
        /// true. Input is written to the option on each keystroke, as with the install folder.
        /// </summary>
        private static StackPanel PortableOptionsPage()
        {
            var label = TextFactory(nameof(PortableLicenseOption.InputLabel));
            label.SetBinding(VisibilityProperty, new Binding(nameof(PortableLicenseOption.NeedsInput)) { Converter = Visible });
            var input = new FrameworkElementFactory(typeof(TextBox));
            input.SetBinding(TextBox.TextProperty, new Binding(nameof(PortableLicenseOption.Input)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            input.SetBinding(VisibilityProperty, new Binding(nameof(PortableLicenseOption.NeedsInput)) { Converter = Visible });
            var options = Choices(nameof(SetupModel.LicenseOptions), nameof(SetupModel.SelectedLicenseOption),
                Column(Row(TextFactory(nameof(PortableLicenseOption.Title)), TextFactory(nameof(PortableLicenseOption.DescriptionSuffix))), label, input),
                nameof(PortableLicenseOption.IsEnabled), nameof(PortableLicenseOption.AccessibleName));
            return Page(nameof(SetupModel.IsPortableOptionsPage),
                Text(nameof(SetupModel.ArchitectureText)),
                Label("PortableLicenseCaption"),
                options,
                Shown(Text(nameof(SetupModel.LicenseHint)), nameof(SetupModel.HasLicenseHint)),
                Text(nameof(SetupModel.TargetText)),
                Buttons(
                    Shown(TextButton("BackButton", nameof(SetupModel.BackCommand)), nameof(SetupModel.ShowBack)),
                    BoundButton(nameof(SetupModel.CopyButtonText), nameof(SetupModel.CopyButtonName), nameof(SetupModel.CopyCommand)),
                    TextButton("CancelButton", nameof(SetupModel.CancelCommand))));
        }

        /// <summary>
        /// Keeps the children in the given order, then binds the panel's visibility to the flag.
        /// </summary>
        private static StackPanel Page(string flag, params UIElement[] children)
        {
            var panel = new StackPanel();
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
            return Shown(panel, flag);
        }

        /// <summary>
        /// Returns the element it was given, so it can wrap an argument inside a nested call. A
        /// second call on the same element replaces the earlier visibility binding.
        /// </summary>
        private static T Shown<T>(T element, string flag) where T : FrameworkElement
        {
            element.SetBinding(VisibilityProperty, new Binding(flag) { Converter = Visible });
            return element;
        }

        /// <summary>
        /// The path resolves against the current DataContext, which is the model everywhere this is
        /// used.
        /// </summary>
        private static TextBlock Text(string path)
        {
            var text = new TextBlock { Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>
        /// The text is read once, so a later change to Loc.Culture does not reach labels that have
        /// already been built.
        /// </summary>
        private static TextBlock Label(string key)
        {
            return new TextBlock { Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap, Text = Loc.Get(key) };
        }

        private static TextBlock Bold(TextBlock text)
        {
            text.FontWeight = FontWeights.SemiBold;
            return text;
        }

        /// <summary>
        /// OneWay stops the bar, whose Value binds two-way by default, from writing back into the
        /// model. The bar clamps values to the range 0 to 100, so a value of 150 shows as full.
        /// </summary>
        private static ProgressBar Progress()
        {
            var bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 4) };
            bar.SetBinding(RangeBase.ValueProperty, new Binding(nameof(SetupModel.ProgressValue)) { Mode = BindingMode.OneWay });
            return bar;
        }

        /// <summary>
        /// IsChecked binds two-way by default, so ticking the box sets the model property. A null
        /// text leaves the content free for a binding.
        /// </summary>
        private static CheckBox Check(string path, string text)
        {
            var check = new CheckBox { Content = text, Margin = new Thickness(0, 8, 0, 4) };
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path));
            return check;
        }

        /// <summary>
        /// The WrapPanel moves buttons to a new line when the window is too narrow to fit them on
        /// one.
        /// </summary>
        private static WrapPanel Buttons(params Button[] buttons)
        {
            var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var button in buttons)
            {
                panel.Children.Add(button);
            }
            return panel;
        }

        private static Button TextButton(string key, string command)
        {
            return CommandButton(Loc.Get(key), command);
        }

        /// The text comes from the model; name, when given, is its text without the access key.
        private static Button BoundButton(string text, string name, string command)
        {
            // Created with no content; the binding on the next line supplies it.
            var button = CommandButton(null, command);
            button.SetBinding(ContentControl.ContentProperty, new Binding(text));
            if (name != null)
            {
                button.SetBinding(AutomationProperties.NameProperty, new Binding(name));
            }
            return button;
        }

        /// <summary>
        /// Left alignment keeps the title and description flush with the button's left edge.
        /// </summary>
        private static Button Choice(string command, TextBlock title, TextBlock description)
        {
            var content = new StackPanel();
            content.Children.Add(title);
            content.Children.Add(description);
            var button = CommandButton(content, command);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            return button;
        }

        /// <summary>
        /// Through the Command binding, the button is disabled whenever CanExecute returns false,
        /// and WPF checks again each time the command raises CanExecuteChanged.
        /// </summary>
        private static Button CommandButton(object content, string command)
        {
            var button = new Button { Content = content, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(12, 4, 12, 4) };
            button.SetBinding(ButtonBase.CommandProperty, new Binding(command));
            return button;
        }

        /// <summary>
        /// An ItemsControl shows the items without any selection. The template's bindings read each
        /// item rather than the model.
        /// </summary>
        private static ItemsControl List(string items, FrameworkElementFactory item)
        {
            var list = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = item }, Margin = new Thickness(0, 4, 0, 4) };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items));
            return list;
        }

        /// A list to choose one item from; an item is enabled while its enabled member is true.
        private static ListBox Choices(string items, string selected, FrameworkElementFactory item, string enabled, string name)
        {
            var style = new Style(typeof(ListBoxItem));
            // Setters that hold a Binding bind each generated container to its own item, so
            // enabled state and name are set per row.
            style.Setters.Add(new Setter(IsEnabledProperty, new Binding(enabled)));
            style.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding(name)));
            var list = new ListBox { ItemTemplate = new DataTemplate { VisualTree = item }, ItemContainerStyle = style, Margin = new Thickness(0, 4, 0, 4) };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items));
            // TwoWay writes the clicked item into the model and also shows the model's choice when
            // the page opens. A disabled row cannot be clicked.
            list.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
            return list;
        }

        /// <summary>
        /// Wrapping lets long item texts break inside the width of the list.
        /// </summary>
        private static FrameworkElementFactory TextFactory(string path)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            return text;
        }

        private static FrameworkElementFactory NumberFactory()
        {
            var number = new FrameworkElementFactory(typeof(TextBlock));
            // StringFormat adds the list numbering, so Number 3 is shown as "3. ".
            number.SetBinding(TextBlock.TextProperty, new Binding(nameof(NumberedText.Number)) { StringFormat = "{0}. " });
            return number;
        }

        /// Pending, active or done, as a mark before the step's text.
        private static FrameworkElementFactory StepMark()
        {
            var style = new Style(typeof(TextBlock));
            // The base text applies to Pending and to any state that neither trigger matches.
            style.Setters.Add(new Setter(TextBlock.TextProperty, "○ "));
            foreach (var state in new[] { PortableStepState.Active, PortableStepState.Done })
            {
                var trigger = new DataTrigger { Binding = new Binding(nameof(PortableStep.State)), Value = state };
                // One trigger per listed state: Done shows a check mark and Active shows an arrow.
                trigger.Setters.Add(new Setter(TextBlock.TextProperty, state == PortableStepState.Done ? "✓ " : "► "));
                style.Triggers.Add(trigger);
            }
            var mark = new FrameworkElementFactory(typeof(TextBlock));
            mark.SetValue(StyleProperty, style);
            return mark;
        }

        /// <summary>
        /// The binding converts the item's IconUri into an image source. The width is fixed at 48
        /// pixels, so icons line up whatever their size.
        /// </summary>
        private static FrameworkElementFactory ImageFactory()
        {
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Recommendation.IconUri)));
            image.SetValue(WidthProperty, 48d);
            image.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            image.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            return image;
        }

        private static FrameworkElementFactory LearnMoreFactory()
        {
            var button = new FrameworkElementFactory(typeof(Button));
            // The caption is read from Loc once, when the template is built. The command and the
            // accessible name come from each recommendation.
            button.SetValue(ContentControl.ContentProperty, Loc.Get("RecommendLearnMore"));
            button.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            button.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
            button.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(Recommendation.OpenCommand)));
            button.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(Recommendation.AccessibleName)));
            return button;
        }

        /// <summary>
        /// A Column turned horizontal, so a row keeps the column's 4-pixel top and bottom margin.
        /// </summary>
        private static FrameworkElementFactory Row(params FrameworkElementFactory[] children)
        {
            var row = Column(children);
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return row;
        }

        /// <summary>
        /// Children are appended in the order given, which is the order they are shown in each
        /// generated item.
        /// </summary>
        private static FrameworkElementFactory Column(params FrameworkElementFactory[] children)
        {
            var column = new FrameworkElementFactory(typeof(StackPanel));
            column.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
            foreach (var child in children)
            {
                column.AppendChild(child);
            }
            return column;
        }
    }
}
