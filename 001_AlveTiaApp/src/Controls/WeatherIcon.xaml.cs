/*
 * A user control whose XAML can bind to its IconCode string dependency property; the constructor
 * only builds the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveTia.App.Controls
{
    public partial class WeatherIcon : UserControl
    {
        /// <summary>
        /// Instances whose IconCode is never set report "01d" as their icon code.
        /// </summary>
        public static readonly DependencyProperty IconCodeProperty =
            DependencyProperty.Register("IconCode", typeof(string), typeof(WeatherIcon), new PropertyMetadata("01d"));

        public string IconCode
        {
            get => (string)GetValue(IconCodeProperty);
            set => SetValue(IconCodeProperty, value);
        }

        public WeatherIcon()
        {
            InitializeComponent();
        }
    }
}
