/*
 * Colours the Windows Forms tray menu from the current theme: each colour is read from the WPF
 * brush resource that ThemeManager supplies, so a renderer built after a theme change follows it.
 */
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace FlickClient;

internal sealed class TrayColors : ProfessionalColorTable
{
    public static Color Read(string key)
    {
        var colour = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources[key]).Color;
        return Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
    }

    public override Color ToolStripDropDownBackground => Read("SurfaceBrush");
    public override Color MenuBorder => Read("TextSecondaryBrush");
    public override Color MenuItemBorder => Read("UploadBrush");
    public override Color MenuItemSelected => Read("BackgroundBrush");
    public override Color SeparatorDark => Read("TextSecondaryBrush");
    public override Color SeparatorLight => Read("SurfaceBrush");
}
