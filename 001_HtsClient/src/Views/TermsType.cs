/*
 * Names two kinds of terms text, Terms and Privacy, with fixed values 0 and 1.
 */
namespace HtsClient.Views;

public enum TermsType
{
    Terms = 0,
    Privacy = 1,
}
