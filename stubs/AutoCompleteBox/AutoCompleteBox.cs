// Stand-in for the toolkit's AutoCompleteBox (assembly System.Windows.Controls.Input.Toolkit, which no
// registry here serves). An editable ComboBox already completes typed text from its items; AlvoFen's
// MainWindow uses only ItemsSource, Text, PreviewKeyDown and MoveFocus, which ComboBox has.
namespace System.Windows.Controls
{
    public class AutoCompleteBox : ComboBox
    {
        public AutoCompleteBox()
        {
            IsEditable = true;
        }
    }
}
