// Stand-in for WPF-UI (not served here): maps the library's XAML namespace onto the stand-in's
// controls, so the tray app's XAML keeps the xmlns it was written with.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
