/*
 * Modal dialog that collects a star rating, a required comment and an optional email. Its caller
 * reads the three properties after ShowDialog returns true. Submit returns true only when a star
 * and a non-blank comment are present; Skip returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenlaVik.UI;

public partial class ReviewDialog : Window
{
    /// <summary>
    /// Zero means no star has been picked yet, and Submit refuses to close in that state.
    /// </summary>
    private int _selectedRating;

    public ReviewDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public int SelectedRating => _selectedRating;
    public string ReviewComment => CommentBox.Text.Trim();
    /// <summary>
    /// A blank email becomes null rather than an empty string.
    /// </summary>
    public string? ReviewEmail => string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // Each star's Tag holds its rating; a missing or non-numeric tag leaves rating and
            // colours unchanged.
            var tagValue = btn.Tag?.ToString();
            if (int.TryParse(tagValue, out var rating))
            {
                _selectedRating = rating;
                var buttons = new[] { Star1, Star2, Star3, Star4, Star5 };
                // For rating 3, stars at indexes 0–2 are highlighted and indexes 3–4 are dimmed.
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].Foreground = i < rating
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f9e2af")!)
                        : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#45475a")!);
                }
            }
        }
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRating == 0)
        {
            MessageBox.Show("Please select a star rating.", "Rating Required",
                MessageBoxButton.OK);
            return;
        }
        if (string.IsNullOrWhiteSpace(CommentBox.Text))
        {
            MessageBox.Show("Please write a brief comment.", "Comment Required",
                MessageBoxButton.OK);
            return;
        }
        // A true DialogResult makes ShowDialog return true, which the main window requires before
        // submitting.
        DialogResult = true;
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
