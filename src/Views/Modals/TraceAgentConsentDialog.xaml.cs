/*
 * Shows a consent text as RTF in a themed box, taken from a TraceAgentConsentViewModel in the
 * DataContext. Every hyperlink in that text is styled and set to open its URI through the shell.
 * FindHyperlinks walks paragraphs, lists, sections and tables recursively, going into spans and
 * nested links. Each button stores a TraceAgentConsentResult and sets DialogResult before closing.
 * ConsentResult starts as No, so a close without a button reports No.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using ApplicationOptimization.ViewModels;

namespace ApplicationOptimization.Views.Modals;

/// <summary>
/// Interaction logic for TraceAgentConsentDialog.xaml
/// </summary>
public partial class TraceAgentConsentDialog : Window
{
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Mouse.OverrideCursor applies to the whole application until reset, so clearing it here
        // restores the normal pointer once the dialog is active.
        Mouse.OverrideCursor = null;
    }

    public TraceAgentConsentResult ConsentResult { get; private set; }

    public TraceAgentConsentDialog()
    {
        InitializeComponent();

        ConsentResult = TraceAgentConsentResult.No;

        // When the DataContext is not this view model or ConsentExists is false, nothing is loaded
        // and no links are wired.
        if (DataContext is TraceAgentConsentViewModel vm)
        {
            if (vm.ConsentExists)
            {
                ConsentBox.Selection.Load(vm.ConsentStream, System.Windows.DataFormats.Rtf);

                if (TryFindResource("TextBrush") is System.Windows.Media.Brush textBrush)
                {
                    System.Windows.Documents.TextRange textRange = new(ConsentBox.Document.ContentStart, ConsentBox.Document.ContentEnd);
                    textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty,
                                                 textBrush);
                }

                // This runs after the whole-range recolor, so setting Foreground on each link
                // overrides the text brush there. DodgerBlue is used when the theme has no
                // TextBrushHighlighted.
                System.Windows.Media.Brush linkBrush = TryFindResource("TextBrushHighlighted") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DodgerBlue;

                foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinks(ConsentBox.Document))
                {
                    hyperlink.Foreground = linkBrush;
                    hyperlink.TextDecorations = TextDecorations.Underline;
                    // Links are wired one by one because they only exist after the RTF load above.
                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                }
            }
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        if (e.Uri != null)
        {
            // UseShellExecute lets the shell open the URI with its registered handler instead of
            // treating it as an executable path. Setting Handled stops further navigation
            // handling.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }

    /// <summary>
    /// The enumeration is lazy: the tree is walked as the constructor's loop pulls each link.
    /// </summary>
    private static IEnumerable<System.Windows.Documents.Hyperlink> FindHyperlinks(System.Windows.Documents.FlowDocument document)
    {
        foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinksInBlocks(document.Blocks))
            yield return hyperlink;
    }

    private static IEnumerable<System.Windows.Documents.Hyperlink> FindHyperlinksInBlocks(System.Windows.Documents.BlockCollection blocks)
    {
        foreach (System.Windows.Documents.Block block in blocks)
        {
            // Block types other than these four contribute no links.
            if (block is System.Windows.Documents.Paragraph paragraph)
            {
                foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinksInInlines(paragraph.Inlines))
                    yield return hyperlink;
            }
            else if (block is System.Windows.Documents.List list)
            {
                // List items contain blocks, so the search restarts at block level for each item.
                foreach (System.Windows.Documents.ListItem listItem in list.ListItems)
                    foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinksInBlocks(listItem.Blocks))
                        yield return hyperlink;
            }
            else if (block is System.Windows.Documents.Section section)
            {
                foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinksInBlocks(section.Blocks))
                    yield return hyperlink;
            }
            else if (block is System.Windows.Documents.Table table)
            {
                // Each cell holds blocks, so tables nest through row groups, rows and cells before
                // recursing.
                foreach (System.Windows.Documents.TableRowGroup rowGroup in table.RowGroups)
                    foreach (System.Windows.Documents.TableRow row in rowGroup.Rows)
                        foreach (System.Windows.Documents.TableCell cell in row.Cells)
                            foreach (System.Windows.Documents.Hyperlink hyperlink in FindHyperlinksInBlocks(cell.Blocks))
                                yield return hyperlink;
            }
        }
    }

    private static IEnumerable<System.Windows.Documents.Hyperlink> FindHyperlinksInInlines(System.Windows.Documents.InlineCollection inlines)
    {
        foreach (System.Windows.Documents.Inline inline in inlines)
        {
            // Hyperlink derives from Span, so it must be tested first; otherwise it would be
            // searched but never yielded. Runs and other inlines yield nothing.
            if (inline is System.Windows.Documents.Hyperlink hyperlink)
            {
                yield return hyperlink;

                foreach (System.Windows.Documents.Hyperlink childLink in FindHyperlinksInInlines(hyperlink.Inlines))
                    yield return childLink;
            }
            else if (inline is System.Windows.Documents.Span span)
            {
                foreach (System.Windows.Documents.Hyperlink spanLink in FindHyperlinksInInlines(span.Inlines))
                    yield return spanLink;
            }
        }
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        ConsentResult = TraceAgentConsentResult.Yes;

        // Yes is the only button that sets DialogResult to true.
        DialogResult = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        ConsentResult = TraceAgentConsentResult.No;

        DialogResult = false;
        Close();
    }

    private void NoDontShowButton_Click(object sender, RoutedEventArgs e)
    {
        ConsentResult = TraceAgentConsentResult.NoDontShowAgain;

        // DialogResult is false here, the same as for No, so callers must read ConsentResult to
        // tell the two choices apart.
        DialogResult = false;
        Close();
    }
}
