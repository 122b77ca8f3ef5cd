using System.Windows;

// The default styles of DialogWindow, NumericValueTextBox, ColorPickerControl and Waiter are in
// Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
