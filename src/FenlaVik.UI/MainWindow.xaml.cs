/*
 * Code-behind for the main window, forwarding user actions to the shared MainViewModel. Folder
 * pickers fill the input and output paths, and a radio button chooses the Access migration mode. A
 * text box takes comma-separated name=password pairs and stores them in the view model's password
 * store; a flag tracks whether the box holds real input or its placeholder. Running a migration
 * first applies any pending passwords. Afterwards, if .accdb files were produced, it reveals a
 * button that launches an external tool or opens its web page. The window also answers the view
 * model's review prompt with a ReviewDialog and submits the result.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenlaVik.Core.Reviews;
using FenlaVik.UI.ViewModels;
using Microsoft.Win32;

namespace FenlaVik.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Restored after passwords are added; it also shows the comma-separated name=password format
    /// that ParsePasswords accepts.
    /// </summary>
    private const string PasswordPlaceholder = "filename.xls=password, another.mdb=pass123";

    private readonly MainViewModel _viewModel = new();
    /// <summary>
    /// False while the box shows the placeholder, so placeholder text is never parsed as passwords.
    /// </summary>
    private bool _passwordBoxHasInput;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.OnReviewPrompt += async (completedCount, remainingCredits) =>
        {
            // A completed count of 1 gets the first-migration wording; any other count gets the
            // closing wording.
            var msg = completedCount == 1
                ? "You just completed your first migration! How's it going so far?"
                : "All done! How was your experience with FenlaVik?";

            var dialog = new ReviewDialog(msg) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                var client = new ReviewClient("https://vendor.example");
                // The license key goes with the review, and the outcome is reported only through
                // the log, success or not.
                var success = await client.SubmitAsync(_viewModel.LicenseKey, dialog.SelectedRating,
                    dialog.ReviewComment, dialog.ReviewEmail);
                _viewModel.LogMessages.Add(success
                    ? "Thank you for your review!"
                    : "Review submission failed — you can try again later at vendor.example");
            }
        };
    }

    private void BrowseInput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Select folder with legacy Office files" };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.InputPath = dialog.FolderName;
        }
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Select output folder" };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.OutputPath = dialog.FolderName;
        }
    }

    private void AccessMode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before MigrateToSqlRadio is assigned;
        // the null check skips those early calls.
        if (MigrateToSqlRadio != null)
            _viewModel.MigrateToSqlServer = MigrateToSqlRadio.IsChecked == true;
    }

    private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Only the first focus clears the placeholder, so refocusing does not wipe what the user
        // typed.
        if (_passwordBoxHasInput) return;

        PasswordFileBox.Text = "";
        PasswordFileBox.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#cdd6f4")!);
        _passwordBoxHasInput = true;
    }

    private void AddPassword_Click(object sender, RoutedEventArgs e)
    {
        if (!_passwordBoxHasInput || string.IsNullOrWhiteSpace(PasswordFileBox.Text)) return;

        var pairs = ParsePasswords(PasswordFileBox.Text);

        foreach (var (fileName, pw) in pairs)
        {
            _viewModel.Passwords.SetPassword(fileName, pw);
            _viewModel.LogMessages.Add($"Password set for: {fileName}");
        }

        // Resetting to the placeholder and its dim colour clears the flag, so the next focus
        // empties the box again.
        PasswordFileBox.Text = PasswordPlaceholder;
        PasswordFileBox.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6c7086")!);
        _passwordBoxHasInput = false;
    }

    private static List<(string fileName, string password)> ParsePasswords(string input)
    {
        var results = new List<(string, string)>();
        // Example: "a.xls=pw1, b.mdb=x=y, =bad, c.mdb=" yields (a.xls, pw1) and (b.mdb, x=y),
        // because only the first '=' splits. "=bad" is rejected (index 0) and "c.mdb=" is rejected
        // ('=' is last). A password containing a comma cannot be entered this way.
        foreach (var segment in input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equalIdx = segment.IndexOf('=');
            if (equalIdx > 0 && equalIdx < segment.Length - 1)
            {
                var fileName = segment[..equalIdx].Trim();
                var password = segment[(equalIdx + 1)..].Trim();
                if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(password))
                    results.Add((fileName, password));
            }
        }
        return results;
    }

    private async void RunMigration_Click(object sender, RoutedEventArgs e)
    {
        // Pending text is applied first, so typed passwords are used even if Add was never
        // clicked.
        if (_passwordBoxHasInput && !string.IsNullOrWhiteSpace(PasswordFileBox.Text))
            AddPassword_Click(sender, e);

        await _viewModel.RunMigrationAsync();

        // The search includes subfolders, and this code only ever makes the button visible, never
        // hides it again.
        if (!string.IsNullOrEmpty(_viewModel.OutputPath) &&
            Directory.GetFiles(_viewModel.OutputPath, "*.accdb", SearchOption.AllDirectories).Length > 0)
        {
            AccessLiftButton.Visibility = Visibility.Visible;
        }
    }

    private void AccessLift_Click(object sender, RoutedEventArgs e)
    {
        // Looks for the tool under Program Files. When found, the output path is passed as one
        // argument, with null sent as an empty string. Otherwise the web page is opened through
        // the shell, which UseShellExecute is needed for.
        var accessLiftPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "AccessLift",
            "AccessLift.exe");

        if (File.Exists(accessLiftPath))
        {
            var startInfo = new ProcessStartInfo(accessLiftPath);
            startInfo.ArgumentList.Add(_viewModel.OutputPath ?? "");
            Process.Start(startInfo);
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/accesslift",
                UseShellExecute = true
            });
        }
    }
}
