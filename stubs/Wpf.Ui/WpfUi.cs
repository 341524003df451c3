// Stand-in for the WPF-UI control library (namespace Wpf.Ui, XAML namespace
// http://schemas.lepo.co/wpfui/2022/xaml), which NuGet does not serve here. It holds only the members
// that WineScore's code and XAML use, each done in plain WPF: a window, a title, an indeterminate
// progress indicator, and the theme and accent brushes that the XAML looks up.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        Mica,
    }

    /// <summary>A plain window painted with the theme's background brush.</summary>
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        }
    }

    /// <summary>
    /// Shows the title inside the window. The window keeps its own frame, so hiding both the
    /// maximize and minimize buttons makes it a window that cannot be resized.
    /// </summary>
    public class TitleBar : Border
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(string.Empty, (d, e) => ((TitleBar)d)._text.Text = (string)e.NewValue));

        private readonly TextBlock _text = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(16, 8, 16, 8) };

        public TitleBar()
        {
            Child = _text;
            Loaded += (_, _) =>
            {
                if (!ShowMaximize && !ShowMinimize && Window.GetWindow(this) is { } window)
                {
                    window.ResizeMode = ResizeMode.NoResize;
                }
            };
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool ShowMaximize { get; set; } = true;
        public bool ShowMinimize { get; set; } = true;
    }

    /// <summary>An indeterminate progress indicator.</summary>
    public class ProgressRing : ProgressBar
    {
    }
}

namespace Wpf.Ui.Appearance
{
    using Wpf.Ui.Controls;

    public enum ApplicationTheme
    {
        Light,
    }

    public static class ApplicationThemeManager
    {
        /// <summary>Puts the theme's brushes into the application resources.</summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccent = true)
        {
            var resources = Application.Current.Resources;
            resources["ApplicationBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA));
            resources["ControlElevationBorderBrush"] = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0));
        }
    }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Puts the accent colour and its brush into the application resources.</summary>
        public static void Apply(Color accent, ApplicationTheme theme, bool systemGlassColor, bool updateVisuals)
        {
            var resources = Application.Current.Resources;
            resources["SystemAccentColor"] = accent;
            resources["SystemAccentColorBrush"] = new SolidColorBrush(accent);
        }
    }
}
