using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>A drop-down list in the night palette.</summary>
    class ThemeComboBox : ComboBox
    {
        public ThemeComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            BackColor = AppTheme.Navy;
            ForeColor = AppTheme.Ink;
            Font = AppTheme.Body;
        }
    }
}
