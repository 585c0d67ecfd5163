// Stand-in for the MahApps.Metro.IconPacks package, which the package registry here does not serve.
// It maps the package's XAML namespace onto the CLR namespace, as the package does, so that
// xmlns:iconPacks="http://metro.mahapps.com/winfx/xaml/iconpacks" resolves in the App's XAML.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/iconpacks", "iconPacks")]
