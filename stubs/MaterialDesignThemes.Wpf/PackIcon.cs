// Stand-in for the MaterialDesignThemes package (not served here), keeping only what VelreTro uses:
// PackIcon, a control that draws the icon its Kind names, taking the path data from the served
// Material.Icons package; PackIconKind, with only the kinds VelreTro uses; and
// PasswordBoxAssist.Password (PasswordBoxAssist.cs). XmlnsDefinition maps the namespace to the
// xmlns the XAML uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The names are those of Material.Icons' MaterialIconKind, which gives their path data.
    /// </summary>
    public enum PackIconKind
    {
        Application,
        Lock,
        LockOpenVariant,
        Refresh,
        FolderOpen,
        Skull,
        AlertCircle,
        ArrowLeft,
        DotsVertical,
        Information,
        Menu,
        Restart,
    }

    public class PackIcon : Control
    {
        // the icons' path data is drawn on a 24 x 24 canvas
        private const double IconSize = 24;

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // a filled background keeps the whole icon box clickable
            dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));

            var data = MaterialIconDataProvider.GetData(Enum.Parse<MaterialIconKind>(Kind.ToString()));
            var geometry = Geometry.Parse(data).Clone();
            geometry.Transform = new ScaleTransform(RenderSize.Width / IconSize, RenderSize.Height / IconSize);
            dc.DrawGeometry(Foreground, null, geometry);
        }
    }
}
