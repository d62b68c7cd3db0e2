/*
 * Answers a Prism interaction request with a Yes/No message box, sets Confirmed on a Confirmation
 * context when the user picks Yes, then invokes the request's callback.
 */
namespace Module1 {
    using System.Windows;
    using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
    using System.Windows.Interactivity;

    internal class ConfirmNavigationAction : TriggerAction<FrameworkElement> {
        protected override void Invoke(object parameter) {
            var args = parameter as InteractionRequestedEventArgs;
            if (args == null) return;

            var result = MessageBox.Show(args.Context.Content.ToString(), args.Context.Title,
                    MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes) {
                var confirmation = args.Context as Confirmation;
                confirmation.Confirmed = true;
            }

            // Reached on No as well, so the requester hears back either way.
            args.Callback();
        }
    }
}
