/*
 * Success is 0, so default(ErrorCodeEnum) is Success.
 */
namespace Application.Enums
{
    public enum ErrorCodeEnum
    {
        Success,
        InvalidMerchant,
        InvalidProvider,
        BankCodeNotUp,
        Duplicate,
        UnknownCode,
        RestrictedPayment,
        Error_109,
        Error_111
    }
}
