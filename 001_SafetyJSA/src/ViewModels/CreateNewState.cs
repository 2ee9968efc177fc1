/*
 * Three states; Editing comes first, so it is the default.
 */
namespace SafetyJSA.ViewModels;

public enum CreateNewState
{
    Editing,
    ChooseBankGroup,
    ChooseBank
}
