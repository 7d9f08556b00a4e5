/*
 * Declares one enum whose four values are numbered 0 through 3.
 */
namespace Bio.Shared.Services;

/// <summary>
/// Reordering members changes their integer values.
/// </summary>
public enum AccessTokenEnum
{
    Mini,
    Bio,
    XuanWu,
    Pririvel
}
