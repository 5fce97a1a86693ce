/*
 * Fills a two-column grid with label and value rows for one package view model, following the
 * ordered entries of a ProfileItems profile read from the application's resources. Each entry is
 * either a separator or names a property of AppPackageVM, which is looked up by reflection. Only
 * properties that return a non-empty string produce a row. The grid is cleared at the start of
 * each DisplayDetails call. Exceptions are logged rather than thrown, leaving whatever rows were
 * added before the failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für DetailsControl.xaml
/// </summary>
public partial class DetailsControl
{
    public DetailsControl()
    {
        InitializeComponent();
    }

    private Border GetSeparator()
    {
        Border border = new()
        {
            Style = this.FindResource("InfoSeparator") as Style,
        };
        return border;
    }

    /// <summary>
    /// Display application or update details. Hides elements and separators depending
    /// on the data. Each detail have a position in the view layout
    /// </summary>
    public void DisplayDetails(AppPackageVM AppPackageVM)
    {
        try
        {
            InfoMainGrid.Children.Clear();
            InfoMainGrid.RowDefinitions.Clear();

            int currentRow = 0;
            ProfileItems oProfileItems = new(Properties.Resources.ResourceManager);
            bool bLastWasSeparator = false;
            foreach (ProfileItem profileItem in oProfileItems)
            {
                // One Auto row is added per profile entry even when nothing lands in it; rows
                // beyond the last one filled have no children and take no height.
                InfoMainGrid.RowDefinitions.Add(new RowDefinition()
                {
                    Height = GridLength.Auto
                });

                Internals.Log?.Debug("Showing element '{0}'", profileItem);

                if (ProfileItems.IsSeparator(profileItem.Key) && bLastWasSeparator == false)
                {
                    // A separator met while currentRow is 0 draws nothing, so the panel never
                    // begins with a line.
                    if (currentRow != 0)
                    {
                        // add separator
                        Border separator = GetSeparator();
                        InfoMainGrid.Children.Add(separator);
                        // The separator spans both columns on its own row, and currentRow moves
                        // past it.
                        Grid.SetRow(separator, currentRow++);
                        Grid.SetColumn(separator, 0);
                        Grid.SetColumnSpan(separator, 2);
                        bLastWasSeparator = true;
                    }
                }
                else
                {
                    // A name that matches no public property of AppPackageVM finds nothing, and
                    // the entry adds no row.
                    var valueProperty = typeof(AppPackageVM).GetProperty(profileItem.Name ?? string.Empty);
                    if (valueProperty != null)
                    {
                        object? value = valueProperty.GetValue(AppPackageVM, null);

                        // Only strings count: a null, empty or non-string value, for which value
                        // as string yields null, produces no row.
                        if (string.IsNullOrEmpty(value as string) == false)
                        {
                            // add element
                            TextBlock title = new TextBlock()
                            {
                                Text = profileItem.Label,
                                Style = this.FindResource("LabelTextBlock") as Style
                            };
                            TextBlock content = new TextBlock()
                            {
                                Text = value as string,
                                Style = this.FindResource("InfoTextBlock") as Style
                            };

                            InfoMainGrid.Children.Add(title);
                            InfoMainGrid.Children.Add(content);

                            Grid.SetRow(title, currentRow);
                            Grid.SetColumn(title, 0);
                            // Label and value share currentRow, which advances once for the pair.
                            Grid.SetRow(content, currentRow++);
                            Grid.SetColumn(content, 1);

                            bLastWasSeparator = false;
                        }
                    }
                }
            }
        }
        catch (Exception oException)
        {
            // Rows added before the failure stay in the grid.
            Internals.Log?.Error("Error while adding elements", oException);
        }
    }
}
