using System.Windows;
using FastFolder.Core;

namespace FastFolder;

public partial class UsageTermsWindow : Window
{
    /// <param name="requireAcceptance">
    /// True when called from the delete path and the current version has not been
    /// accepted on this PC yet: the main button becomes "Accept", and accepting lets
    /// the deletion that triggered the window go ahead. False when opened from the
    /// main menu as a reference: there is nothing to accept and the button is "Close".
    /// </param>
    public UsageTermsWindow(bool requireAcceptance)
    {
        // Named controls such as Preamble, Sections and the buttons exist only after this call, so
        // it has to come before anything that sets them.
        InitializeComponent();

        Preamble.Text = UsageTerms.Preamble;
        Sections.ItemsSource = UsageTerms.Sections;

        bool accepted = UsageTerms.IsAccepted(App.Settings);
        // The Accept button shows only when the delete path asked for it and the terms are not yet
        // accepted; opened from the menu, or once accepted, the window is for reading.
        bool showAccept = requireAcceptance && !accepted;

        Intro.Text = showAccept
            ? "Please read these before deleting anything with FastFolder. Deleting needs your acceptance once on this PC."
            : "Version 1. Use of FastFolder is subject to these terms.";

        // The date is shown only when acceptance holds and a time was stored; otherwise the text
        // reads as not yet accepted, even if a stray time is present.
        Status.Text = accepted && App.Settings.TermsAcceptedAt is { } acceptedAt
            ? $"Accepted on this PC on {Format.Date(acceptedAt)}"
            : "Not yet accepted on this PC";

        AcceptButton.Visibility = showAccept ? Visibility.Visible : Visibility.Collapsed;
        DeclineButton.Content = showAccept ? "Not now" : "Close";
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // Storing the version number is what makes acceptance hold for this version; the time is
        // kept only so it can be shown.
        App.Settings.TermsAcceptedVersion = 1;
        App.Settings.TermsAcceptedAt = System.DateTime.Now;
        App.Settings.Save();
        DialogResult = true;
    }
}
