using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FidoKeyManager.Views;

public partial class IconImage : UserControl
{
    public IconImage()
    {
        InitializeComponent();
        // With no path yet, this clears the mask. The tint callback does not run for the default
        // brush.
        UpdateMask();
    }

    public string? ImageSourcePath
    {
        get => (string?)GetValue(ImageSourcePathProperty);
        set => SetValue(ImageSourcePathProperty, value);
    }

    public static readonly DependencyProperty ImageSourcePathProperty =
        DependencyProperty.Register(
            nameof(ImageSourcePath),
            typeof(string),
            typeof(IconImage),
            new PropertyMetadata(null, OnImageSourcePathChanged)
        );

    private static void OnImageSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconImage icon)
        {
            icon.UpdateMask();
        }
    }

    public Brush? TintBrush
    {
        get => (Brush?)GetValue(TintBrushProperty);
        set => SetValue(TintBrushProperty, value);
    }

    public static readonly DependencyProperty TintBrushProperty =
        DependencyProperty.Register(
            nameof(TintBrush),
            typeof(Brush),
            typeof(IconImage),
            new PropertyMetadata(Brushes.Black, OnTintBrushChanged)
        );

    private static void OnTintBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconImage icon)
        {
            // A null brush falls back to Black, so the shape stays visible.
            icon.TintRect.Fill = (Brush?)e.NewValue ?? Brushes.Black;
        }
    }

    private void UpdateMask()
    {
        if (string.IsNullOrEmpty(ImageSourcePath))
        {
            TintRect.OpacityMask = null;
            return;
        }

        try
        {
            // Support pack URIs like "Resources/name.png" (leading slash optional)
            // and absolute file URIs. A leading slash marks a resource path even where .NET
            // would read it as an absolute file path.
            string path = ImageSourcePath!;
            if (!Uri.TryCreate(path, UriKind.Absolute, out var _) ||
                path.StartsWith('/'))
            {
                // Make pack URI if it's a local resource path
                if (!path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
                {
                    // treat as Resources relative path
                    path = $"pack://application:,,,/{path.TrimStart('/')}";
                }
            }

            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so no file or stream stays open.
            // Freezing makes the bitmap and brush read-only and usable from any thread.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();

            var mask = new ImageBrush(img)
            {
                Stretch = Stretch.Uniform
            };
            mask.Freeze();

            // Apply the PNG as OpacityMask — alpha of PNG defines visible shape.
            TintRect.OpacityMask = mask;
        }
        catch
        {
            // On any error just clear the mask so the control remains blank.
            TintRect.OpacityMask = null;
        }
    }
}
