/*
 * A modal WPF dialog that records the transfer direction the user picks in Choice, sets
 * DialogResult to true for send or receive and false for cancel, and on load copies background,
 * text and button styles from its Owner window when one is set.
 */
using System.Windows;
using System.Windows.Media;

namespace TransferUI;

public partial class TransferHubDialog : Window
{
    /// <summary>
    /// Stays None when the user cancels or closes the window without clicking send or receive.
    /// </summary>
    public TransferHubChoice Choice { get; private set; } = TransferHubChoice.None;

    public TransferHubDialog()
    {
        InitializeComponent();
        // Deferred to Loaded so an Owner assigned after construction is seen; without an Owner the
        // XAML defaults stay.
        Loaded += (_, _) => ApplyOwnerThemeIfAvailable();
    }

    private void ApplyOwnerThemeIfAvailable()
    {
        if (Owner is null)
            return;

        // Copia os recursos efetivos do Owner (DynamicResource) para esta janela.
        var surface = Owner.TryFindResource("BralenorSurfaceBrush") as Brush;
        // Falls back to the owner's subtext brush when it defines no text brush.
        var text = Owner.TryFindResource("BralenorTextBrush") as Brush
                   ?? Owner.TryFindResource("BralenorSubtextBrush") as Brush;
        if (surface is not null)
            Background = surface;
        if (text is not null)
            Foreground = text;

        var primary = Owner.TryFindResource("BralenorButtonPrimary") as Style;
        var tonal   = Owner.TryFindResource("BralenorButtonTonal") as Style;
        if (primary is not null)
        {
            SendBtn.Style = primary;
            ReceiveBtn.Style = primary;
        }
        if (tonal is not null)
        {
            CancelBtn.Style = tonal;
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        Choice = TransferHubChoice.SendToAndroid;
        DialogResult = true;
        Close();
    }

    private void Receive_Click(object sender, RoutedEventArgs e)
    {
        Choice = TransferHubChoice.ReceiveFromAndroid;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = TransferHubChoice.None;
        DialogResult = false;
        Close();
    }
}
