/*
 * Builds a message dialog in code as an inline panel: a card with a title, the message text and a
 * row of buttons chosen from the MessageBoxButton value. Clicking a button records its
 * MessageBoxResult in Result. It also sets DialogResult to true for OK or Yes and to false
 * otherwise.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelriDor.Infrastructure;

namespace MelriDor;

internal sealed class InlineMessagePanel : InlinePanel
{
    public MessageBoxResult Result { get; private set; }

    internal InlineMessagePanel(string text, string title, MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        Title = title;
        // Until a button is clicked, Result stays No for YesNo and Cancel for every other button
        // set, so a dismissal without a choice reads as a refusal.
        Result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        var card = new Border
        {
            MaxWidth = 820,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(14, 32, 48)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(48, 79, 102)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 15,
            Foreground = Brushes.LightSteelBlue,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 24)
        });
        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // Traced: OK gives {OK}, OKCancel gives {OK, Cancel}, YesNo gives {Yes, No}, and
        // YesNoCancel gives {Yes, No, Cancel}; each button's label is the enum name.
        var buttonResults = buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.YesNo
            ? new[] { MessageBoxResult.Yes, MessageBoxResult.No }
            : new[] { MessageBoxResult.OK };
        if (buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel)
        {
            buttonResults = buttonResults.Concat(new[] { MessageBoxResult.Cancel }).ToArray();
        }

        foreach (var buttonResult in buttonResults)
        {
            var button = new Button
            {
                Content = buttonResult.ToString(),
                MinWidth = 100,
                MinHeight = 38,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(16, 6, 16, 6),
                IsDefault = buttonResult == (defaultResult == MessageBoxResult.None ? MessageBoxResult.OK : defaultResult)
            };
            // The shared style applies only when the application defines that resource; otherwise
            // the button keeps its default look.
            if (Application.Current?.TryFindResource("PanelButtonStyle") is Style buttonStyle)
            {
                button.Style = buttonStyle;
            }
            var captured = buttonResult;
            button.Click += (_, _) =>
            {
                Result = captured;
                DialogResult = captured == MessageBoxResult.OK || captured == MessageBoxResult.Yes;
            };
            buttonPanel.Children.Add(button);
        }

        stack.Children.Add(buttonPanel);
        card.Child = stack;
        // The ScrollViewer lets long text scroll vertically, while disabling horizontal scrolling
        // keeps the text wrapping.
        Content = new ScrollViewer
        {
            Content = card,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(20)
        };
    }
}
