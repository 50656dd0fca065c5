/*
 * Lists four toast kinds, Info through Danger, with fixed values 0 to 3.
 */
namespace HtsClient.Views;

public enum ToastType
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Danger = 3,
}
