namespace Bio.Shared.Services;

public enum AccessTokenEnum
{
    Mini,
    Bioo,
    XuanWu,
    Yawlih
}
