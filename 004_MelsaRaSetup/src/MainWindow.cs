/*
 * The setup window that SetupController shows for full and passive display, in its plainest form:
 * the model is its DataContext, and the buttons run the model's commands.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Setup
{
    public sealed class MainWindow : Window
    {
        private readonly SetupModel model;

        public MainWindow(SetupModel model)
        {
            this.model = model;
            DataContext = model;
            Width = 560;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetBinding(TitleProperty, new Binding(nameof(SetupModel.WindowTitle)));
            var page = new TextBlock { Margin = new Thickness(12) };
            page.SetBinding(TextBlock.TextProperty, new Binding(nameof(SetupModel.Page)));
            var buttons = new WrapPanel { Margin = new Thickness(12) };
            AddButton(buttons, "Install", nameof(SetupModel.InstallCommand));
            AddButton(buttons, "Repair", nameof(SetupModel.RepairCommand));
            AddButton(buttons, "Uninstall", nameof(SetupModel.UninstallCommand));
            AddButton(buttons, "Launch", nameof(SetupModel.LaunchCommand));
            AddButton(buttons, "Cancel", nameof(SetupModel.CancelCommand));
            var panel = new StackPanel();
            panel.Children.Add(page);
            panel.Children.Add(buttons);
            Content = panel;
        }

        /// Set by SetupController before it closes the window; until then closing asks the model.
        public bool AllowClose { get; set; }

        public bool BringToFront()
        {
            Topmost = true;
            Topmost = false;
            return Activate();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowClose)
            {
                e.Cancel = true;
                model.RequestClose();
            }
            base.OnClosing(e);
        }

        private static void AddButton(Panel panel, string text, string command)
        {
            var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(12, 4, 12, 4) };
            button.SetBinding(Button.CommandProperty, new Binding(command));
            panel.Children.Add(button);
        }
    }
}
