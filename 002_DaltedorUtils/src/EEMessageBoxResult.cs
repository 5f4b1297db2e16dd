/*
 * Outcome of EEMessageBox.Show; None covers dismissal and any unmapped index.
 */
namespace Daltedor.Utils
{
    public enum EEMessageBoxResult
    {
        Button1,
        Button2,
        Button3,
        None,
    }
}
