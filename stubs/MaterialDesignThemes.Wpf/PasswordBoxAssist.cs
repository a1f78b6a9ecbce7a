// Stand-in for MaterialDesignThemes' PasswordBoxAssist (the package is not served here): the
// attached Password property, which keeps a PasswordBox's password and the property's binding in
// step both ways.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public static class PasswordBoxAssist
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
            "Password", typeof(string), typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        static PasswordBoxAssist()
        {
            // a class handler sees every box, also one whose bound value never changed yet
            EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent, new RoutedEventHandler(PasswordBox_PasswordChanged));
        }

        public static string GetPassword(DependencyObject element) => (string)element.GetValue(PasswordProperty);

        public static void SetPassword(DependencyObject element, string value) => element.SetValue(PasswordProperty, value);

        // property -> box
        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var value = (string)e.NewValue ?? "";
            if (d is PasswordBox box && box.Password != value)
                box.Password = value;
        }

        // box -> property (and so its binding), only for boxes that use the property
        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            if (box.ReadLocalValue(PasswordProperty) != DependencyProperty.UnsetValue && (GetPassword(box) ?? "") != box.Password)
                box.SetCurrentValue(PasswordProperty, box.Password);
        }
    }
}
