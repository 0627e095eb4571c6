using System;
using System.Windows;
using System.Windows.Input;
using ApplicationOptimization.ViewModels;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for LicenseAgreement.xaml
/// </summary>
public partial class LicenseAgreement : Window
{
    public LicenseAgreement()
    {
        InitializeComponent();

        // DataContext must already be set by the XAML during InitializeComponent; if it is not a
        // LicenseAgreementViewModel, the box stays empty.
        if (DataContext is LicenseAgreementViewModel vm)
        {
            if (vm.LicenseExists)
            {
                // Loading through the selection inserts the RTF at the caret of the empty
                // document.
                LicenseBox.Selection.Load(vm.LicenseStream, System.Windows.DataFormats.Rtf);

                // The RTF carries its own colors; recoloring all text with the theme brush keeps
                // it readable. A theme without the key leaves the RTF's own colors.
                if (TryFindResource("TextBrush") is System.Windows.Media.Brush textBrush)
                {
                    System.Windows.Documents.TextRange textRange = new(LicenseBox.Document.ContentStart, LicenseBox.Document.ContentEnd);
                    textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, textBrush);
                }
            }
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Clears any wait cursor set by the caller before showing the dialog, so the user sees a
        // normal pointer.
        Mouse.OverrideCursor = null;
    }
}
