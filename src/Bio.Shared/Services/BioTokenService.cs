namespace Bio.Shared.Services;

public enum AccessTokenEnum
{
    Mini,
    Zenberio,
    CaldeTo,
    Pririvel
}
