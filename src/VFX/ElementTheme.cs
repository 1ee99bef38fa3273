/*
 * Three element choices: Lightning, Poison and Blood.
 */
namespace StaffsOfFracturing.VFX;

internal enum ElementTheme
{
    Lightning,
    Poison,
    Blood
}
