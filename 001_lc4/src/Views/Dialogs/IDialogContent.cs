/*
 * Contract for dialog bodies: a validation check plus confirm and cancel callbacks.
 */
using lc4.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace lc4.Views.Dialogs;

public interface IDialogContent
{
    bool Validate();

    void OnConfirm();

    void OnCancel();
}
