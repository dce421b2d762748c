/*
 * Provides a borderless, topmost, black window that shows a MediaElement supplied by the caller.
 * When loaded, the window covers the first non-primary monitor, or the primary one when no other
 * exists. The caller attaches the element and shows the window, and can hide it without closing it
 * so it can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using WinForms = System.Windows.Forms;

namespace ArtNetMediaBridge.Views
{
    public class FullScreenVideoWindow : Window
    {
        private readonly Grid _rootGrid;
        private MediaElement? _mediaElement;

        public FullScreenVideoWindow(string title)
        {
            Title = title;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Brushes.Black;
            AllowsTransparency = false;

            _rootGrid = new Grid
            {
                Background = Brushes.Black
            };

            Content = _rootGrid;

            Loaded += (_, _) =>
            {
                MoveToProjectorScreen();
            };
        }

        public void AttachMediaElement(MediaElement mediaElement)
        {
            // Attaching the element that is already shown does nothing, which avoids clearing it
            // and adding it to the grid again.
            if (ReferenceEquals(_mediaElement, mediaElement))
                return;

            // Removes the previous element so that only one is shown. A WPF element can have only
            // one parent, so the element passed in must not be hosted elsewhere.
            _rootGrid.Children.Clear();

            _mediaElement = mediaElement;
            _mediaElement.Stretch = Stretch.Uniform;
            _mediaElement.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _mediaElement.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

            _rootGrid.Children.Add(mediaElement);
        }

        public void MoveToProjectorScreen()
        {
            var allScreens = WinForms.Screen.AllScreens;

            // WinForms.Screen é usado apenas para identificar os monitores reais do Windows.
            var targetScreen =
                allScreens.FirstOrDefault(s => !s.Primary) ??
                WinForms.Screen.PrimaryScreen;

            if (targetScreen == null)
                return;

            // The window is placed on the target monitor before it is maximized, because
            // maximizing fills the monitor the window is currently on.
            Left = targetScreen.Bounds.Left;
            Top = targetScreen.Bounds.Top;

            Width = targetScreen.Bounds.Width;
            Height = targetScreen.Bounds.Height;

            WindowState = WindowState.Maximized;
        }

        public void HideWindow()
        {
            if (IsVisible)
                Hide();
        }
    }
}
