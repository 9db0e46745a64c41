// Stand-in for the MaterialDesignThemes package (not served here): maps its XAML namespace URI to this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
