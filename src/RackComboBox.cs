/*
 * The drop-down list of the rack's device and preset pickers. The window gives it the rack's
 * colours, flat style and owner-drawn rows where it places it; the type names that role.
 */
using System.Windows.Forms;

sealed class RackComboBox : ComboBox
{
}
